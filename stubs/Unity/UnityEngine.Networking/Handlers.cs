// Stands in for Unity (UnityEngine.Networking: download and upload handlers).
using System;
using System.IO;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Receives a response body. UnityWebRequest calls the protected members on the main thread,
    /// in order: ReceiveContentLengthHeader (when the server sent a length), ReceiveData for each
    /// chunk, then CompleteContent once the body has ended.
    /// </summary>
    public abstract class DownloadHandler : IDisposable
    {
        /// <summary>The body received so far, or null when this handler does not keep it.</summary>
        public byte[] data => GetData();

        /// <summary>The body as UTF-8 text (a leading byte order mark dropped), or null.</summary>
        public string text
        {
            get
            {
                byte[] bytes = GetData();
                return bytes == null ? null : TextAsset.DecodeUtf8(bytes);
            }
        }

        bool completed;

        /// <summary>Largest chunk handed to ReceiveData at once.</summary>
        internal virtual int ChunkSize => 64 * 1024;

        protected virtual byte[] GetData() => null;

        protected virtual bool ReceiveData(byte[] data, int dataLength) => true;

        protected virtual void ReceiveContentLengthHeader(ulong contentLength)
        {
        }

        protected virtual void CompleteContent()
        {
        }

        internal virtual bool DeliverData(byte[] chunk, int length) => ReceiveData(chunk, length);

        internal void DeliverContentLength(ulong length) => ReceiveContentLengthHeader(length);

        internal void DeliverComplete()
        {
            if (completed) return;
            completed = true;
            CompleteContent();
        }

        /// <summary>Called when the request was aborted or failed to connect.</summary>
        internal virtual void OnAbort()
        {
        }

        public virtual void Dispose()
        {
        }
    }

    /// <summary>Keeps the whole body in memory (data, text).</summary>
    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream body = new MemoryStream();

        protected override byte[] GetData() => body.ToArray();

        protected override bool ReceiveData(byte[] data, int dataLength)
        {
            body.Write(data, 0, dataLength);
            return true;
        }
    }

    /// <summary>Writes the body straight to a file (created or replaced when the first byte arrives or the body ends).</summary>
    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        FileStream file;

        public DownloadHandlerFile(string path)
        {
            this.path = path;
        }

        /// <summary>When true, an aborted or failed download deletes the file.</summary>
        public bool removeFileOnAbort { get; set; }

        FileStream Open()
        {
            if (file == null)
            {
                string folder = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                file = new FileStream(path, FileMode.Create, FileAccess.Write);
            }
            return file;
        }

        protected override bool ReceiveData(byte[] data, int dataLength)
        {
            Open().Write(data, 0, dataLength);
            return true;
        }

        protected override void CompleteContent()
        {
            Open();
            Close();
        }

        internal override void OnAbort()
        {
            Close();
            if (removeFileOnAbort)
            {
                try { File.Delete(path); } catch (Exception) { }
            }
        }

        void Close()
        {
            file?.Dispose();
            file = null;
        }

        public override void Dispose()
        {
            Close();
        }
    }

    /// <summary>Base for game handlers that take the body chunk by chunk (override ReceiveData).</summary>
    public abstract class DownloadHandlerScript : DownloadHandler
    {
        readonly byte[] buffer;

        protected DownloadHandlerScript()
        {
        }

        /// <summary>Chunks are handed over in <paramref name="preallocatedBuffer"/>, at most its length at a time.</summary>
        protected DownloadHandlerScript(byte[] preallocatedBuffer)
        {
            buffer = preallocatedBuffer;
        }

        internal override int ChunkSize => buffer != null && buffer.Length > 0 ? buffer.Length : base.ChunkSize;

        internal override bool DeliverData(byte[] chunk, int length)
        {
            if (buffer == null) return base.DeliverData(chunk, length);
            Buffer.BlockCopy(chunk, 0, buffer, 0, length);
            return base.DeliverData(buffer, length);
        }
    }

    /// <summary>Supplies a request body.</summary>
    public abstract class UploadHandler : IDisposable
    {
        /// <summary>The Content-Type sent with the body (unless a request header sets one).</summary>
        public string contentType { get; set; }

        /// <summary>The body.</summary>
        public byte[] data { get; protected set; }

        public virtual void Dispose()
        {
        }
    }

    /// <summary>A body from a byte array (Content-Type application/octet-stream unless set).</summary>
    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data ?? Array.Empty<byte>();
        }
    }
}
