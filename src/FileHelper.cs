using System.IO;

namespace Rebex
{
	/// <summary>
	/// File helpers.
	/// </summary>
	internal static class FileHelper
	{
		/// <summary>
		/// Opens a new file for writing; an existing file of that path is overwritten.
		/// </summary>
		public static Stream CreateNew(string path)
		{
			return new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
		}
	}
}
