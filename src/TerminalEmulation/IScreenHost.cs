/*
 * Internal host contract: repaint, invalidate, ring the bell, handle action requests, and report
 * the screen size through ref parameters.
 */
namespace Rebex.TerminalEmulation
{
	internal interface IScreenHost
	{
		void Refresh();

		void Bell();

		void OnActionRequest(ActionRequestEventArgs e);

		void Invalidate();

		void GetScreenSize(ref int columns, ref int rows);
	}
}
