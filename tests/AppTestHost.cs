using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using DRCommon;
using StubServer;
using WELRAREX.Models;
using WELRAREX.PipeModels;
using Xunit;
using ZaldeNia;

namespace BackEnd.Tests
{
    /// <summary>
    /// The app's context on a pipe name of the test's own.
    /// </summary>
    public class TestAppContext : ApplicationContext
    {
        private readonly string _pipeName = "backend-test-" + Guid.NewGuid().ToString("N");

        public override string PipeName => _pipeName;
    }

    /// <summary>
    /// The app's own start class, stoppable from a test.
    /// </summary>
    public class TestApp : SyncAppService, IDisposable
    {
        public TestApp(TestAppContext context, bool agentMode = false) : base(context, agentMode)
        {
        }

        public new void Dispose()
        {
            OnStop();
        }
    }

    /// <summary>
    /// A stub server, and the apps and pipe clients a test opens, closed after the test.
    /// </summary>
    public abstract class AppTestBase : IDisposable
    {
        protected readonly StubSyncServer _server = TestEnv.StartServer();
        private readonly List<IDisposable> _open = new List<IDisposable>();

        public virtual void Dispose()
        {
            _open.ForEach(o => o.Dispose());
            _server.Stop();
        }

        protected T Open<T>(T o) where T : IDisposable
        {
            _open.Add(o);
            return o;
        }

        protected TestApp Start(TestAppContext ctx, bool agentMode = false, ConfigSettings login = null)
        {
            var app = Open(new TestApp(ctx, agentMode));
            app.DoStart(login);
            return app;
        }
    }

    /// <summary>
    /// A client on the app's pipe: frames with StreamString, collects what the app sends.
    /// </summary>
    public class PipeTestClient : IDisposable
    {
        private readonly NamedPipeClientStream _pipe;
        private readonly BlockingCollection<string> _received = new BlockingCollection<string>();

        /// <summary>
        /// The MessageType as written on the pipe for the last message Expect returned.
        /// </summary>
        public string LastWireType { get; private set; }

        public PipeTestClient(string pipeName)
        {
            _pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            _pipe.Connect(5000);
            new Thread(() =>
            {
                var ss = new StreamString(_pipe);
                try
                {
                    while (true) _received.Add(ss.ReadString());
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public void Send(NotifyMessageType type, string data = null)
        {
            new StreamString(_pipe).WriteString(NotifyMessage.Create("id", type, data).SerializeJSON());
        }

        /// <summary>
        /// One framed message written in two parts with a pause between them.
        /// </summary>
        public void SendInTwoParts(NotifyMessageType type)
        {
            var framed = new MemoryStream();
            new StreamString(framed).WriteString(NotifyMessage.Create("id", type, null).SerializeJSON());
            _pipe.Write(framed.ToArray(), 0, 20);
            _pipe.Flush();
            Thread.Sleep(300);
            _pipe.Write(framed.ToArray(), 20, (int)framed.Length - 20);
        }

        /// <summary>
        /// The next message of that type, skipping others.
        /// </summary>
        public NotifyMessage Expect(NotifyMessageType type, int timeoutMs = 20000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (_received.TryTake(out var raw, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds)))
            {
                var m = raw.DeserializeJSON<NotifyMessage>();
                if (m == null || m.MessageType != type) continue;
                LastWireType = (string)Newtonsoft.Json.Linq.JObject.Parse(raw)["MessageType"];
                return m;
            }
            throw new TimeoutException("no " + type);
        }

        public NotifyMessage Ask(NotifyMessageType type, NotifyMessageType reply, string data = null)
        {
            Send(type, data);
            return Expect(reply);
        }

        public void Dispose()
        {
            _pipe.Dispose();
        }
    }
}
