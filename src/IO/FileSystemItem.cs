using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.IO;

namespace Rebex.IO
{
    /// <summary>
    /// Represents any file system element such as directory or file.
    /// </summary>
    /// <remarks>
    /// Implements basic properties that are common for all file system items such as <see cref="File"/> or <see cref="Directory"/>.
    /// </remarks>
    [Serializable]
    public abstract class FileSystemItem
    {
        /// <summary>
        /// Gets the size, in bytes, of the current file.
        /// </summary>
        /// <value>The size of the current file in bytes.</value>
        public abstract long Length { get; }

        /// <summary>
        /// Gets the time when the current file or directory was last written to.
        /// </summary>
        /// <returns>
        /// The time that the current file or directory was last written to.
        /// </returns>
        protected abstract DateTime? GetLastWriteTime();

        /// <summary>
        /// Gets the time when the current file or directory was last accessed.
        /// </summary>
        /// <returns>
        /// The time that the current file or directory was last accessed.
        /// </returns>
        protected abstract DateTime? GetLastAccessTime();

        /// <summary>
        /// Gets the time when the current file or directory was created.
        /// </summary>
        /// <returns>
        /// The time that the current file or directory was created.
        /// </returns>
        protected abstract DateTime? GetCreationTime();

        /// <summary>
        /// Gets a value indicating whether this instance is a file.
        /// </summary>
        /// <value>
        /// Returns <c>true</c> if this instance is a file; otherwise, <c>false</c>.
        /// </value>
        public abstract bool IsFile { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is a directory.
        /// </summary>
        /// <value>
        /// Returns <c>true</c> if this instance is a directory; otherwise, <c>false</c>.
        /// </value>
        public abstract bool IsDirectory { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is a link.
        /// </summary>
        /// <value>
        /// Returns <c>true</c> if this instance is a link; otherwise, <c>false</c>.
        /// </value>
        public abstract bool IsLink { get; }

        /// <summary>
        /// For files, gets the name of the file. For directories, gets the name of this directory.
        /// </summary>
        /// <value>For files, returns name and extension of the <see cref="File"/>. For directories, returns the name of this <see cref="Directory"/>.</value>
        /// <remarks>
        /// <para>
        /// For directories, <see cref="Name"/> returns the name of this <see cref="Directory"/> only, you can also use <see cref="Path"/> property that returns the full path.
        /// </para>
        /// <para>
        /// For files, <see cref="Name"/> returns the name of the file including the extension, but doesn't include the path.
        /// </para>
        /// </remarks>
        public abstract string Name { get; }

        /// <summary>
        /// Gets the full path of the directory or file.
        /// </summary>
        /// <value>A string containing the full path.</value>
        public abstract string Path { get; }

        /// <summary>
        /// Gets the time the current file or directory was last written to.
        /// </summary>
        /// <returns>
        /// Value that specifies the time that the current file or directory was last written to.
        /// </returns>
        public DateTime? LastWriteTime
        {
            // Delegates to the abstract hook so subclasses decide how, or whether, the time is
            // known.
            get
            {
                return GetLastWriteTime();
            }
        }

        /// <summary>
        /// Gets the time the current file or directory was last accessed.
        /// </summary>
        /// <returns>
        /// Value that specifies the time that the current file or directory was last accessed.
        /// </returns>
        public DateTime? LastAccessTime
        {
            // Null means the access time is unknown for this item.
            get
            {
                return GetLastAccessTime();
            }
        }

        /// <summary>
        /// Gets the time the current file or directory was created.
        /// </summary>
        /// <returns>
        /// Value that specifies the time that the current file or directory was created.
        /// </returns>
        public DateTime? CreationTime
        {
            // Null means the creation time is unknown for this item.
            get
            {
                return GetCreationTime();
            }
        }
    }
}
