namespace Rebex
{
    /// <summary>
    /// The kind of operation a transfer event reports.
    /// </summary>
    internal enum TransferAction
    {
        None = 0,
        Uploading = 1,
        Downloading = 2,
        Deleting = 3,
        Listing = 4,
    }
}
