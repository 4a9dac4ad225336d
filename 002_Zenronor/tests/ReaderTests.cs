/*
 * Checks the Reader's dispatch order for held streams by acting as a raw TLS server on loopback.
 * The test writes frames made of a 4-byte stream id, a 4-byte length and a UTF-8 payload, and
 * reads frames the client sends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Zenronor.Servers;

namespace Zenronor.Tests
{
    public class ReaderTests
    {
        /// <summary>
        /// Frame layout: id, payload length, then payload, in machine byte order; for example, id 2
        /// with "held" gives 12 bytes.
        /// </summary>
        static void Send(SslStream ssl, int id, string text)
        {
            byte[] payload = Encoding.UTF8.GetBytes(text);
            byte[] frame = new byte[8 + payload.Length];
            BitConverter.GetBytes(id).CopyTo(frame, 0);
            BitConverter.GetBytes(payload.Length).CopyTo(frame, 4);
            payload.CopyTo(frame, 8);
            ssl.Write(frame);
        }

        /// <summary>
        /// Reads one client frame and drops it: first the id, then the length, then that many
        /// bytes.
        /// </summary>
        static void ReadFrame(SslStream ssl)
        {
            var reader = new BinaryReader(ssl);
            reader.ReadInt32();
            reader.ReadBytes(reader.ReadInt32());
        }

        /// <summary>
        /// As at sign-in: the reply to the challenge holds new streams until UnqueueStreams, and a stream that
        /// arrives while the held ones are dispatched comes after them.
        /// </summary>
        [Fact]
        public async Task StreamArrivingWhileHeldStreamsAreDispatchedComesAfterThem()
        {
            // Port 0 lets the system choose a free port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task<SSLClient> connect = SSLClient.Connect("localhost", "localhost", ((IPEndPoint)listener.LocalEndpoint).Port);
            var ssl = new SslStream(listener.AcceptTcpClient().GetStream());
            ssl.AuthenticateAsServer(Program.LoadCertificate());
            SSLClient client = await connect;

            var dispatched = new List<string>();
            var heldDispatching = new ManualResetEventSlim();
            // Construction finishes only after the test reads the client's frame and answers on
            // stream 1, so it runs on another task.
            Task<Reader> start = Task.Run(() => new Reader(client, (stream, message) =>
            {
                if (message == "held")
                {
                    heldDispatching.Set();
                    // Keeps "held" in dispatch for 500 ms, so "later" arrives during it.
                    Thread.Sleep(500);
                }
                lock (dispatched) dispatched.Add(message);
            }, e => { }));
            ReadFrame(ssl);
            Send(ssl, 1, "greeting");
            Reader reader = await start;

            IStream own = reader.StreamString("authenticate");
            // Streams that start after the next data on this stream are held rather than
            // dispatched.
            own.QueueStreamDataOnNextData();
            ReadFrame(ssl);
            Send(ssl, 1, "reply");
            Send(ssl, 2, "held");
            Send(ssl, 1, "after held");
            // These reads return "reply" and "after held"; meanwhile stream 2 stays held.
            await own.ReadString();
            await own.ReadString();

            Task unqueue = Task.Run(() => reader.UnqueueStreams());
            heldDispatching.Wait();
            // Stream 4 arrives while "held" is being dispatched.
            Send(ssl, 4, "later");
            await unqueue;
            await Wait.For(() => { lock (dispatched) return dispatched.Count == 2; }, "both streams");
            Assert.Equal(new[] { "held", "later" }, dispatched);
            listener.Stop();
        }
    }
}
