/*
 * Edits the mail-specific options in a WPF control: Init copies MailOptions into the controls,
 * Apply copies them back, and change handlers keep dependent controls consistent in between.
 * UpdateState enables the reset button when the port differs from the standard port for the chosen
 * protocol and SSL setting. It also locks the measure to response time for SMTP and enables the
 * folder only for IMAP with a count measure. When the port is at its default and the protocol or
 * SSL choice changes, OnChanged moves it to the new default.
 */
using Sysavik.NetViewer.Plugins.API;
using System.Windows;
using System.Windows.Controls;

namespace Sysavik.NetViewer.Plugins.Mail
{
    public partial class MailPluginEditor : UserControl, IPluginEditor
    {
        /// <summary>
        /// True when the port equalled DefaultPort at the last UpdateState; OnChanged reads it
        /// before UpdateState recomputes it.
        /// </summary>
        private bool isDefPort;

        public MailPluginEditor()
        {
            InitializeComponent();
        }

        public void Init(ScannerOptions options)
        {
            // Handlers are detached while the controls are filled, so the assignments below don't
            // run OnChanged and rewrite the stored port.
            edProtocol.SelectionChanged -= OnChanged;
            edPort.ValueChanged -= edPort_ValueChanged;
            cbUseSSL.Checked -= OnChanged;
            cbUseSSL.Unchecked -= OnChanged;

            MailOptions mailOptions = (MailOptions)options;
            Protocol = mailOptions.Protocol;
            Port = mailOptions.Port;
            UseSSL = mailOptions.UseSSL;

            edPort.MinValue = 0;
            // TCP ports run to 65535.
            edPort.MaxValue = 65535;

            // Measure list indexes: 0 is response time, 1 is message count and 2 is peak count.
            // SMTP always maps to 0 because it yields no count, and Apply uses the same mapping in
            // reverse.
            if (options.Unit == MeasurementUnit.Second || 
                mailOptions.Protocol == MailProtocol.SMTP )
            {
                edMeasure.SelectedIndex = 0;
            }
            else if (options.Measure == MeasureType.Peak)
            {
                edMeasure.SelectedIndex = 2;
            }
            else
            {
                edMeasure.SelectedIndex = 1;
            }

            edFolder.Text = mailOptions.Folder;

            edProtocol.SelectionChanged += OnChanged;
            edMeasure.SelectionChanged += OnChanged;
            edPort.ValueChanged += edPort_ValueChanged;
            cbUseSSL.Checked += OnChanged;
            cbUseSSL.Unchecked += OnChanged;

            UpdateState();
        }

        public void Apply(ScannerOptions options)
        {
            MailOptions mailOptions = (MailOptions)options;
            mailOptions.Protocol = Protocol;
            mailOptions.UseSSL = UseSSL;
            mailOptions.Port = Port;

            if (edMeasure.SelectedIndex == 0 || mailOptions.Protocol == MailProtocol.SMTP)
            {
                mailOptions.Unit = MeasurementUnit.Second;
                mailOptions.Measure = MeasureType.Average;
            }
            else if (edMeasure.SelectedIndex == 2)
            {
                mailOptions.Unit = MeasurementUnit.Number;
                mailOptions.Measure = MeasureType.Peak;
            }
            else
            {
                mailOptions.Unit = MeasurementUnit.Number;
                mailOptions.Measure = MeasureType.Average;
            }

            mailOptions.Folder = this.edFolder.Text;
        }

        private MailProtocol Protocol
        {
            get
            {
                // Protocol list indexes: 0 is POP3, 1 is IMAP and 2 is SMTP; any other index,
                // including -1 for no selection, reads as POP3.
                if (edProtocol.SelectedIndex == 1)
                    return MailProtocol.IMAP;
               
                if (edProtocol.SelectedIndex == 2)
                    return MailProtocol.SMTP;
                
                return MailProtocol.POP3;
            }
            set
            {
                if (value == MailProtocol.IMAP)
                    edProtocol.SelectedIndex = 1;
                else if (value == MailProtocol.SMTP)
                    edProtocol.SelectedIndex = 2;
                else
                    edProtocol.SelectedIndex = 0;
            }
        }

        private bool UseSSL 
        { 
            get => cbUseSSL.IsChecked.GetValueOrDefault();
            set => cbUseSSL.IsChecked = value;
        }
       
        private int Port
        {
            get => edPort.Value;
            set => edPort.Value = value;
        }

        /// <summary>
        /// Standard ports: with SSL, IMAP 993, SMTP 465 and POP3 995; without SSL, IMAP 143, SMTP
        /// 587 and POP3 110.
        /// </summary>
        private int DefaultPort
        {
            get
            {
                if (Protocol == MailProtocol.IMAP)
                    return UseSSL ? 993 : 143;

                if (Protocol == MailProtocol.SMTP)
                    return UseSSL ? 465 : 587;

                return UseSSL ? 995 : 110;
            }
        }

        void OnChanged(object sender, RoutedEventArgs e)
        {
            // Captured before UpdateState, which recomputes isDefPort from the new protocol or SSL
            // state. Example: POP3 with SSL on port 995 is at its default, so unchecking SSL makes
            // DefaultPort 110 and the port moves to 110. A custom port such as 2000 stays.
            bool defaultPort = isDefPort;

            UpdateState();

            // Assigning Port raises ValueChanged, so edPort_ValueChanged runs UpdateState again
            // and the reset button and isDefPort match the new port.
            if (defaultPort)
                Port = DefaultPort;
        }

        private void edPort_ValueChanged(object sender, RoutedEventArgs e)
        {
            UpdateState();
        }

        private void UpdateState()
        {
            btReset.IsEnabled = Port != DefaultPort;

            if (Protocol == MailProtocol.SMTP)
            {
                edMeasure.IsEnabled = false;
                lbMeasure.IsEnabled = false;
                // Forced to response time while disabled, so SMTP never keeps a count measure.
                edMeasure.SelectedIndex = 0;
            }
            else
            {
                edMeasure.IsEnabled = true;
                lbMeasure.IsEnabled = true;
            }

            isDefPort = (Port == DefaultPort);
            // The folder matters only for an IMAP count, since only the IMAP path selects and
            // queries a folder.
            var folderEnable = ((Protocol == MailProtocol.IMAP) && (edMeasure.SelectedIndex > 0));
            lbFolderName.IsEnabled = folderEnable;
            edFolder.IsEnabled = folderEnable;
        }

        private void btReset_Click(object sender, RoutedEventArgs e)
        {
            // Setting the value raises ValueChanged, which refreshes the button state through
            // UpdateState.
            edPort.Value = DefaultPort;
        }
    }
}
