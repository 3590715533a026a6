/*
 * Registers the mail scanner with the host. It builds MailOptions from stored settings, creates a
 * MailScanner for each scan with those options, offers the mail and general editors, and names the
 * result key that matches the chosen measurement.
 */
using Sysavik.NetViewer.Plugins.API;
using System.Collections.Generic;

namespace Sysavik.NetViewer.Plugins.Mail
{
    public class MailPlugin : Plugin
    {
        public override string Name => "Mail";

        public override ScannerOptions LoadOptions(IOptionsLoader loader)
        {
            return new MailOptions(loader);
        }

        public override Scanner CreateScanner(
            string address, Login login, Dictionary<string, string> attributes,
            ScannerOptions options, ScanCompletedCallback callback, object userObject)
        {
            // The cast assumes the options came from LoadOptions above; any other ScannerOptions
            // type throws InvalidCastException.
            return new MailScanner(address, login,
                (MailOptions)options, callback, userObject);
        }

        public override IEnumerable<IPluginEditor> GetEditors()
        {
            yield return new MailPluginEditor();
            yield return new GeneralPluginEditor();
        }

        public override string GetSucceedKey(ScannerOptions options)
        {
            // A Number unit with Peak reports NumberOfNewMessages and with any other measure
            // NumberOfMessages; every non-Number unit reports ResponseTime.
            if (options.Unit == MeasurementUnit.Number)
            {
                if (options.Measure == MeasureType.Peak)
                    return "NumberOfNewMessages";
                else
                    return "NumberOfMessages";
            }
            else
            {
                return "ResponseTime";
            }
        }

        public override bool IsLoginRequired => true;
    }
}
