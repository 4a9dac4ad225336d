// Stand-in for the Zenronor call server, which cannot be had: a UDP voice relay on loopback. Each datagram is a
// header (sender user id int32, target id int32, call message id int64, the header part that call_invitation
// handed out) and an encrypted voice frame. Every datagram is relayed unchanged to all other endpoints that
// sent one with the same call message id; a datagram of only the header just makes its sender known.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Zenronor.Servers
{
    public class CallServer
    {
        private const int headerLength = 16 + ChatServer.CallTokenLength;
        private readonly int port;
        private readonly Dictionary<long, HashSet<IPEndPoint>> calls = new Dictionary<long, HashSet<IPEndPoint>>();
        private UdpClient udp;
        private bool stopped;

        /// <summary>
        /// The client sends to port 9753.
        /// </summary>
        public CallServer(int port = 9753)
        {
            this.port = port;
        }

        /// <summary>
        /// Binds 127.0.0.1 at the port and returns it.
        /// </summary>
        public int Start()
        {
            udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            new Thread(Relay) { IsBackground = true }.Start();
            return ((IPEndPoint)udp.Client.LocalEndPoint).Port;
        }

        public void Stop()
        {
            stopped = true;
            udp.Close();
        }

        private void Relay()
        {
            while (!stopped)
            {
                try
                {
                    IPEndPoint from = null;
                    byte[] datagram = udp.Receive(ref from);
                    if (datagram.Length < 16)
                        continue;
                    long call = BitConverter.ToInt64(datagram, 8);
                    if (!calls.TryGetValue(call, out HashSet<IPEndPoint> endpoints))
                        calls[call] = endpoints = new HashSet<IPEndPoint>();
                    endpoints.Add(from);
                    if (datagram.Length <= headerLength)
                        continue;
                    foreach (IPEndPoint endpoint in endpoints)
                    {
                        if (!endpoint.Equals(from))
                            udp.Send(datagram, datagram.Length, endpoint);
                    }
                }
                catch (Exception e)
                {
                    if (!stopped)
                        Console.Error.WriteLine("Call relay: " + e.Message);
                }
            }
        }
    }
}
