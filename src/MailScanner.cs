/*
 * Checks a mail server by running a POP3, IMAP or SMTP session over TCP and reporting either the
 * session time or a message count. Address resolution hands control to OnAddressResolved, which
 * starts an asynchronous connect. The connect callback, and for SSL the handshake callback, then
 * runs Process synchronously under locker, where each command is a blocking write followed by line
 * reads bounded by the read timeout. The protocol handlers share the stream field and each ends
 * with a logout before Process reports and the callback calls Close. For SMTP, a test message can
 * optionally be sent and read back from a second mailbox over POP3.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Text;
using Sysavik.NetViewer.Plugins.API;

namespace Sysavik.NetViewer.Plugins.Mail
{
    /// <summary>
    /// Connects, optionally negotiates SSL, logs in and reports either the elapsed time or a
    /// message count. All socket state is guarded by locker, and Close sets it to null so that late
    /// callbacks and Tick do nothing. Tick alone doesn't take locker: past the timeout it closes the
    /// connection, and timedOut keeps the failed session from reporting again.
    /// </summary>
    public class MailScanner: DnsScanner
    {
        /// <summary>
        /// Plugin-specific codes passed to OnError: one for a failed SSL handshake, one for a
        /// requested count that couldn't be parsed from the reply.
        /// </summary>
        private const int SSLAuthenticationError = 50001;
        private const int FailedToGetNumberOfMessagesError = 50002;

        private readonly Login login;
        private readonly MailOptions options;

        /// <summary>
        /// Volatile because Tick reads tcpClient and stopwatch without taking locker. stream is
        /// either the plain network stream or the SslStream wrapping it, and every command goes
        /// through it.
        /// </summary>
        private volatile TcpClient tcpClient;
        private volatile NetworkStream networkStream;
        private volatile Stream stream;
        private volatile Stopwatch stopwatch;
        private volatile bool timedOut;
        private readonly object locker = new object();

        public MailScanner(string address, Login login, MailOptions options,
            ScanCompletedCallback callback, object userObject)
            : base(address, options, callback, userObject)
        {
            this.login = login;
            this.options = options;
        }

        /// <summary>
        /// The stopwatch starts before the connect, so the measured time covers the connect, the
        /// SSL handshake and the whole protocol exchange up to logout.
        /// </summary>
        protected override void OnAddressResolved(IPAddress[] ipAddresses)
        {
            lock (locker)
            {
                try
                {
                    tcpClient = new TcpClient();
                    stopwatch = Stopwatch.StartNew();
                    tcpClient.BeginConnect(ipAddresses, options.Port,
                        ConnectCallBack, null);
                }
                catch (ArgumentOutOfRangeException)
                {
                    // BeginConnect throws ArgumentOutOfRangeException for a port outside 0 to
                    // 65535; that case is reported with a fixed code and no text.
                    OnError(23, "");
                    Close();
                }
                catch (SocketException e)
                {
                    int code = GetSocketErrorCode(e.SocketErrorCode);
                    OnError(code, e);
                    Close();
                }
                catch (Exception e)
                {
                    OnError(0, e);
                    Close();
                }
            }
        }

        private void ConnectCallBack(IAsyncResult res)
        {
            lock (locker)
            {
                // A null client means Close has already run, so the result is only disposed.
                if (tcpClient == null)
                {
                    ScannerUtils.Dispose(res);
                    return;
                }

                try
                {
                    tcpClient.EndConnect(res);

                    networkStream = tcpClient.GetStream();
                    stream = networkStream;

                    // With SSL, the network stream is wrapped before any protocol bytes are
                    // exchanged, and Process waits for the handshake callback. Without SSL, the
                    // session runs right here, still holding locker.
                    if (options.UseSSL)
                    {
                        SslStream ssl = new SslStream(stream, false, ValidateCertificate);
                        stream = ssl;
                        ssl.BeginAuthenticateAsClient(Host, BeginAuthenticateAsClientCallback, null);
                    }
                    else
                    {
                        Process();
                        Close();
                    }
                }
                catch (SocketException e)
                {
                    int code = GetSocketErrorCode(e.SocketErrorCode);
                    if (!timedOut)
                        OnError(code, e);
                    Close();
                }
                catch (Exception e)
                {
                    if (!timedOut)
                        OnError(0, e);
                    Close();
                }
                finally
                {
                    // The async result is disposed on every path through the try, whether the
                    // session succeeded or failed.
                    ScannerUtils.Dispose(res);
                }
            }
        }

        /// <summary>
        /// Only a certificate with no policy errors is accepted; otherwise the handshake throws
        /// AuthenticationException, which is reported as SSLAuthenticationError.
        /// </summary>
        private bool ValidateCertificate(
            object sender, X509Certificate certificate,
            X509Chain chain, SslPolicyErrors sslpolicyerrors)
        {
            return sslpolicyerrors == SslPolicyErrors.None;
        }

        private void BeginAuthenticateAsClientCallback(IAsyncResult res)
        {
            lock (locker)
            {
                // A null stream means Close has run since the handshake began.
                if (stream == null)
                {
                    ScannerUtils.Dispose(res);
                    return;
                }

                try
                {
                    ((SslStream)stream).EndAuthenticateAsClient(res);

                    Process();
                    Close();
                }
                catch (AuthenticationException e)
                {
                    if (!timedOut)
                        OnError(SSLAuthenticationError, e);
                    Close();
                }
                catch (Exception e)
                {
                    if (!timedOut)
                        OnError(0, e);
                    Close();
                }
                finally
                {
                    ScannerUtils.Dispose(res);
                }
            }
        }

        private void Process()
        {
            string response;
            // Starts at -1, which SMTP leaves unchanged, so a Number unit with SMTP ends in
            // FailedToGetNumberOfMessagesError; the editor switches SMTP to the response-time
            // measure.
            int msgCount = -1;

            if (options.Protocol == MailProtocol.IMAP)
            {
                response = ProcessIMAP(out msgCount);
            }
            else if (options.Protocol == MailProtocol.SMTP)
            {
                response = ProcessSMTP();
            }
            else
            {
                response = ProcessPOP3(out msgCount);
            }

            // Stopped after the handler's logout, so the elapsed time includes every command and,
            // for SMTP with a delivery check, the second session too.
            stopwatch.Stop();
            long elapsedMilliseconds = stopwatch.ElapsedMilliseconds;

            if (options.Unit == MeasurementUnit.Number)
            {
                // A count of 0 or more is a result; -1 from either parser means the count reply
                // held no readable number.
                if (msgCount >= 0)
                {                    
                    OnSucceeded(msgCount, response);                   
                }
                else
                {
                    OnError(FailedToGetNumberOfMessagesError, response);
                    return;
                }
            }
            else
            {
                OnSucceeded(elapsedMilliseconds, response);
            }
        }

       private string ProcessIMAP(out int messageCount)
       {
            // Reads the untagged greeting, which must start with "* OK ".
            ReadResponseIMAP("*", stream);

            string user = login.GetFinalUser(Address);
            string pass = SecureStringUtils.ToString(login.Password);

            // Commands are tagged a1 to a4, and each reply is read up to the line starting with
            // that tag. A tagged reply other than OK throws, and the callback's catch ends the
            // session.
            SendCommandIMAP("a1", "LOGIN " + QuoteIMAP(user) + " " + QuoteIMAP(pass));
            SendCommandIMAP("a2", "select " + QuoteIMAP(options.Folder));
            string statsResponse = SendCommandIMAP("a3", "STATUS " + QuoteIMAP(options.Folder) + " (MESSAGES)");

            // Only the STATUS reply is parsed; the select reply is read and discarded.
            messageCount = GetMessageCountIMAP(statsResponse);
            string resp = statsResponse;
            if (messageCount >= 0)
                resp = string.Format("Number of incoming messages: {0}", messageCount);

            SendCommandIMAP("a4", "LOGOUT");

            return resp;
       }

       private static string QuoteIMAP(string value)
       {
            // Escapes backslashes before quotes so the quote escapes aren't doubled, then wraps
            // the value in double quotes: ab"c becomes "ab\"c", and null becomes "".
            return "\"" + (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
       }

       private int GetMessageCountIMAP(string response)
       {
            string expectedPrefix = "(MESSAGES ";

            // For a line such as * STATUS INBOX (MESSAGES 12), the text between "(MESSAGES " and
            // the next ")" is "12". A missing prefix, a missing ")" or non-numeric text gives -1,
            // and the prefix search ignores case.
            int startIndex = response.IndexOf(expectedPrefix, StringComparison.OrdinalIgnoreCase);
            if (startIndex >= 0)
            {
                var closeIndex = response.IndexOf(')', startIndex);
                if ((closeIndex > 0) && (int.TryParse(response.Substring(startIndex + expectedPrefix.Length, closeIndex - startIndex - expectedPrefix.Length), out var value)))
                   return value;
            }
            return -1;
       }

       private string ProcessSMTP()
       {
            // Reads the greeting, which must carry an accepted code such as 220.
            ReadResponseSMTP(stream);

            try
            {
                // ReadResponseSMTP throws ApplicationException on any code it doesn't accept, so a
                // server that refuses EHLO gets HELO instead.
                SendCommandSMTP("EHLO " + Host);
            }
            catch (ApplicationException)
            {
                SendCommandSMTP("HELO " + Host);
            }

            // AUTH LOGIN takes the user name and password as separate Base64 lines of their ASCII
            // bytes; the reply to the password line becomes the result.
            string user = Convert.ToBase64String(Encoding.ASCII.GetBytes(login.GetFinalUser(Address)));
            string pass = Convert.ToBase64String(Encoding.ASCII.GetBytes(SecureStringUtils.ToString(login.Password)));

            SendCommandSMTP("AUTH LOGIN");
            SendCommandSMTP(user);
            string result = SendCommandSMTP(pass);

            if (options.SendEMail)
            {
                // MailAddress throws on a malformed address, and the callback reports that as an
                // error.
                var from = new MailAddress(options.FromEMail, options.FromName);
                var to = new MailAddress(options.DestEMail, options.DestName);

                SendCommandSMTP("MAIL From: <" + from.Address + ">");
                SendCommandSMTP("RCPT To: <" + to.Address + ">");
                SendCommandSMTP("DATA");
                // SendCommand appends CRLF, so the body ends with a line holding only ".", which
                // closes DATA; the server then answers 250.
                SendCommandSMTP("Subject: Test message from Sysavik Net Viewer\r\n" +
                                "Test message from Sysavik Net Viewer.\r\n.");
            }

            SendCommandSMTP("QUIT");

            if (options.SendEMail && options.CheckDelivery)
            {

                // Close sets stream and tcpClient to null. This thread already holds locker, and
                // Monitor allows it to enter again.
                Close();

                // The delivery check opens a second, synchronous POP3 connection to the Dest
                // mailbox. Its SslStream uses default certificate validation, and the Close that
                // follows Process shuts it.
                tcpClient = new TcpClient();

                tcpClient.Connect(options.DestHost, options.DestPort);
                stream = tcpClient.GetStream();
                if (options.DestUseSSL)
                {
                   SslStream ssl = new SslStream(stream, false);
                   stream = ssl;
                   ssl.AuthenticateAsClient(options.DestHost);
                }

                string destPass = SecureStringUtils.ToString(options.DestPassword);

                AuthPOP3(options.DestUser, destPass);

                // The message just delivered is the newest: its number is the message count. TOP's
                // reply runs to a line holding only ".".
                int newest = GetMessageCountPOP3(SendCommandPOP3("STAT"));
                result = SendCommandPOP3("TOP " + newest + " 0");
                string line;
                // Each header line is appended, so the reported response is TOP's status line
                // followed by the newest message's headers.
                while ((line = ReadLineASCII(stream)).TrimEnd('\r') != ".")
                    result += "\n" + line;
                SendCommandPOP3("QUIT");
            }

            return result;
        }

        private string ProcessPOP3(out int messageCount)
        {
            string user = login.GetFinalUser(Address);
            string pass = SecureStringUtils.ToString(login.Password);

            AuthPOP3(user, pass);

            // A STAT reply such as +OK 3 1200 gives 3, and the formatted count replaces the raw
            // reply when parsing succeeds.
            string statsResponse = SendCommandPOP3("STAT");
            messageCount = GetMessageCountPOP3(statsResponse);
            string resp = statsResponse;
            if (messageCount >= 0)
                resp = string.Format("Number of incoming messages: {0}", messageCount);

            SendCommandPOP3("QUIT");

            return resp;
        }

        private void AuthPOP3(string user, string pass)
        {
            // The greeting is read here, so callers must not read it first; it must begin with
            // "+".
            string openingResponse = ReadResponsePOP3(stream);

            // Check if APOP is supported.
            string serverTimestamp = GetApopTimeStamp(openingResponse);

            // A greeting with a bracketed timestamp switches to APOP, which sends only a digest of
            // the password; otherwise USER and PASS send the password as plain text.
            if (!string.IsNullOrEmpty(serverTimestamp))
            {
                // Send APOP command.
                string digest = APOP_ComputeDigest(pass, serverTimestamp);
                SendCommandPOP3("APOP " + user + " " + digest);
            }
            else
            {
                // Send username command
                SendCommandPOP3("USER " + user);
                // Send Password command
                SendCommandPOP3("PASS " + pass);
            }
        }

        private int GetMessageCountPOP3(string response)
        {
            // Find the first space
            int firstSpacePosition = response.IndexOf(' ');
            // The count is the text between the first and second spaces. Example: "+OK 3 1200\r"
            // has spaces at 3 and 5, giving "3"; "+OK 3\r" has no second space and gives -1.
            if (firstSpacePosition > 0 && firstSpacePosition < response.Length - 1)
            {
                // Find the 2nd space
                int secondSpacePosition = response.IndexOf(' ', firstSpacePosition + 1);
                if (secondSpacePosition > 0 && secondSpacePosition < response.Length - 1
                    && int.TryParse(
                        response.Substring(firstSpacePosition + 1, (secondSpacePosition - firstSpacePosition) - 1),
                        out var count)
                    )
                {
                    return count;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns the timestamp with its brackets, which the digest needs: "+OK ready
        /// &lt;12.34@srv&gt;" yields "&lt;12.34@srv&gt;". An empty pair "&lt;&gt;" or a missing
        /// closing bracket yields "".
        /// </summary>
        private string GetApopTimeStamp(string response)
        {
            // Find '<'
            int startPosition = response.IndexOf('<');
            if (startPosition >= 0 && startPosition < response.Length - 1)
            {
                // find '>'
                int endPosition = response.IndexOf('>', startPosition + 1);
                if (endPosition > startPosition + 1)
                {
                    // The timestamp is between the brackets <....>
                    return response.Substring(startPosition, endPosition - startPosition + 1);
                }
            }

            return "";
        }

        private string SendCommandPOP3(string command)
        {
            SendCommand(command, Encoding.ASCII);

            return ReadResponsePOP3(stream);
        }

        private string SendCommandSMTP(string command)
        {
            SendCommand(command, Encoding.ASCII);

            return ReadResponseSMTP(stream); 
        }

        private string SendCommandIMAP(string prefix, string command)
        {
            // IMAP commands are sent as UTF-8, so quoted non-ASCII names and passwords keep their
            // characters; POP3 and SMTP use ASCII, which turns such characters into '?'.
            SendCommand(prefix + " " + command, Encoding.UTF8);

            return ReadResponseIMAP(prefix, stream);
        }

        private void SendCommand(string command, Encoding encoding)
        {
            var cmd = encoding.GetBytes(command + "\r\n");

            stream.Write(cmd, 0, cmd.Length);
            stream.Flush();
        }

        private string ReadResponsePOP3(Stream stream)
        {
            var response = ReadLineASCII(stream);

            // Only the leading "+" is checked, which accepts +OK; -ERR throws.
            if (!response.StartsWith("+", StringComparison.OrdinalIgnoreCase))
            {
                throw new ApplicationException("POP3 server did not respond with OK response. The response was:\n" + response);
            }

            return response;
        }

        private string ReadResponseSMTP(Stream stream)
        {
            // Reads lines until one has a three-digit code of at least 100 followed by a space.
            // "250-SIZE" continues a multi-line reply, and "250 OK" ends it with code 250; every
            // line is kept, each followed by \n.
            StringBuilder sb = new StringBuilder();
            string line;
            int code;
            do
            {
                line = ReadLineASCII(stream);
                sb.Append(line);
                sb.Append('\n');
            }
            while (line.Length <= 3 || line[3] != ' ' || !int.TryParse(line.Substring(0, 3), out code) || code < 100);

            var response = sb.ToString();

            // Only the greeting, OK, auth-success, quit, auth-prompt and data-prompt codes pass.
            // Anything else, such as 535 for a rejected login, throws with the full reply.
            switch (code)
            {
                case 220:   //READY
                case 250:   //OK
                case 235:   //AUTH OK
                case 221:   //QUIT OK
                case 334:   //READY FOR AUTH
                case 354:   //READY FOR DATA
                    return response;
            }
    
            throw new ApplicationException("SMTP server did not respond with OK response. The response was:\n" + response);
        }

        private string ReadResponseIMAP(string prefix, Stream stream)
        {
            StringBuilder sb = new StringBuilder();
            string line;
            // Lines are collected until one starts with the tag and a space, and untagged "* ..."
            // lines before it stay in the response.
            do
            {
                line = ReadLineASCII(stream);
                sb.Append(line);
                sb.Append('\n');
            }
            while (!line.StartsWith(prefix + " "));

            var response = sb.ToString();

            // The tagged line must read OK; NO or BAD throws.
            if (line.StartsWith(prefix + " OK "))
                return response;
            
            throw new ApplicationException("IMAP server did not respond with OK response. The response was:\n" + response);
        }

        private string ReadLineASCII(Stream stream)
        {
            // The timeout is set before every line, so each line may take up to TimeoutSec, and a
            // read that times out throws IOException.
            stream.ReadTimeout = options.TimeoutSec * 1000;
            // Reads one byte at a time, so nothing past the line is consumed and the next call
            // starts at the next line.
            var buffer = new byte[1];
            using (var ms = new MemoryStream())
            {                
                while (true)
                {
                    var readCount = stream.Read(buffer, 0, buffer.Length);
                    var @char = buffer[0];

                    // End of stream returns what has been read so far instead of waiting, and with
                    // nothing read it is an error, as no reply can follow. The '\r' before '\n' stays
                    // in the returned text.
                    if (readCount != 1 && ms.Length == 0)
                        throw new IOException("The server closed the connection.");
                    if ((readCount != 1) || (@char == '\n'))
                    {
                        ms.Position = 0;
                        byte[] items = ms.ToArray();

                        return Encoding.ASCII.GetString(items);
                    }

                    ms.WriteByte(@char);
                }
            }
        }

        private string ReadAsASCII(Stream stream)
        {            
            string result;

            if (stream.CanRead)
            {
                var buffer = new byte[tcpClient.ReceiveBufferSize];

                using (MemoryStream mem = new MemoryStream())
                {
                    while (networkStream.DataAvailable)
                    {
                        int bytesRead = stream.Read(buffer, 0, buffer.Length);
                        if (bytesRead <= 0)
                            break;
                     
                        mem.Write(buffer, 0, bytesRead);
                    }

                    mem.Position = 0;
                    byte[] items = mem.ToArray();
                    result = Encoding.ASCII.GetString(items);
                }

            }
            else
            {
                return "";
            }

            return result;
        }

        private static string APOP_ComputeDigest(string password, string serverTimestamp)
        {
            if (password == null)
                throw new ArgumentNullException("password");

            if (serverTimestamp == null)
                throw new ArgumentNullException("serverTimestamp");

            // The digest is MD5 over the timestamp, brackets included, followed by the password,
            // written as 32 lowercase hex digits.
            var bytes = Encoding.ASCII.GetBytes(serverTimestamp + password);

            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            }
        }

        private void Close()
        {
            lock (locker)
            {
                // Fields are set to null before closing, so a callback that enters locker later
                // sees null and only disposes its result; errors from closing are ignored.
                var oldStream = stream;
                stream = null;
                if (oldStream != null)
                {
                    try
                    {
                        oldStream.Close();
                    }
                    catch { }
                }

                var oldClient = tcpClient;
                tcpClient = null;
                if (oldClient != null)
                {
                    try
                    {
                        oldClient.Close();
                    }
                    catch { }
                }
            }
        }

        public override void Tick()
        {
            // The stopwatch runs across the whole session, so the timeout limits the entire
            // scan, not just a single read. The session runs under locker, so Tick doesn't wait
            // for it: closing the connection ends the session's pending read.
            var client = tcpClient;
            // client is a single read of tcpClient, so a concurrent Close can't set it to null
            // between this check and the Close below.
            if (client != null && !timedOut &&
                stopwatch != null && stopwatch.ElapsedMilliseconds > (Options.TimeoutSec * 1000))
            {
                timedOut = true;
                OnError(20, "");
                client.Close();
            }
        }
    }
}
