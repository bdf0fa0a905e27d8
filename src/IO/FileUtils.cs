using System.IO;

namespace Rebex.IO
{
    /// <summary>
    /// Local file helpers.
    /// </summary>
    internal static class FileUtils
    {
        /// <summary>
        /// The path of the file a stream reads or writes, or null when it is not a file stream.
        /// </summary>
        public static string GetLocalPath(Stream stream)
        {
            FileStream file = stream as FileStream;
            return file != null ? file.Name : null;
        }
    }
}
