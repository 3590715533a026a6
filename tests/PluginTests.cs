using Sysavik.NetViewer.Plugins.API;
using Sysavik.NetViewer.Plugins.Mail;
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
            Assert.Equal("NumberOfMessages", plugin.GetSucceedKey(options));

            options.Measure = MeasureType.Peak;
            Assert.Equal("NumberOfNewMessages", plugin.GetSucceedKey(options));
            options.Unit = MeasurementUnit.Second;
            Assert.Equal("ResponseTime", plugin.GetSucceedKey(options));
        }
    }
}
