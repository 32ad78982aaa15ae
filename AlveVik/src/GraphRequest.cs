using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace AlveVik
{
    /// <summary>
    /// A class to make Facebook HttpRequests
    /// Provides asynchronous pattern support
    /// </summary>
    public class GraphRequest
    {
        private static readonly Uri baseUrl = new Uri("https://graph.facebook.com");

        private readonly string accessToken;
        private readonly string url;
        private readonly GraphRequestMethod method;
        private readonly Dictionary<string, string> parameters = new Dictionary<string, string>();

        public GraphRequest(string url, GraphRequestMethod method, string accessToken)
        {
            this.accessToken = accessToken;
            this.url = url;
            this.method = method;
        }

        /// <summary>
        /// Adds a parameter to the query url. May override values appended onto the url itself
        /// </summary>
        public GraphRequest AddParameter(string name, string value)
        {
            parameters.Add(name, value);
            return this;
        }

        public event GraphRequestFailedEventHandler RequestFailed;

        public event GraphRequestSucceededEventHandler RequestSucceeded;

        /// <summary>
        /// Makes the Request asynchronously
        /// Should *always* register a RequestFailed handler before calling this function
        /// Errors thrown from here are events and will not propogate to the calling thread,
        /// so it is vital to be able to recover from error conditions
        /// </summary>
        public void RunAsync()
        {
            ThreadPool.QueueUserWorkItem(Run);
        }

        private void Run(object threadContext)
        {
            Run();
        }

        public JObject Run()
        {
            if (accessToken == null)
            {
                RequestFailed?.Invoke(this, new Exception("AccessToken is not available"));
                return null;
            }

            UriBuilder u = new UriBuilder(RequestHelper.SandboxifyUrl(new Uri(baseUrl, url).AbsoluteUri));
            // It is always safe to set an access token.
            // If the graph url was passed in as part of the url, access_token will override it.
            u.SetQueryParameter("access_token", accessToken);

            try
            {
                using (WebRequest request = new WebRequest(RequestBuilder.UserAgent))
                {
                    string response;
                    if (method == GraphRequestMethod.Get)
                    {
                        u.SetQueryParameters(parameters);
                        response = request.DownloadStringWithRetries(u.ToString());
                    }
                    else
                    {
                        response = request.UploadString(u.ToString(), SerializeParameters(parameters));
                    }

                    JObject jsonResponse = (JObject)JsonConvert.DeserializeObject(response);

                    RequestSucceeded?.Invoke(this, jsonResponse);
                    return jsonResponse;
                }
            }
            catch (Exception ex)
            {
                RequestFailed?.Invoke(this, ex);
                return null;
            }
        }

        private string SerializeParameters(Dictionary<string, string> dict)
        {
            if (dict.Count == 0)
            {
                return string.Empty;
            }

            StringBuilder b = new StringBuilder();
            foreach (var pair in dict)
            {
                // Key is not an untrusted input, so it is not escaped on the assumption that it will never contain an &, =, or other such character
                b.AppendFormat("{0}={1}&", pair.Key, UriHelper.EscapeDataString(pair.Value));
            }
            b.Remove(b.Length - 1, 1);

            return b.ToString();
        }
    }
}
