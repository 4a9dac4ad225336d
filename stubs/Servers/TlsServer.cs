// Part of the server stand-ins (see ChatServer.cs and UpdateServer.cs): listens on loopback and hands each
// accepted connection to the server, which does the TLS handshake with the certificate.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Zenronor.Servers
{
    public abstract class TlsServer
    {
        protected readonly X509Certificate2 certificate;
        private TcpListener listener;

        protected TlsServer(X509Certificate2 certificate)
        {
            this.certificate = certificate;
        }

        /// <summary>
        /// Listens on 127.0.0.1 at the given port (0 picks a free one) and returns the port.
        /// </summary>
        public int Start(int port = 0)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(Accept);
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public virtual void Stop()
        {
            listener.Stop();
        }

        protected abstract void Serve(TcpClient tcp);

        private async Task Accept()
        {
            while (true)
            {
                TcpClient tcp;
                try
                {
                    tcp = await listener.AcceptTcpClientAsync();
                }
                catch
                {
                    return;
                }
                Serve(tcp);
            }
        }
    }
}
