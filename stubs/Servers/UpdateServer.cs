// Stand-in for the Zenronor update server, which cannot be had: HTTPS on loopback (TLS through SslStream and a
// minimal HTTP/1.1 GET handler, one request per connection) that serves appversion.txt, updaterversion.txt and
// Updater.exe from a folder, and answers "Zenronor.php?<unix time>" with the change lines of the folder's
// changes.txt ("<unix time> <text>" per line) newer than that time, one text per line.
using System;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace Zenronor.Servers
{
    public class UpdateServer : TlsServer
    {
        private static readonly string[] servedFiles = { "appversion.txt", "updaterversion.txt", "Updater.exe" };
        private readonly string folder;

        public UpdateServer(X509Certificate2 certificate, string folder) : base(certificate)
        {
            this.folder = folder;
        }

        protected override void Serve(TcpClient tcp)
        {
            Task.Run(() => Respond(tcp));
        }

        private void Respond(TcpClient tcp)
        {
            using (tcp)
            using (var ssl = new SslStream(tcp.GetStream(), false))
            {
                try
                {
                    ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    var head = new StringBuilder();
                    while (!head.ToString().EndsWith("\r\n\r\n"))
                    {
                        int b = ssl.ReadByte();
                        if (b < 0)
                            return;
                        head.Append((char)b);
                    }
                    string[] request = head.ToString().Split(' ');
                    byte[] body = request[0] == "GET" && request.Length > 1 ? Content(request[1]) : null;
                    string status = body == null ? "404 Not Found" : "200 OK";
                    body = body ?? new byte[0];
                    ssl.Write(Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: application/octet-stream\r\nContent-Length: " +
                        body.Length + "\r\nConnection: close\r\n\r\n"));
                    ssl.Write(body);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Update request failed: " + e.Message);
                }
            }
        }

        private byte[] Content(string path)
        {
            const string changes = "/Zenronor.php?";
            if (path.StartsWith(changes))
            {
                if (!long.TryParse(path.Substring(changes.Length), out long since))
                    return null;
                var newer = File.ReadAllLines(Path.Combine(folder, "changes.txt"))
                    .Select(line => line.Split(new[] { ' ' }, 2))
                    .Where(parts => parts.Length == 2 && long.TryParse(parts[0], out long time) && time > since)
                    .Select(parts => parts[1]);
                return Encoding.UTF8.GetBytes(string.Join("\n", newer));
            }
            string name = path.TrimStart('/');
            return servedFiles.Contains(name) ? File.ReadAllBytes(Path.Combine(folder, name)) : null;
        }
    }
}
