// Stands in for the host program's plug-in API (anv_api): the plug-in base class that the host
// loads, and the editor pages it shows.
using System.Collections.Generic;

namespace Sysavik.NetViewer.Plugins.API
{
    public abstract class Plugin
    {
        public abstract string Name { get; }

        public virtual bool IsLoginRequired => false;

        public abstract ScannerOptions LoadOptions(IOptionsLoader loader);

        public abstract Scanner CreateScanner(
            string address, Login login, Dictionary<string, string> attributes,
            ScannerOptions options, ScanCompletedCallback callback, object userObject);

        public abstract IEnumerable<IPluginEditor> GetEditors();

        public abstract string GetSucceedKey(ScannerOptions options);
    }

    public interface IPluginEditor
    {
        void Init(ScannerOptions options);
        void Apply(ScannerOptions options);
    }

    /// <summary>
    /// The host's own page for the settings that every scanner shares; a plain stand-in that shows
    /// and changes nothing.
    /// </summary>
    public class GeneralPluginEditor : IPluginEditor
    {
        public void Init(ScannerOptions options)
        {
        }

        public void Apply(ScannerOptions options)
        {
        }
    }
}
