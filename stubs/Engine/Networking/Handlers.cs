// Stand-in for the engine's upload and download handlers of UnityWebRequest: plain byte buffers.
using System;
using System.Text;

namespace UnityEngine.Networking
{
    public abstract class UploadHandler
    {
        internal byte[] data;
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data ?? Array.Empty<byte>();
        }
    }

    public abstract class DownloadHandler
    {
        internal byte[] data = Array.Empty<byte>();

        /// <summary>The received body read as UTF-8.</summary>
        public string text => Encoding.UTF8.GetString(data);
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
    }
}
