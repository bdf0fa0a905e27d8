using System;
using System.IO;

namespace Rebex.IO
{
    /// <summary>
    /// A file or directory on the local file system, read when the item is created.
    /// </summary>
    internal class LocalItem : FileSystemItem
    {
        private readonly FileSystemInfo info;

        public LocalItem(string path)
        {
            if (path == null)
                throw new ArgumentNullException("path");
            // A path that names an existing directory gives a directory item; anything else a file.
            if (Directory.Exists(path))
                this.info = new DirectoryInfo(path);
            else
                this.info = new FileInfo(path);
        }

        /// <summary>
        /// The file's size, or -1 for a directory or a missing file.
        /// </summary>
        public override long Length
        {
            get
            {
                FileInfo file = this.info as FileInfo;
                return file != null && file.Exists ? file.Length : -1;
            }
        }

        protected override DateTime? GetLastWriteTime()
        {
            return this.info.Exists ? this.info.LastWriteTime : (DateTime?)null;
        }

        protected override DateTime? GetLastAccessTime()
        {
            return this.info.Exists ? this.info.LastAccessTime : (DateTime?)null;
        }

        protected override DateTime? GetCreationTime()
        {
            return this.info.Exists ? this.info.CreationTime : (DateTime?)null;
        }

        public override bool IsFile
        {
            get { return this.info is FileInfo; }
        }

        public override bool IsDirectory
        {
            get { return this.info is DirectoryInfo; }
        }

        public override bool IsLink
        {
            get { return this.info.Exists && (this.info.Attributes & FileAttributes.ReparsePoint) != 0; }
        }

        public override string Name
        {
            get { return this.info.Name; }
        }

        public override string Path
        {
            get { return this.info.FullName; }
        }
    }
}
