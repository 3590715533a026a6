/*
 * Checks the plug-in without a network: its name and need for a login, how stored settings become
 * options, which result key each unit and measure pick, that it builds a mail scanner, and that
 * options survive a save and reload.
 */
using System.Linq;
using Sysavik.NetViewer.Plugins.API;
using Xunit;

namespace Sysavik.NetViewer.Plugins.Mail.Tests
{
    public class PluginTests
    {
        [Fact]
        public void PluginLoadsOptionsAndNamesTheResultKey()
        {
            var plugin = new MailPlugin();
            Assert.Equal("Mail", plugin.Name);
            Assert.True(plugin.IsLoginRequired);

            var store = new OptionsStore { ["Protocol"] = "IMAP", ["Port"] = "143", ["Unit"] = "Number" };
            var options = (MailOptions)plugin.LoadOptions(store);
            Assert.Equal(MailProtocol.IMAP, options.Protocol);
            Assert.Equal(143, options.Port);
            // Unit Number with the default Average measure names the message count.
            Assert.Equal("NumberOfMessages", plugin.GetSucceedKey(options));

            options.Measure = MeasureType.Peak;
            Assert.Equal("NumberOfNewMessages", plugin.GetSucceedKey(options));
            options.Unit = MeasurementUnit.Second;
            // Second picks the response time even though Measure is still Peak.
            Assert.Equal("ResponseTime", plugin.GetSucceedKey(options));

            // The scanner is only built, never started, so a null password and an empty callback
            // are enough.
            Assert.IsType<MailScanner>(plugin.CreateScanner("localhost",
                new Login("alice", null), null, options, delegate { }, null));
        }

        [Fact]
        public void OptionsComeBackTheSameAfterSaveAndLoad()
        {
            var settings = new OptionsStore
            {
                ["Unit"] = "Number", ["Measure"] = "Peak", ["TimeoutSec"] = "5", ["Port"] = "143",
                ["UseSSL"] = "False", ["Protocol"] = "IMAP", ["Folder"] = "Sent Items",
                ["SendEMail"] = "True", ["FromName"] = "Alice", ["FromEMail"] = "alice@localhost",
                ["DestName"] = "Bob", ["DestEMail"] = "bob@localhost", ["CheckDelivery"] = "True",
                ["DestHost"] = "localhost", ["DestPort"] = "110", ["DestUser"] = "bob",
                ["DestPassword"] = "secret2", ["DestUseSSL"] = "False",
            };
            // Each value is written in the form Save produces, such as True and False, because the
            // pairs are compared as text after sorting by key.
            Assert.Equal(settings.OrderBy(kv => kv.Key), SaveLoaded(settings).OrderBy(kv => kv.Key));

            // At the defaults, only the base options' port and the protocol are written.
            Assert.Equal(new[] { "Port", "Protocol" }, SaveLoaded(new OptionsStore()).Keys.OrderBy(k => k));
        }

        /// <summary>
        /// Writes into a fresh store, so the result holds only the keys that Save chooses to write.
        /// </summary>
        private static OptionsStore SaveLoaded(OptionsStore settings)
        {
            var saved = new OptionsStore();
            new MailPlugin().LoadOptions(settings).Save(saved);
            return saved;
        }
    }
}
