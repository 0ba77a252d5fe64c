using System;
using System.IO.Pipes;
using System.Threading;
using WELRAREX.Models;

namespace DRCommon.Pipes
{
    public class PipeEventArgs : EventArgs
    {
        public PipeEventArgs(string str)
        {
            String = str;
        }

        public string String { get; }
    }

    /// <summary>
    /// One server instance of a named pipe in byte mode. It waits for a client, raises Connected
    /// and hands itself to onConnected; after StartStringReaderAsync every framed string
    /// (StreamString) raises DataReceived, and the end of the stream raises PipeClosed.
    /// </summary>
    public class ServerPipe
    {
        private readonly NamedPipeServerStream _pipe;
        private readonly Action<ServerPipe> _onConnected;
        private readonly object _writeLock = new object();

        public event EventHandler<PipeEventArgs> DataReceived;
        public event EventHandler Connected;
        public event EventHandler PipeClosed;

        public int Idx { get; set; }

        public ServerPipe(string pipeName, int maxInstances, Action<ServerPipe> onConnected)
        {
            _onConnected = onConnected;
            _pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, maxInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            _pipe.BeginWaitForConnection(OnClientConnected, null);
        }

        private void OnClientConnected(IAsyncResult ar)
        {
            try
            {
                _pipe.EndWaitForConnection(ar);
            }
            catch (Exception)
            {
                return; // closed while waiting
            }
            Connected?.Invoke(this, EventArgs.Empty);
            _onConnected?.Invoke(this);
        }

        public void StartStringReaderAsync()
        {
            new Thread(ReadLoop) { IsBackground = true, Name = "pipe reader " + Idx }.Start();
        }

        private void ReadLoop()
        {
            var ss = new StreamString(_pipe);
            try
            {
                while (_pipe.IsConnected)
                {
                    DataReceived?.Invoke(this, new PipeEventArgs(ss.ReadString()));
                }
            }
            catch (Exception)
            {
                // the client went away mid-frame or the pipe was closed
            }
            PipeClosed?.Invoke(this, EventArgs.Empty);
        }

        public bool IsConnected()
        {
            return _pipe.IsConnected;
        }

        public void WriteString(string s)
        {
            lock (_writeLock)
            {
                new StreamString(_pipe).WriteString(s);
            }
        }

        public void Close()
        {
            try
            {
                _pipe.Dispose();
            }
            catch (Exception)
            {
            }
        }
    }
}
