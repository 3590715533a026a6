/*
 * Runs whole scans through the plug-in against scripted loopback servers, one connection each, and
 * checks both the outcome and the exact lines each server received. POP3, IMAP and SMTP each get a
 * success case. SMTP also sends a test message and checks its delivery through a second POP3
 * server. The last test drives the error paths, from a refused login to a port nothing listens on.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Sysavik.NetViewer.Plugins.API;
using Xunit;

namespace Sysavik.NetViewer.Plugins.Mail.Tests
{
    public class ScanTests
    {
        /// <summary>
        /// Every scan runs without TLS unless a later pair sets UseSSL; each extra pair is split on
        /// '=' and only its first two parts are kept.
        /// </summary>
        private static OptionsStore Settings(string protocol, int port, params string[] more)
        {
            var settings = new OptionsStore { ["Protocol"] = protocol, ["Port"] = port.ToString(), ["UseSSL"] = "False" };
            foreach (var pair in more)
                settings[pair.Split('=')[0]] = pair.Split('=')[1];
            return settings;
        }

        /// <summary>
        /// Answers as Postfix does, refusing EHLO; lines of the message after DATA get no answer
        /// until the line holding only ".".
        /// </summary>
        private static Func<string, string> Smtp()
        {
            // The flag lives in the closure, so each call gives a fresh script for one session.
            bool data = false;
            return line =>
            {
                if (data)
                    return (data = line != ".") ? null : "250 2.0.0 Ok: queued";
                // Refusing EHLO makes the scanner fall back to HELO.
                if (line.StartsWith("EHLO"))
                    return "502 5.5.2 Error: command not recognized";
                // AUTH LOGIN and the first encoded line the scanner sends after it are prompted
                // for more; the second encoded line is accepted.
                if (line == "AUTH LOGIN" || line == "YWxpY2U=")
                    return "334 go on";
                if (line == "c2VjcmV0")
                    return "235 2.7.0 Authentication successful";
                if (line == "DATA")
                    data = true;
                // DATA gets the go-ahead for the message, QUIT gets its goodbye, and every other
                // command gets a plain OK.
                return data ? "354 End data with <CR><LF>.<CR><LF>" : line == "QUIT" ? "221 2.0.0 Bye" : "250 2.1.0 Ok";
            };
        }

        [Fact]
        public void Pop3CountsMessages()
        {
            // STAT answers with three messages, and with Unit=Number that count is the result. The
            // greeting holds no timestamp in angle brackets, so the scanner logs in with USER and
            // PASS.
            using (var server = new MailServer("+OK Dovecot ready.", line => line == "STAT" ? "+OK 3 120" : "+OK"))
            {
                var result = MailServer.Scan(Settings("POP3", server.Port, "Unit=Number"));

                Assert.Equal((true, 3L), (result.Succeeded, result.Value));
                Assert.Equal(new[] { "USER alice", "PASS secret", "STAT", "QUIT" }, server.Received);
            }
        }

        [Fact]
        public void Pop3LogsInWithApopWhenTheGreetingHasATimestamp()
        {
            // The greeting carries a timestamp in angle brackets, so the first line must be APOP
            // with the user and a digest instead of USER.
            using (var server = new MailServer("+OK POP3 server ready <1896.697170952@dbc.mtview.ca.us>", line => "+OK 1 2"))
            {
                var result = MailServer.Scan(Settings("POP3", server.Port), "mrose", "tanstaaf");

                Assert.True(result.Succeeded, result.Text);
                Assert.Equal("APOP mrose c4c9334bac560ecc979e58001b3e22fb", server.Received[0]);
            }
        }

        [Fact]
        public void ImapCountsMessagesOfTheFolder()
        {
            // Echoes each command's tag with OK and puts an untagged STATUS line before the tagged
            // reply to a STATUS command.
            Func<string, string> imap = line =>
            {
                string tag = line.Split(' ')[0];
                return (line.Contains("STATUS") ? "* STATUS \"Sent Items\" (MESSAGES 12)\r\n" : "") + tag + " OK done";
            };
            using (var server = new MailServer("* OK Dovecot ready.", imap))
            {
                var result = MailServer.Scan(Settings("IMAP", server.Port, "Unit=Number", "Folder=Sent Items"));

                Assert.Equal((true, 12L), (result.Succeeded, result.Value));
                // The third command, tagged a3, asks for the folder's MESSAGES count, which gives
                // 12.
                Assert.Equal("a3 STATUS \"Sent Items\" (MESSAGES)", server.Received[2]);
            }
        }

        [Fact]
        public void SmtpFallsBackToHeloAndLogsIn()
        {
            using (var server = new MailServer("220 localhost ESMTP Postfix", Smtp()))
            {
                var result = MailServer.Scan(Settings("SMTP", server.Port));

                Assert.True(result.Succeeded, result.Text);
                // Without SendEMail, the session is the greeting, the refused EHLO, HELO with the
                // scanned address, the login and QUIT.
                Assert.Equal(new[] { "EHLO 127.0.0.1", "HELO 127.0.0.1", "AUTH LOGIN", "YWxpY2U=", "c2VjcmV0", "QUIT" },
                    server.Received);
            }
        }

        [Fact]
        public void SmtpSendsTheTestMessageToTheBareAddresses()
        {
            using (var server = new MailServer("220 localhost ESMTP Postfix", Smtp()))
            {
                var result = MailServer.Scan(Settings("SMTP", server.Port, "SendEMail=True",
                    "FromName=Alice", "FromEMail=alice@localhost", "DestName=Bob", "DestEMail=bob@localhost"));

                Assert.True(result.Succeeded, result.Text);
                // Entries 0 to 4 are EHLO, HELO, AUTH LOGIN and the two encoded lines, so the
                // envelope starts at index 5 and holds only the addresses, without the display
                // names.
                Assert.Equal(new[] { "MAIL From: <alice@localhost>", "RCPT To: <bob@localhost>", "DATA" },
                    server.Received.GetRange(5, 3));
                Assert.Equal(new[] { ".", "QUIT" }, server.Received.GetRange(server.Received.Count - 2, 2));
            }
        }

        [Fact]
        public void DeliveryCheckReadsTheNewestMessagesHeaders()
        {
            // A mailbox of two messages that answers as Dovecot does.
            Func<string, string> pop3 = line =>
                line == "STAT" ? "+OK 2 1173" : line == "TOP 2 0" ? "+OK\r\nSubject: Test message\r\n\r\n." : "+OK";
            // STAT reports two messages, so the newest is number 2 and TOP 2 0 asks for its
            // headers only; the mailbox login uses the Dest settings, not the scan's login.
            using (var mailbox = new MailServer("+OK Dovecot ready.", pop3))
            using (var server = new MailServer("220 localhost ESMTP Postfix", Smtp()))
            {
                var result = MailServer.Scan(Settings("SMTP", server.Port, "SendEMail=True",
                    "FromEMail=alice@localhost", "DestEMail=bob@localhost", "CheckDelivery=True",
                    "DestHost=127.0.0.1", "DestPort=" + mailbox.Port, "DestUser=bob",
                    "DestPassword=secret2", "DestUseSSL=False"));

                Assert.True(result.Succeeded, result.Text);
                // The result text is the TOP reply cut before the newline that precedes its final
                // '.' line.
                Assert.Equal("+OK\r\nSubject: Test message\r\n\r", result.Text);
                Assert.Equal(new[] { "USER bob", "PASS secret2", "STAT", "TOP 2 0", "QUIT" }, mailbox.Received);
            }
        }

        [Fact]
        public void ErrorsGiveTheirCodes()
        {
            // A refused PASS fails with code 0 and keeps the server's reply in the text.
            using (var server = new MailServer("+OK ready", line => line.StartsWith("PASS") ? "-ERR [AUTH] Authentication failed." : "+OK"))
            {
                var result = MailServer.Scan(Settings("POP3", server.Port));
                Assert.Equal((false, 0), (result.Succeeded, result.ErrorCode));
                Assert.Contains("-ERR [AUTH] Authentication failed.", result.Text);
            }

            // The server closes the connection instead of answering the first command.
            foreach (var (protocol, greeting) in new[] { ("IMAP", "* OK ready"), ("SMTP", "220 ready") })
                using (var server = new MailServer(greeting, line => throw new IOException()))
                    Assert.Equal(0, MailServer.Scan(Settings(protocol, server.Port)).ErrorCode);

            // Each reply comes within the read timeout, but the session runs past TimeoutSec.
            using (var server = new MailServer("+OK ready", line => { Thread.Sleep(800); return "+OK 1 2"; }))
                Assert.Equal(20, MailServer.Scan(Settings("POP3", server.Port, "TimeoutSec=1")).ErrorCode);

            // Every reply is a bare +OK, so STAT gives no count to report.
            using (var server = new MailServer("+OK ready", line => "+OK"))
                Assert.Equal(50002, MailServer.Scan(Settings("POP3", server.Port, "Unit=Number")).ErrorCode);

            var certificate = new X509Certificate2("localhost.pfx", "");
            // The server wraps the connection in TLS with this certificate while the scan asks for
            // SSL, and the expected code is 50001.
            using (var server = new MailServer("+OK ready", line => "+OK", certificate))
                Assert.Equal(50001, MailServer.Scan(Settings("POP3", server.Port, "UseSSL=True")).ErrorCode);

            // Once stopped, the listener's port is closed.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system pick a free port; stopping the listener leaves nothing there,
            // so the connect is refused and the code is the SocketError value.
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            Assert.Equal((int)SocketError.ConnectionRefused, MailServer.Scan(Settings("POP3", port)).ErrorCode);
            // 70000 is beyond the highest TCP port, 65535.
            Assert.Equal(23, MailServer.Scan(Settings("POP3", 70000)).ErrorCode);
        }
    }
}
