/*
 * Opens a TLS connection over TCP, checks the server certificate, and exchanges length-prefixed
 * binary messages with the peer. Connect does the TCP connect and the handshake on a pool thread,
 * then returns an instance that wraps the authenticated SslStream. Each frame starts with an
 * 8-byte header: a 4-byte id, then a 4-byte payload length, both in the host byte order that
 * BitConverter uses. The payload bytes follow the header. SendMessage lets only one writer at a
 * time through a one-slot semaphore, while ReadMessage takes no lock.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Security.Cryptography.X509Certificates;

namespace Zenronor
{
    public sealed class SSLClient : IDisposable
    {
        /// <summary>
        /// Private so that instances come only from Connect, which sets the stream once the
        /// handshake has succeeded.
        /// </summary>
        private SSLClient()
        { }

        public class Message
        {
            public int id;
            public byte[] payload;
            public Message(int id, byte[] payload)
            {
                this.id = id;
                this.payload = payload;
            }
        }

        private SslStream sslStream;

        private readonly Hashtable certificateErrors = new Hashtable();


        /// <summary>
        /// With one slot, only one SendMessage writes its three pieces at a time, so the header and
        /// payload of different callers cannot interleave on the stream.
        /// </summary>
        private SemaphoreSlim writeMutex = new SemaphoreSlim(1, 1);

        // The following method is invoked by the RemoteCertificateValidationDelegate.
        private static bool ValidateServerCertificate(
              object sender,
              X509Certificate certificate,
              X509Chain chain,
              SslPolicyErrors sslPolicyErrors)
        {
            // Any policy error, such as a name mismatch or an untrusted chain, makes this return
            // false and the handshake fail.
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;
            Console.WriteLine("Certificate error: {0}", sslPolicyErrors);
            // Do not allow this client to communicate with unauthenticated servers.
            return false;
        }

        public static Task<SSLClient> Connect(string machineName, string serverName, int port)
        {
            return Task.Run<SSLClient>(() =>
            {
                // The TcpClient constructor resolves and connects synchronously, which is why the
                // whole body runs inside Task.Run; a connect failure faults the returned task.
                var client = new TcpClient(machineName, port);
                Console.WriteLine("Client connected.");
                // Create an SSL stream that will close the client's stream.
                var sslStream = new SslStream(
                    client.GetStream(),
                    false,
                    new RemoteCertificateValidationCallback(ValidateServerCertificate),
                    null
                    );
                // The server name must match the name on the server certificate.
                try
                {
                    // Blocks until the handshake completes; ValidateServerCertificate decides
                    // whether the server's certificate is accepted.
                    sslStream.AuthenticateAsClient(serverName);
                }
                catch (Exception e) when (e is AuthenticationException || e is IOException)
                {
                    Console.WriteLine("Exception: {0}", e.Message);
                    if (e.InnerException != null)
                    {
                        Console.WriteLine("Inner exception: {0}", e.InnerException.Message);
                    }
                    Console.WriteLine("Authentication failed - closing the connection.");
                    // Closing the TcpClient releases the socket before the exception is rethrown,
                    // so a faulted task leaves no open connection behind.
                    client.Close();
                    throw;
                }
                return new SSLClient
                {
                    sslStream = sslStream
                };
            });
        }

        public Task SendMessage(Message message)
        {

            // The writes run as a continuation once the semaphore is acquired, and the release in
            // finally frees the slot even when a write throws.
            return writeMutex.WaitAsync().ContinueWith((t) =>
            {
                try
                {
                    sslStream.Write(BitConverter.GetBytes(message.id));
                    sslStream.Write(BitConverter.GetBytes(message.payload.Length));
                    sslStream.Write(message.payload);
                }
                catch { }
                finally
                {
                    writeMutex.Release();
                }
            });
        }

        public Message ReadMessage()
        {
            // The header is read in a loop because a single Read may return fewer bytes than were
            // asked for.
            byte[] initialBuffer = new byte[8];
            int read = 0;
            while (read < 8)
            {
                int n = sslStream.Read(initialBuffer, read, 8 - read);
                if (n == 0)
                {
                    // The peer closed the stream.
                    throw new EndOfStreamException();
                }
                read += n;
            }

            int id = BitConverter.ToInt32(initialBuffer, 0);
            int length = BitConverter.ToInt32(initialBuffer, 4);
            if (length < 0)
            {
                throw new InvalidDataException(String.Format("Invalid message length {0}", length));
            }

            // The buffer grows as payload bytes arrive, so memory follows the data actually received.
            const int initialCapacity = 81920;
            // At most 81920 bytes are allocated up front; a length of 0 gives an empty array,
            // skips the loop and returns an empty payload.
            byte[] buffer = new byte[Math.Min(length, initialCapacity)];
            read = 0;
            while (read < length)
            {
                if (read == buffer.Length)
                {
                    // Doubles in a long so the product cannot overflow int, then caps the size at
                    // length. For length 200000 the buffer goes 81920, then 163840, then
                    // min(200000, 327680) = 200000.
                    Array.Resize(ref buffer, (int)Math.Min(length, buffer.Length * 2L));
                }
                int n = sslStream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                {
                    throw new EndOfStreamException();
                }
                read += n;
            }

            return new Message(id, buffer);
        }

        public void Dispose()
        {
            // Disposing the SslStream also closes the network stream, because it was created with
            // leaveInnerStreamOpen set to false.
            sslStream.Dispose();
            writeMutex.Dispose();
        }
    }
}
