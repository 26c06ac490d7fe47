/*
 * Wraps one shared file for the uploader. CreateStream marks the file as uploading and returns a
 * ProgressStream over the ShareHelper stream; every Read on it passes the running byte count to
 * the private Read, which turns the count into a whole percent. OnProgress is raised only when
 * that percent changes. Cancel only signals the token exposed by CancellationToken.
 */
using System;
using System.IO;
using System.Threading;
using DocuWare.Services.Http.Content;

namespace Mobile4.Droid.Share
{
    /// <summary>
    /// One shared file waiting for, or in, its upload. Its content is read through ShareHelper
    /// when the upload opens it; Progress (0 to 100) follows the bytes read, and every change is
    /// reported through OnProgress.
    /// </summary>
    public class FileUploadInfoWithProgress : IFileUploadInfo
    {
        private readonly string uri;
        /// <summary>
        /// One source per instance, so cancelling one file leaves the other files of the same
        /// session running.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        public FileUploadInfoWithProgress(string uri, string name, string contentType, long length, string sessionId)
        {
            this.uri = uri;
            Name = name;
            ContentType = contentType;
            Length = length;
            SessionId = sessionId;
        }

        /// <summary>
        /// A fresh GUID per instance, so two files with the same name still get distinct ids.
        /// </summary>
        public string Id { get; } = Guid.NewGuid().ToString();

        /// <summary>
        /// The id shared by all files of one share.
        /// </summary>
        public string SessionId { get; }

        public string Name { get; }

        public string ContentType { get; }

        public long Length { get; }

        public int NotificationId { get; set; }

        public bool IsUploading { get; private set; }

        public int Progress { get; private set; }

        public CancellationToken CancellationToken => cancellationTokenSource.Token;

        public event EventHandler<int> OnProgress;

        public void Cancel()
        {
            cancellationTokenSource.Cancel();
        }

        public Stream CreateStream()
        {
            // Each call opens a new stream from the uri, whose byte count starts at zero; Progress
            // keeps its last value until a read changes it.
            IsUploading = true;
            return new ProgressStream(ShareHelper.Instance.OpenRead(uri), this);
        }

        private void Read(long bytesRead)
        {
            // Whole percent by integer division, capped at 100 when more than Length bytes are
            // read: 2,500 of 10,000 bytes gives 25, and 9,999 gives 99. A Length of 0 or less
            // reports 100 on the first read.
            int progress = Length > 0 ? (int)Math.Min(100, bytesRead * 100 / Length) : 100;
            // Only changes raise the event, so many small reads within one percent step produce a
            // single notification.
            if (progress != Progress)
            {
                Progress = progress;
                OnProgress?.Invoke(this, progress);
            }
        }

        /// <summary>
        /// Reads the file's content and tells the owner how many bytes are read so far.
        /// </summary>
        private class ProgressStream : Stream
        {
            private readonly Stream inner;
            private readonly FileUploadInfoWithProgress owner;
            private long bytesRead;

            public ProgressStream(Stream inner, FileUploadInfoWithProgress owner)
            {
                this.inner = inner;
                this.owner = owner;
            }

            public override bool CanRead => true;

            public override bool CanSeek => false;

            public override bool CanWrite => false;

            /// <summary>
            /// Taken from the owner's declared Length, not from the inner stream.
            /// </summary>
            public override long Length => owner.Length;

            public override long Position
            {
                get => bytesRead;
                set => throw new NotSupportedException();
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // A read of 0 at end of stream still calls the owner, which raises nothing while
                // the percent is unchanged.
                int read = inner.Read(buffer, offset, count);
                bytesRead += read;
                owner.Read(bytesRead);
                return read;
            }

            public override void Flush()
            {
            }

            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

            public override void SetLength(long value) => throw new NotSupportedException();

            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // Disposing the wrapper also disposes the ShareHelper stream.
                    inner.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }
}
