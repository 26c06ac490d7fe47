namespace Mobile4.Upload
{
    /// <summary>
    /// Progress of a file transfer: the bytes done so far against the whole size.
    /// </summary>
    public class FileProgress
    {
        public FileProgress(long bytesReceived, long totalBytes)
        {
            BytesReceived = bytesReceived;
            TotalBytes = totalBytes;
        }

        public long BytesReceived { get; }

        public long TotalBytes { get; }

        /// <summary>
        /// The part done, from 0 to 1 (0.42 for 42 percent).
        /// </summary>
        public double PercentComplete => TotalBytes > 0 ? (double)BytesReceived / TotalBytes : 0;

        public bool IsFinished => BytesReceived >= TotalBytes;
    }
}
