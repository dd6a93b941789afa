using System;
using UnityEngine;
using UnityEngine.Networking;

namespace CCNetcodeRuntime
{
    // The download handler of the map cache. Unity hands every chunk to
    // ReceiveData as it comes in. A file whose length was announced is
    // written straight into its final array; any other file grows with its
    // bytes, never past the cap.
    public sealed class MapDownload : DownloadHandlerScript
    {
        private readonly int _cap;
        private bool _exact;
        private byte[] _data;

        public MapDownload(byte[] chunk, long expected, int cap) : base(chunk)
        {
            _cap = cap;
            // A length within the cap is allocated up front; any other
            // length waits for the bytes and the cap.
            if (expected > 0 && expected <= cap)
            {
                _data = new byte[expected];
                _exact = true;
            }
        }

        internal int Received;
        internal bool Overflow;
        internal long Declared = -1;

        internal long Total
        {
            get { return _exact && _data != null ? _data.Length : Declared; }
        }

        protected override void ReceiveContentLength(int contentLength)
        {
            Declared = contentLength;
            if (contentLength <= 0)
                return;
            if (contentLength > _cap)
            {
                Overflow = true;
                return;
            }
            // Before the first byte only: once bytes have arrived the buffer
            // they sit in is kept.
            if (Received == 0 && (_data == null || _data.Length != contentLength))
                _data = new byte[contentLength];
            _exact = true;
        }

        protected override bool ReceiveData(byte[] data, int dataLength)
        {
            if (Overflow)
                return false;
            if (data == null || dataLength <= 0)
                return true;
            if (_data == null || Received + dataLength > _data.Length)
            {
                if (_exact)
                {
                    // The length was announced and the file has outgrown it:
                    // refusing here turns the download into an error.
                    Overflow = true;
                    return false;
                }
                long need = Math.Max(Received + (long) dataLength,
                    _data == null ? 1048576 : _data.Length * 2L);
                if (Received + (long) dataLength > _cap)
                {
                    Overflow = true;
                    return false;
                }
                need = Math.Min(need, (long) _cap);
                var next = new byte[need];
                if (_data != null)
                    System.Buffer.BlockCopy(_data, 0, next, 0, Received);
                _data = next;
            }
            System.Buffer.BlockCopy(data, 0, _data, Received, dataLength);
            Received += dataLength;
            return true;
        }

        protected override float GetProgress()
        {
            long total = Total;
            return total > 0 ? (float) Received / total : 0f;
        }

        // Takes the downloaded bytes, keeping only what Unity actually filled.
        // An announced file that arrived incomplete is no file at all.
        internal byte[] Take()
        {
            byte[] whole = _data;
            _data = null;
            if (Overflow || whole == null)
                return null;
            if (Received == whole.Length)
                return whole;
            if (_exact)
                return null;
            var copy = new byte[Received];
            System.Buffer.BlockCopy(whole, 0, copy, 0, Received);
            return copy;
        }
    }
}
