using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;

namespace Mobile4.Droid.Share
{
    /// <summary>
    /// Keeps the files shared with the app until their upload ends, keyed by file id. The content
    /// is read through the context last given: the share screen's at first, then the upload
    /// service's, since the share screen is closed by then.
    /// </summary>
    public class ShareHelper : IDisposable
    {
        public static ShareHelper Instance { get; } = new ShareHelper();

        private readonly List<FileUploadInfoWithProgress> files = new List<FileUploadInfoWithProgress>();
        private Context context;

        private ShareHelper()
        {
        }

        /// <summary>
        /// A copy of the files still kept.
        /// </summary>
        public List<FileUploadInfoWithProgress> Files
        {
            get
            {
                lock (files)
                {
                    return files.ToList();
                }
            }
        }

        /// <summary>
        /// Keeps the shared content at the given address as a file of the share
        /// <paramref name="sessionId"/>, and returns the new file's id.
        /// </summary>
        public string CreateFileUploadInfo(Context context, string uri, string sessionId)
        {
            this.context = context;
            var address = new Uri(uri);
            var name = Path.GetFileName(Uri.UnescapeDataString(address.AbsolutePath));
            var contentType = context.ContentResolver.GetType(Android.Net.Uri.Parse(uri)) ?? "application/octet-stream";

            long length = 0;
            using (var stream = OpenRead(uri))
            {
                var buffer = new byte[16384];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    length += read;
                }
            }

            var file = new FileUploadInfoWithProgress(uri, name, contentType, length, sessionId);
            lock (files)
            {
                files.Add(file);
            }
            return file.Id;
        }

        public void SetServiceAsContext(Service service)
        {
            context = service;
        }

        /// <summary>
        /// The file with this id, or null when it is not kept (any more).
        /// </summary>
        public FileUploadInfoWithProgress File(string id)
        {
            lock (files)
            {
                return files.FirstOrDefault(f => f.Id == id);
            }
        }

        /// <summary>
        /// Raised when a file's upload has ended and it is no longer kept.
        /// </summary>
        public event EventHandler FileRemoved;

        public void Remove(string id)
        {
            lock (files)
            {
                files.RemoveAll(f => f.Id == id);
            }
            FileRemoved?.Invoke(this, EventArgs.Empty);
        }

        internal Stream OpenRead(string uri)
        {
            return context.ContentResolver.OpenInputStream(Android.Net.Uri.Parse(uri));
        }

        /// <summary>
        /// Drops the kept files that the running upload service has not taken (the pending share);
        /// once the service has ended, every kept file.
        /// </summary>
        public void Dispose()
        {
            lock (files)
            {
                files.RemoveAll(f => !(UploadService.IsRunning && f.IsUploading));
            }
        }
    }
}
