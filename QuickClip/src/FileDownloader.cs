/*
 * Downloads a URL to a file asynchronously through WebClient, starting as soon as the constructor
 * runs. It raises progress and completion as its own events, with itself as sender. Credentials
 * are added only when a username is given, and caching is turned off. The file name travels as the
 * async user state, so the completion handler can report it. On failure or cancellation, the
 * completion arguments delete the target file before the event is raised.
 */
using System;
using System.Net;
using System.ComponentModel;
using System.IO;

namespace QuickClip
{
    public class FileDownloader
    {
        public delegate void DownloadCompleteHandler(object sender, DownloadCompleteEventArgs e);
        public event DownloadProgressChangedEventHandler OnDownloadProgress;
        public event DownloadCompleteHandler OnDownloadComplete;

        public FileDownloader(string url, string filename)
            : this(url, filename, null, null)
        {
        }

        public FileDownloader(string url, string filename, string username, string password)
        {
            WebClient wc = new WebClient();
            if (username != null)
            {
                wc.Credentials = new NetworkCredential(username, password);
            }
            // NoCacheNoStore sends every request to the server and keeps the response out of the
            // cache.
            wc.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            wc.DownloadProgressChanged += new DownloadProgressChangedEventHandler(client_DownloadProgressChanged);
            wc.DownloadFileCompleted += new AsyncCompletedEventHandler(client_DownloadFileCompleted);
            // The file name is passed as userState and read back from e.UserState when the
            // download completes.
            wc.DownloadFileAsync(new Uri(url), filename, filename);
        }

        /// <summary>
        /// Disposes the client before reporting. A download counts as OK only with no error and no
        /// cancellation, so a cancel without an error still gives DownloadOK false.
        /// </summary>
        void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            ((WebClient)sender).Dispose();
            DownloadCompleteEventArgs args = new DownloadCompleteEventArgs((string)e.UserState, e.Error == null && !e.Cancelled,  e.Error);
            if (OnDownloadComplete != null)
                OnDownloadComplete(this, args);
        }
        void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (OnDownloadProgress != null)
                OnDownloadProgress(this,e);
        }


    }

    /// <summary>
    /// DownloadComplete event arguments.
    /// </summary>
    public class DownloadCompleteEventArgs
    {

        private string _filename;
        /// <summary>
        /// Filename to which the file should be downloaded.
        /// </summary>
        public string Filename
        {
            get { return _filename; }
            set { _filename = value; }
        }

        private bool _downloadok;
        /// <summary>
        /// A boolean that shows wether downloading the file was succesfull or not.
        /// </summary>
        public bool DownloadOK
        {
            get { return _downloadok; }
            set { _downloadok = value; }
        }

        private Exception _error;
        /// <summary>
        /// The Error occured during the download, 
        /// throw this( throw Error) if you want to catch the error.
        /// </summary>
        public Exception Error
        {
            get { return _error; }
            set { _error = value; }
        }

        /// <summary>
        /// When the download is not OK, the file at filename is deleted, and any failure to delete
        /// is ignored.
        /// </summary>
        internal DownloadCompleteEventArgs(string filename, bool downloadok, Exception err)
        {
            Filename = filename;
            DownloadOK = downloadok;
            Error = err;
            if (!downloadok)
            {
                try
                {
                    File.Delete(filename);
                }
                catch
                {
                }
            }
        }

    }
}
