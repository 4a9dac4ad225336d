// Stand-in for the Zenronor servers, which cannot be had: starts the chat, update and call servers on loopback
// and prints their ports. Usage: Servers.exe [chatPort] [updatePort] [callPort]; 0 picks a free port, the call
// port defaults to 9753, the port the client sends to. The update server serves the updates folder.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace Zenronor.Servers
{
    public static class Program
    {
        /// <summary>
        /// Password of certs/server.pfx, the certificate for localhost and 127.0.0.1 issued by the test CA in
        /// certs/ca.crt (trust it for Mono with: cert-sync --user certs/ca.crt).
        /// </summary>
        public const string CertificatePassword = "zenronor";

        public static X509Certificate2 LoadCertificate()
        {
            return new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "certs", "server.pfx"), CertificatePassword);
        }

        public static void Main(string[] args)
        {
            int Port(int index, int fallback) => args.Length > index ? int.Parse(args[index]) : fallback;
            X509Certificate2 certificate = LoadCertificate();
            Console.WriteLine("chat " + new ChatServer(certificate).Start(Port(0, 0)));
            Console.WriteLine("update " + new UpdateServer(certificate, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates")).Start(Port(1, 0)));
            Console.WriteLine("call " + new CallServer(Port(2, 9753)).Start());
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
