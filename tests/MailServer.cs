using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Sysavik.NetViewer.Plugins.API;
using Xunit;

namespace Sysavik.NetViewer.Plugins.Mail.Tests
{
    /// <summary>
    /// A scripted mail server on 127.0.0.1: it sends the greeting, then answers each line it receives
    /// with what the script gives (null for no answer). Received holds every line it got.
    /// </summary>
    public sealed class MailServer : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        public readonly List<string> Received = new List<string>();

        public MailServer(string greeting, Func<string, string> script, X509Certificate2 certificate = null)
        {
            listener.Start();
            Task.Run(() => Serve(greeting, script, certificate));
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        private void Serve(string greeting, Func<string, string> script, X509Certificate2 certificate)
        {
            try
            {
                using (var client = listener.AcceptTcpClient())
                {
                    Stream stream = client.GetStream();
                    if (certificate != null)
                    {
                        var ssl = new SslStream(stream);
                        ssl.AuthenticateAsServer(certificate);
                        stream = ssl;
                    }
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
                    writer.WriteLine(greeting);
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        lock (Received)
                            Received.Add(line);
                        string reply = script(line);
                        if (reply != null)
                            writer.WriteLine(reply);
                    }
                }
            }
            catch (Exception)
            {
                // The client closed or the test ended.
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }

        /// <summary>
        /// Runs one scan as the host does: MailPlugin's options from the settings store, its scanner,
        /// Start, then Tick about once a second until the callback comes.
        /// </summary>
        public static (bool Succeeded, long Value, int ErrorCode, string Text) Scan(
            OptionsStore settings, string user = "alice", string password = "secret")
        {
            var plugin = new MailPlugin();
            var done = new TaskCompletionSource<(bool, long, int, string)>();
            var scanner = plugin.CreateScanner("127.0.0.1",
                new Login(user, SecureStringUtils.ToSecureString(password)), null, plugin.LoadOptions(settings),
                (s, succeeded, value, code, text, userObject) => done.TrySetResult((succeeded, value, code, text)),
                null);
            scanner.Start();
            for (int i = 0; i < 30 && !done.Task.Wait(1000); i++)
                scanner.Tick();
            Assert.True(done.Task.IsCompleted, "the scan never ended");
            return done.Task.Result;
        }
    }
}
