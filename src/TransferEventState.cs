using System;
using System.Linq;
using System.Security.AccessControl;
using Rebex.IO;

namespace Rebex
{
    /// <summary>
    /// Progress state for one transfer, listing or delete operation; the counters are plain
    /// settable fields with no cross-checks.
    /// </summary>
    class TransferEventState
    {
        public TransferEventState(TransferAction action, bool isForSingleOperation, bool isLocking)
        {
            this.Action = action;
            this.IsForSingleOperation = isForSingleOperation;
            this.IsLocking = isLocking;
        }

        /// <summary>
        /// Gets the value indicating whether the 
        /// operation is for a single file or group of files.
        /// </summary>
        /// <value>
        /// If <B>true</B>, the transfer concerns a single file, otherwise the
        /// operation concerns a group of files.
        /// </value>
        public bool IsForSingleOperation
        {
            get { return this.isForSingleOperation; }
            private set { this.isForSingleOperation = value; }
        }

        /// <summary>
        /// Gets a value indicating whether processing should be prevented while
        /// waiting for continuation.
        /// </summary>
        /// <value>
        /// <b>true</b> if other operations should be prevented while waiting for
        /// continuation; otherwise, <b>false</b>. If <b>false</b>, it is only
        /// recommended to send continuation ASAP.
        /// </value>
        public bool IsLocking
        {
            get { return this.isLocking; }
            private set { this.isLocking = value; }
        }

        /// <summary>
        /// Gets the action associated with the event.
        /// </summary>
        /// <value>Value of <see cref="Action"/> associated with the event.</value>
        public TransferAction Action
        {
            get { return this.action; }
            private set { this.action = value; }
        }

        /// <summary>
        /// Gets the remote or local file system item associated with the event.
        /// </summary>
        /// <value>
        /// Returns the <see cref="FileSystemItem"/> associated with the event.
        /// </value>
        public FileSystemItem Item
        {
            get { return this.item; }
            private set { this.item = value; }
        }

        /// <summary>
        /// Path to the item: the remote path when uploading or listing, otherwise the local path.
        /// </summary>
        public string Path
        {
            get
            {
                // Uploading reports the remote path as the destination and listing reports the listed
                // remote path; every other action reports the local path.
                return this.Action == TransferAction.Uploading || this.Action == TransferAction.Listing
                    ? this.RemotePath
                    : this.LocalPath;
            }
        }

        /// <summary>
        /// Local path associated with the event.
        /// </summary>
        public string LocalPath
        {
            get
            {
                return this.localPath;
            }

            set
            {
                this.localPath = value;
            }
        }

        /// <summary>
        /// Remote path associated with the event.
        /// </summary>
        public string RemotePath
        {
            get
            {
                return this.remotePath;
            }

            set
            {
                this.remotePath = value;
            }
        }

        /// <summary>
        /// Size of the current file, in bytes.
        /// </summary>
        /// <value>The size of the current file, in bytes.</value>
        public long CurrentFileBytesTotal
        {
            get { return this.currentFileBytesTotal; }
            set { this.currentFileBytesTotal = value; }
        }

        /// <summary>
        /// Number of bytes transferred for the current file.
        /// </summary>
        /// <value>The number of bytes transferred for the current file.</value>
        public long CurrentFileBytesTransferred
        {
            get { return this.currentFileBytesTransferred; }
            set { this.currentFileBytesTransferred = value; }
        }

        /// <summary>
        /// Total number of files.
        /// </summary>
        /// <value>The total number of files.</value>
        public int FilesTotal
        {
            get { return this.filesTotal; }
            set { this.filesTotal = value; }
        }

        /// <summary>
        /// Number of files for which processing was complete.
        /// </summary>
        /// <value>The number of files for which processing was complete.</value>
        public int FilesProcessed
        {
            get { return this.filesProcessed; }
            set { this.filesProcessed = value; }
        }

        /// <summary>
        /// Total number of files transferred.
        /// </summary>
        /// <value>The total number of files transferred.</value>
        public int FilesTransferred
        {
            get { return this.filesTransferred; }
            set { this.filesTransferred = value; }
        }

        /// <summary>
        /// Gets the total number of bytes in the request.
        /// </summary>
        /// <value>
        /// Returns the total number of bytes in the request.
        /// </value>
        public long BytesTotal
        {
            get { return this.bytesTotal; }
            set { this.bytesTotal = value; }
        }

        /// <summary>
        /// Gets the number of bytes transferred by the request.
        /// </summary>
        /// <value>
        /// Returns the number of bytes transferred by the request.
        /// </value>
        public long BytesTransferred
        {
            get { return this.bytesTransferred; }
            set { this.bytesTransferred = value; }
        }

        /// <summary>
        /// Gets the number of bytes processed by the request.
        /// </summary>
        /// <value>
        /// Returns the number of bytes processed by the request.
        /// </value>
        public long BytesProcessed
        {
            get { return this.bytesProcessed; }
            set { this.bytesProcessed = value; }
        }

        /// <summary>
        /// Gets or sets the transfer speed in bytes/sec.
        /// </summary>
        /// <value>The transfer speed in bytes/sec.</value>
        public long BytesPerSecond
        {
            get { return this.bytesPerSecond; }
            set { this.bytesPerSecond = value; }
        }

