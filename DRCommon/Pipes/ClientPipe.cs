/*
 * Keeps a named-pipe client connected from a background thread. ConnectLoop calls ConnectAndRead
 * repeatedly, with one-second pauses, until Stop is called. Each call makes one connection
 * attempt, publishes the pipe in _pipe, and reads frames until the pipe breaks. WriteString and
 * IsConnected work from other threads through _pipe. Stop uses _stopped and a dispose to break the
 * loops.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using WELRAREX.Models;

namespace DRCommon.Pipes
{
    /// <summary>
    /// The client end of a named pipe in byte mode. Run connects on its own thread and, until
    /// Stop, connects again after the server closes the pipe. Every framed string (StreamString)
    /// from the server raises OnData; OnAfterConnect and OnPipeClose carry the pipe name. Stop
    /// closes the pipe without raising OnPipeClose.
    /// </summary>
    public class ClientPipe
    {
        private const int RetryDelayMs = 1000;

        private readonly object _writeLock = new object();
        /// <summary>
        /// Non-null only while a connection is live. It is set and cleared on the connect thread
        /// and read by WriteString, IsConnected and Stop.
        /// </summary>
        private volatile NamedPipeClientStream _pipe;
        private volatile bool _stopped;

        public event Action<string> OnAfterConnect;
        public event Action<string> OnData;
        public event Action<string> OnPipeClose;

        public bool IsConnected
        {
            get
            {
                var pipe = _pipe;
                try
                {
                    // Stop can dispose the pipe between the null test and the IsConnected call,
                    // hence the catch.
                    return pipe != null && pipe.IsConnected;
                }
                catch (ObjectDisposedException)
                {
                    return false;
                }
            }
        }

        public void Run(string pipeName)
        {
            _stopped = false;
            // A background thread, so a pipe that never connects does not keep the process alive.
            new Thread(() => ConnectLoop(pipeName)) { IsBackground = true, Name = "pipe client " + pipeName }.Start();
        }

        private void ConnectLoop(string pipeName)
        {
            while (!_stopped)
            {
                try
                {
                    ConnectAndRead(pipeName);
                }
                catch (Exception ex)
                {
                    // An unexpected failure is logged and then retried after the normal delay,
                    // like a refused connection.
                    ex.LogExceptionWarn("ClientPipe " + pipeName);
                }
                if (!_stopped)
                {
                    Thread.Sleep(RetryDelayMs);
                }
            }
        }

        private void ConnectAndRead(string pipeName)
        {
            using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
            {
                try
                {
                    // One try; waiting inside Connect would spin.
                    pipe.Connect(0);
                }
                catch (Exception ex) when (ex is TimeoutException || ex is IOException)
                {
                    // No server is listening. The method returns without raising OnPipeClose, and
                    // the loop tries again one second later.
                    return;
                }
                _pipe = pipe;
                try
                {
                    // Stop may have run before _pipe was set, in which case it disposed nothing.
                    // This check catches that case, and the using statement then closes the pipe.
                    if (_stopped)
                    {
                        return;
                    }
                    Raise(OnAfterConnect, pipeName);
                    ReadLoop(pipe);
                }
                finally
                {
                    // Cleared before the using statement disposes the pipe, so writers see null
                    // instead of a disposed stream.
                    _pipe = null;
                }
            }
            if (!_stopped)
            {
                // OnPipeClose is raised only after a connection was made and lost, never after a
                // refused connect or after Stop.
                Raise(OnPipeClose, pipeName);
            }
        }

        private void ReadLoop(NamedPipeClientStream pipe)
        {
            var ss = new StreamString(pipe);
            try
            {
                while (!_stopped && pipe.IsConnected)
                {
                    // ReadString blocks until a frame arrives. A server that closes the pipe, or a
                    // Stop that disposes it, makes the call throw and ends the loop.
                    Raise(OnData, ss.ReadString());
                }
            }
            catch (Exception)
            {
                // the server went away mid-frame or Stop closed the pipe
            }
        }

        private static void Raise(Action<string> handler, string s)
        {
            try
            {
                // A handler that throws is logged here, so a faulty subscriber cannot end the read
                // loop or the reconnect loop.
                handler?.Invoke(s);
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("ClientPipe handler");
            }
        }

        public void WriteString(string s)
        {
            var pipe = _pipe;
            if (pipe == null)
            {
                throw new InvalidOperationException("The pipe is not connected");
            }
            // Serialises writes from several threads so that one frame's bytes are never
            // interleaved with another's.
            lock (_writeLock)
            {
                new StreamString(pipe).WriteString(s);
            }
        }

        public void Stop()
        {
            // The flag is set before the dispose, so the loops that the dispose unblocks see it
            // and do not reconnect.
            _stopped = true;
            try
            {
                _pipe?.Dispose();
            }
            catch (Exception)
            {
            }
        }
    }
}
