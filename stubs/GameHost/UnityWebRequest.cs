// Stand-in for Unity's UnityEngine.Networking: UnityWebRequest does real HTTP through System.Net, off the frame thread.
// The environment variable STUB_URL_MAP, "from=to", sends each address that starts with "from" to "to" instead
// (for instance https://activation-server.example=http://127.0.0.1:5080). Written for this project; not Unity's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace UnityEngine.Networking
{
    /// <summary>
    /// In this stub an error status such as 404 still ends as Success, unlike Unity, which reports
    /// ProtocolError for it.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError }

        readonly string _url, _method;
        readonly Dictionary<string, string> _headers = new Dictionary<string, string>();

        public UnityWebRequest(string url, string method) { _url = url; _method = method; }

        public static UnityWebRequest Get(string url)
        {
            return new UnityWebRequest(url, "GET") { downloadHandler = new DownloadHandlerBuffer() };
        }

        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        /// <summary>Seconds; 0 waits as long as the answer takes.</summary>
        public int timeout { get; set; }
        public Result result { get; private set; }
        public long responseCode { get; private set; }

        public void SetRequestHeader(string name, string value) { _headers[name] = value; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            ThreadPool.QueueUserWorkItem(_ => { Send(); operation.isDone = true; });
            return operation;
        }

        void Send()
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(Mapped(_url));
                request.Method = _method;
                if (timeout > 0) request.Timeout = request.ReadWriteTimeout = timeout * 1000;
                foreach (KeyValuePair<string, string> h in _headers)
                    if (h.Key == "Content-Type") request.ContentType = h.Value; else request.Headers[h.Key] = h.Value;
                if (uploadHandler != null)
                    using (Stream body = request.GetRequestStream()) body.Write(uploadHandler.Data, 0, uploadHandler.Data.Length);
                HttpWebResponse response;
                try { response = (HttpWebResponse)request.GetResponse(); }
                catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; } // an error status is an answer too
                using (response)
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    string text = reader.ReadToEnd();
                    if (downloadHandler != null) downloadHandler.text = text;
                    responseCode = (long)response.StatusCode;
                    result = Result.Success;
                }
            }
            catch (Exception) // no connection, or no answer within the timeout
            {
                responseCode = 0;
                result = Result.ConnectionError;
            }
        }

        static string Mapped(string url)
        {
            string map = Environment.GetEnvironmentVariable("STUB_URL_MAP");
            int eq = map == null ? -1 : map.IndexOf('=');
            return eq > 0 && url.StartsWith(map.Substring(0, eq), StringComparison.Ordinal) ? map.Substring(eq + 1) + url.Substring(eq) : url;
        }

        /// <summary>
        /// Disposing frees nothing in this stub, unlike Unity, where it releases the request's
        /// resources.
        /// </summary>
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UploadHandler { internal byte[] Data; }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { Data = data; }
    }

    public class DownloadHandler { public string text { get; internal set; } }

    public class DownloadHandlerBuffer : DownloadHandler { }
}
