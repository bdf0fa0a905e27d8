using System;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using SD = System.Diagnostics;

namespace Rebex
{
    /// <summary>
    /// A minimal file system item holding only path, name and length; it reports no timestamps and
    /// never a link.
    /// </summary>
    internal class DirectoryItem : Rebex.IO.FileSystemItem
    {
        private string path;
        private string name;
        private long length;
        private bool isFile;

        /// <summary>
        /// Private so items are built only through CreateFile or CreateDirectory, which fix the
        /// file-or-directory kind.
        /// </summary>
        private DirectoryItem(bool isFile, string path, string name, long length)
        {
            this.path = path;
            this.name = name;
            this.length = length;
            this.isFile = isFile;
        }

        /// <summary>
        /// A length of -1 is used by callers to mean the size is not yet known.
        /// </summary>
        internal static DirectoryItem CreateFile(string path, string name, long length)
        {
            return new DirectoryItem(true, path, name, length);
        }

        internal static DirectoryItem CreateDirectory(string path, string name)
        {
            // Directories always start with length 0.
            return new DirectoryItem(false, path, name, 0);
        }

        /// <summary>
        /// Lets a size learned later, for example from a seekable stream, replace the -1
        /// placeholder.
        /// </summary>
        public void SetLength(long value)
        {
            this.length = value;
        }

        public override string Name
        {
            get
            {
                return name;
            }
        }

        public override string Path
        {
            get
            {
                return this.path;
            }
        }

        public override long Length
        {
            get
            {
                return this.length;
            }
        }

        protected override DateTime? GetLastWriteTime()
        {
            return null;
        }

        protected override DateTime? GetLastAccessTime()
        {
            return null;
        }

        protected override DateTime? GetCreationTime()
        {
            return null;
        }

        public override bool IsFile
        {
            get
            {
                return this.isFile;
            }
        }

        public override bool IsDirectory
        {
            get
            {
                // Every item is either a file or a directory, never both or neither.
                return !this.isFile;
            }
        }

        public override bool IsLink
        {
            get
            {
                return false;
            }
        }
    }
}
