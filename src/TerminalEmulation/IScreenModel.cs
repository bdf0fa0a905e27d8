using System;
using System.Text;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// The screen model: the parser's operations plus locking, batching and buffer access.
	/// </summary>
	internal interface IScreenModel : IScreenOperations
	{
		/// <summary>Lock object shared by the screen and its wrappers.</summary>
		object PI { get; }

		/// <summary>Host callbacks.</summary>
		IScreenOwner QI { get; set; }

		/// <summary>Raised before a resize.</summary>
		event EventHandler FD;

		/// <summary>Raised after a resize.</summary>
		event EventHandler GD;

		/// <summary>Writes text at the cursor.</summary>
		void TG(string text);

		/// <summary>Hides the cursor.</summary>
		void UI();

		/// <summary>Shows the cursor again.</summary>
		void VI();

		/// <summary>Locks the view.</summary>
		void WI();

		/// <summary>Unlocks the view.</summary>
		void XI();

		/// <summary>Begins a batch of changes.</summary>
		void YI();

		/// <summary>Ends a batch of changes.</summary>
		void ZI();

		/// <summary>Cells of the active buffer, row by row.</summary>
		TerminalCell[] RI { get; }

		/// <summary>History row (0 is the newest) or null.</summary>
		TerminalCell[] SI(int index);

		/// <summary>Appends the text of a row from column onward, padded to length.</summary>
		void TI(int row, int column, int length, StringBuilder builder);
	}
}
