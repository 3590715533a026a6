/*
 * Holds the mail plugin's settings: the constructor reads them from an IOptionsLoader and Save
 * writes them back. Each key the loader lacks falls back to the same default the field starts
 * with, and Save omits every value still at its default except Protocol, which it always writes,
 * so loading after a save restores the same state. Protocol text other than "IMAP" or "SMTP",
 * including a missing key, loads as POP3.
 */
using Sysavik.NetViewer.Plugins.API;
using System.Security;

namespace Sysavik.NetViewer.Plugins.Mail
{
    public enum MailProtocol { POP3, SMTP, IMAP }

    public class MailOptions : SocketOptions
    {
        /// <summary>
        /// Default for both the connection Port and DestPort; 995 is the usual POP3-over-SSL port.
        /// </summary>
        private const int Default_POP3_SSL_Port = 995;

        private const string DefaultFolder = "INBOX";

        public MailProtocol Protocol;

        public bool UseSSL = true;
        public string Folder = DefaultFolder;

        /// <summary>
        /// SendEMail, the From and Dest address fields and the CheckDelivery group are read only by
        /// MailScanner's SMTP path. With SendEMail set it sends a test message, and with
        /// CheckDelivery also set it opens the Dest mailbox over POP3 to read that message back.
        /// </summary>
        public bool SendEMail;

        public string FromName = "";
        public string FromEMail = "";

        public string DestName = "";
        public string DestEMail = "";

        /// <summary>
        /// DestHost, DestPort, DestUser, DestPassword and DestUseSSL describe the mailbox that
        /// receives the test message; DestPort defaults to the POP3 SSL port because that check
        /// speaks POP3.
        /// </summary>
        public bool CheckDelivery;
        public string DestHost = "";
        public int DestPort = Default_POP3_SSL_Port;
        public string DestUser = "";
        public SecureString DestPassword;
        public bool DestUseSSL = true;

        public MailOptions(IOptionsLoader loader)
            : base(loader)
        {
            // Port is assigned after the base constructor runs, so this key and its 995 default
            // decide the value.
            Port = loader.GetIntDef("Port", Default_POP3_SSL_Port);
            UseSSL = loader.GetBoolDef("UseSSL", true);

            string protocol = loader.GetStringDef("Protocol", "");
            if (protocol == "IMAP")
                this.Protocol = MailProtocol.IMAP;
            else if (protocol == "SMTP")
                this.Protocol = MailProtocol.SMTP;
            else
                this.Protocol = MailProtocol.POP3;

            Folder = loader.GetStringDef("Folder", DefaultFolder);

            SendEMail = loader.GetBoolDef("SendEMail", false);
            FromName = loader.GetStringDef("FromName", "");
            FromEMail = loader.GetStringDef("FromEMail", "");

            DestName = loader.GetStringDef("DestName", "");
            DestEMail = loader.GetStringDef("DestEMail", "");

            CheckDelivery = loader.GetBoolDef("CheckDelivery", false);
            DestHost = loader.GetStringDef("DestHost", "");
            DestPort = loader.GetIntDef("DestPort", Default_POP3_SSL_Port); 
            DestUser = loader.GetStringDef("DestUser", "");
            // Kept as a SecureString; Save writes it back only when it is non-null and non-empty.
            DestPassword = loader.GetPassword("DestPassword");
            DestUseSSL = loader.GetBoolDef("DestUseSSL", true); 
        }

        public override void Save(IOptionsWriter writer)
        {
            base.Save(writer);

            // Only non-default values are written: UseSSL false writes the key, while true leaves
            // it absent and the loader's default of true restores it.
            if (!UseSSL)
                writer.SetBool("UseSSL", false);

            // Protocol is always written, POP3 included, even though a missing key would also load
            // as POP3.
            if (Protocol == MailProtocol.IMAP)
                writer.SetString("Protocol", "IMAP");
            else if (Protocol == MailProtocol.SMTP)
                writer.SetString("Protocol", "SMTP");    
            else
                writer.SetString("Protocol", "POP3");

            if (Folder != DefaultFolder)
                writer.SetString("Folder", Folder);

            if (SendEMail)
                writer.SetBool("SendEMail", true);

            if (!string.IsNullOrEmpty(FromName))
                writer.SetString("FromName", FromName);

            if (!string.IsNullOrEmpty(FromEMail))
                writer.SetString("FromEMail", FromEMail);

            if (!string.IsNullOrEmpty(DestName))
                writer.SetString("DestName", DestName);

            if (!string.IsNullOrEmpty(DestEMail))
                writer.SetString("DestEMail", DestEMail);

            if (CheckDelivery)
                writer.SetBool("CheckDelivery", true);

            if (!string.IsNullOrEmpty(DestHost))
                writer.SetString("DestHost", DestHost);

            if (DestPort != Default_POP3_SSL_Port)
                writer.SetInt("DestPort", DestPort);

            if (!string.IsNullOrEmpty(DestUser))
                writer.SetString("DestUser", DestUser);

            if (DestPassword != null && DestPassword.Length > 0)
                writer.SetPassword("DestPassword", DestPassword);

            if (!DestUseSSL)
                writer.SetBool("DestUseSSL", false);
        }
    }
}