        /// <summary>
        /// Gets or sets an optional user state object set in the arguments of the actual transfer method call.
        /// </summary>
        /// <value>An optional user state object set in the arguments of the actual transfer method call.</value>
        public object UserState
        {
            get { return this.userState; }
            set { this.userState = value; }
        }

        public bool IsUploading
        {
            get { return Action == TransferAction.Uploading; }
        }

        public bool IsDownloading
        {
            get { return Action == TransferAction.Downloading; }
        }

        public bool IsDeleting
        {
            get { return Action == TransferAction.Deleting; }
        }

        public bool IsListing
        {
            get { return Action == TransferAction.Listing; }
        }

        /// <summary>
        /// Shallow copy: Item and UserState stay shared with the original.
        /// </summary>
        public TransferEventState Clone()
        {
            return (TransferEventState)this.MemberwiseClone();
        }

        public void SetTransferInfo(FileSystemItem item, string remotePath, string localPath)
        {
            this.Item = item;
            this.RemotePath = remotePath;
            this.LocalPath = localPath;
        }

        public void SetIsLocking(bool isLocking)
        {
            this.IsLocking = isLocking;
        }

        #region Static methods

        public static TransferEventState CreateSingle(
            TransferAction action,
            string remotePath,
            string localPath,
            char[] separators)
        {
            // Single-file operations always start locking and with exactly one file.
            var retval = new TransferEventState(action, true, true);
            retval.FilesTotal = 1;

            if (action == TransferAction.Uploading)
            {
                if (localPath == null)
                {
                    // With no local path the item has no name and length -1, until a stream size
                    // may replace it.
                    retval.SetTransferInfo(DirectoryItem.CreateFile(null, null, -1), remotePath, localPath);
                }
                else
                {
					retval.SetTransferInfo(new Rebex.IO.LocalItem(localPath), remotePath, localPath);
                }
            }
            else
            {
                // Non-upload items take their name from the last segment of the remote path, with
                // an unknown length of -1.
                retval.SetTransferInfo(DirectoryItem.CreateFile(remotePath, GetName(remotePath, separators), -1), remotePath, localPath);
            }

            // Copies the item length, so it is -1 whenever the size is unknown.
            retval.CurrentFileBytesTotal = retval.Item.Length;
            return retval;
        }

        /// <summary>
        /// Stream based variant. When uploading from a stream without a local path,
        /// the current file size is taken from the stream if it is seekable.
        /// </summary>
        public static TransferEventState CreateSingle(
            TransferAction action,
            string remotePath,
            System.IO.Stream localStream,
            char[] separators)
        {
            // A null stream returns null rather than throwing, so callers must check the result.
            if (localStream == null) return null;
            string localPath = FileUtils.GetLocalPath(localStream);
            TransferEventState retval = CreateSingle(action, remotePath, localPath, separators);
            // The cast holds because a null local path always yields a DirectoryItem; a
            // non-seekable stream keeps the size at -1.
            if (action == TransferAction.Uploading && localPath == null)
                if (localStream.CanSeek)
                {
                    ((DirectoryItem)retval.Item).SetLength(localStream.Length);
                    // Must be re-copied, because CurrentFileBytesTotal was taken before SetLength.
                    retval.CurrentFileBytesTotal = retval.Item.Length;
                }
            return retval;
        }

        public static TransferEventState CreateList(
            string remotePath,
            char[] separators)
        {
            // A listing always has a null local path, so Path gives the remote path.
            var retval = new TransferEventState(TransferAction.Listing, true, true);
            retval.SetTransferInfo(DirectoryItem.CreateDirectory(remotePath, GetName(remotePath, separators)), remotePath, null);
            retval.FilesTotal = 1;
            return retval;
        }

        public static TransferEventState CreateListWithoutTotal(
            string remotePath,
            char[] separators)
        {
            var retval = new TransferEventState(TransferAction.Listing, true, true);
            // Same as CreateList, but FilesTotal is left at 0 for callers that do not know the
            // count.
            retval.SetTransferInfo(DirectoryItem.CreateDirectory(remotePath, GetName(remotePath, separators)), remotePath, null);
            return retval;
        }

        /// <summary>
        /// Creates an empty TransferEventState; IsLocking is the opposite of wantToLock.
        /// </summary>
        public static TransferEventState Create(bool wantToLock)
        {
            // The locking flag is inverted: Create(true) gives IsLocking false.
            return new TransferEventState(TransferAction.None, true, !wantToLock);
        }
        #endregion

        #region Private methods

        private static string GetName(string path, char[] separators)
        {
            if (path == null)
            {
                return null;
            }

            // Example: "a/b/c.txt" with '/' gives "c.txt"; a trailing separator gives an empty
            // name.
            int pos = path.LastIndexOfAny(separators);
            if (pos < 0)
            {
                // A path with no separator is itself the name.
                return path;
            }

            return path.Substring(pos + 1);
        }

        #endregion

        #region Private fields

        private bool isForSingleOperation;
        private bool isLocking;
        private TransferAction action;
        private FileSystemItem item;
        private string localPath;
        private string remotePath;
        private long currentFileBytesTotal;
        private long currentFileBytesTransferred;
        private int filesTotal;
        private int filesProcessed;
        private int filesTransferred;
        private long bytesTotal;
        private long bytesTransferred;
        private long bytesProcessed;
        private long bytesPerSecond;
        private object userState;
        #endregion
    }
}
