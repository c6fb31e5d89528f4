// A stand-in for the Unity engine's UnityWebRequest: the request is done at once, over http(s)
// for real, or read from the file that a file URL names.
using System;
using System.IO;
using System.Net;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UnityWebRequest : IDisposable
    {
        private readonly string url;

        private UnityWebRequest(string url)
        {
            this.url = url;
        }

        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        public static UnityWebRequest Get(string url)
        {
            return new UnityWebRequest(url);
        }

        /// <summary>
        /// The request finishes before this method returns, so the operation given back is already
        /// done; in Unity the request runs over later frames.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                if (url.StartsWith("file://"))
                {
                    downloadHandler.data = File.ReadAllBytes(url.Substring("file://".Length));
                }
                else
                {
                    using (WebClient client = new WebClient())
                        downloadHandler.data = client.DownloadData(url);
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            return new UnityWebRequestAsyncOperation();
        }

        public void Dispose()
        {
        }
    }
}
