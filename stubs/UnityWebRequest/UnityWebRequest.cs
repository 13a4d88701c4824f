// Stand-in for Unity's UnityWebRequest: reads a file:// URI on a worker thread and hands the bytes to
// its download handler; there is no network here, so other schemes fail as an unreachable host.
using System;
using System.IO;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        Task work;
        public UnityWebRequest(string url) { this.url = url; }
        public string url { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public string error { get; private set; }
        public bool isDone => work != null && work.IsCompleted;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (work != null) throw new InvalidOperationException("UnityWebRequest has already been sent.");
            work = Task.Run(() =>
            {
                byte[] data;
                try
                {
                    var uri = new Uri(url);
                    if (!uri.IsFile) throw new IOException("not a local file");
                    data = File.ReadAllBytes(uri.LocalPath);
                }
                catch (Exception) { error = "Cannot connect to destination host"; return; }
                try { error = downloadHandler?.ReceiveData(data); }
                catch (Exception e) { error = e.Message; }
            });
            return new UnityWebRequestAsyncOperation(this);
        }

        public void Dispose() => downloadHandler?.Dispose();
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
        public UnityWebRequest webRequest { get; }

        // Finishes on the first look after the worker is done, so `completed` fires on the main thread.
        public override bool isDone
        {
            get
            {
                if (!base.isDone && webRequest.isDone) Complete();
                return base.isDone;
            }
        }
    }

    public abstract class DownloadHandler : IDisposable
    {
        // Runs on the worker thread with the whole download; returns an error text or null.
        protected internal abstract string ReceiveData(byte[] data);
        public virtual void Dispose() { }
    }
}
