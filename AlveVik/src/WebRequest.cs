using System;
using System.ComponentModel;
using System.Net;
using System.Text;

namespace AlveVik
{
    /// <summary>
    /// The program's own HTTP request over a WebClient. When the environment variable
    /// ALVEVIK_SERVER_URL is set, every request goes to that server, keeping path and query.
    /// Posts carry the CSRF token given to WithDTSGToken.
    /// </summary>
    public class WebRequest : IDisposable
    {
        public const string ServerUrlVariable = "ALVEVIK_SERVER_URL";
        private const string DTSGTokenField = "fb_dtsg";
        private const int DefaultMaxRetries = 3;

        protected readonly WebClient WebClient;
        private readonly int maxRetries;
        private string dtsgToken;

        private readonly object downloadLock = new object();
        private bool downloading;
        private bool disposeRequested;

        public event UploadStringCompletedEventHandler UploadStringCompleted
        {
            add { WebClient.UploadStringCompleted += value; }
            remove { WebClient.UploadStringCompleted -= value; }
        }

        public event UploadDataCompletedEventHandler UploadDataCompleted
        {
            add { WebClient.UploadDataCompleted += value; }
            remove { WebClient.UploadDataCompleted -= value; }
        }

        public event DownloadProgressChangedEventHandler DownloadProgressChanged
        {
            add { WebClient.DownloadProgressChanged += value; }
            remove { WebClient.DownloadProgressChanged -= value; }
        }

        /// <summary>
        /// Raised once per AsyncDownloadFileWithRetries, after the last try.
        /// </summary>
        public event AsyncCompletedEventHandler DownloadFileCompleted;

        public WebRequest(string userAgent) : this(userAgent, DefaultMaxRetries)
        {
        }

        public WebRequest(string userAgent, int maxRetries)
        {
            this.maxRetries = Math.Max(1, maxRetries);
            WebClient = new WebClient { Encoding = Encoding.UTF8 };
            WebClient.Headers.Add(HttpRequestHeader.UserAgent, userAgent);
        }

        public WebRequest WithDTSGToken(string token)
        {
            dtsgToken = token;
            return this;
        }

        /// <summary>
        /// The address a request for the given URL really goes to (see ALVEVIK_SERVER_URL).
        /// </summary>
        public static Uri GetRequestUri(Uri uri)
        {
            string server = Environment.GetEnvironmentVariable(ServerUrlVariable);
            if (string.IsNullOrEmpty(server))
            {
                return uri;
            }
            return new Uri(new Uri(server), uri.PathAndQuery);
        }

        private static Uri GetRequestUri(string url)
        {
            return GetRequestUri(new Uri(url));
        }

        public string DownloadStringWithRetries(string url)
        {
            return DownloadStringWithRetries(new Uri(url));
        }

        public string DownloadStringWithRetries(Uri uri)
        {
            return WithRetries(() => WebClient.DownloadString(GetRequestUri(uri)));
        }

        public byte[] DownloadDataWithRetries(string url)
        {
            return WithRetries(() => WebClient.DownloadData(GetRequestUri(url)));
        }

        public string UploadString(string url, string body)
        {
            WebClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
            return WebClient.UploadString(GetRequestUri(url), "POST", AddDTSGToken(body));
        }

        public void AsyncUploadString(string url, string body)
        {
            WebClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
            WebClient.UploadStringAsync(GetRequestUri(url), "POST", AddDTSGToken(body));
        }

        public void AsyncUploadMultipartForm(string url, MultipartFormPOSTBodyBuilder bodyBuilder)
        {
            if (dtsgToken != null)
            {
                bodyBuilder.AddTextValue(DTSGTokenField, dtsgToken);
            }
            var body = bodyBuilder.Build();
            WebClient.Headers[HttpRequestHeader.ContentType] = "multipart/form-data; boundary=" + body.Boundary;
            WebClient.UploadDataAsync(GetRequestUri(url), "POST", body.Data);
        }

        /// <summary>
        /// Downloads to the file in the background, starting over after a failed try.
        /// DownloadFileCompleted is raised once, with the last try's result.
        /// </summary>
        public void AsyncDownloadFileWithRetries(Uri uri, string path)
        {
            int triesLeft = maxRetries;
            AsyncCompletedEventHandler onCompleted = null;
            onCompleted = (sender, e) =>
            {
                triesLeft--;
                if (e.Error != null && !e.Cancelled && triesLeft > 0)
                {
                    WebClient.DownloadFileAsync(GetRequestUri(uri), path);
                    return;
                }

                WebClient.DownloadFileCompleted -= onCompleted;
                lock (downloadLock)
                {
                    downloading = false;
                }
                DownloadFileCompleted?.Invoke(this, e);
                lock (downloadLock)
                {
                    if (disposeRequested)
                    {
                        WebClient.Dispose();
                    }
                }
            };

            lock (downloadLock)
            {
                downloading = true;
            }
            WebClient.DownloadFileCompleted += onCompleted;
            try
            {
                WebClient.DownloadFileAsync(GetRequestUri(uri), path);
            }
            catch
            {
                WebClient.DownloadFileCompleted -= onCompleted;
                lock (downloadLock)
                {
                    downloading = false;
                }
                throw;
            }
        }

        public void CancelAsync()
        {
            WebClient.CancelAsync();
        }

        private string AddDTSGToken(string body)
        {
            if (dtsgToken == null)
            {
                return body;
            }
            string field = DTSGTokenField + "=" + Uri.EscapeDataString(dtsgToken);
            return string.IsNullOrEmpty(body) ? field : body + "&" + field;
        }

        private T WithRetries<T>(Func<T> request)
        {
            for (int tries = 1; ; tries++)
            {
                try
                {
                    return request();
                }
                catch (WebException) when (tries < maxRetries)
                {
                }
            }
        }

        /// <summary>
        /// A running async download keeps going; the client is released when it ends.
        /// </summary>
        public void Dispose()
        {
            lock (downloadLock)
            {
                if (downloading)
                {
                    disposeRequested = true;
                    return;
                }
            }
            WebClient.Dispose();
        }
    }
}
