// Stands in for the host program's saved settings: one key/value store that is both the loader and
// the writer of a scanner's options.
using System.Collections.Generic;
using System.Security;

namespace Sysavik.NetViewer.Plugins.API
{
    public class OptionsStore : Dictionary<string, string>, IOptionsLoader, IOptionsWriter
    {
        public int GetIntDef(string key, int defaultValue)
        {
            return TryGetValue(key, out var text) && int.TryParse(text, out var value) ? value : defaultValue;
        }

        public bool GetBoolDef(string key, bool defaultValue)
        {
            return TryGetValue(key, out var text) && bool.TryParse(text, out var value) ? value : defaultValue;
        }

        public string GetStringDef(string key, string defaultValue)
        {
            return TryGetValue(key, out var text) ? text : defaultValue;
        }

        /// <summary>
        /// A missing key gives null.
        /// </summary>
        public SecureString GetPassword(string key)
        {
            return TryGetValue(key, out var text) ? SecureStringUtils.ToSecureString(text) : null;
        }

        public void SetInt(string key, int value)
        {
            this[key] = value.ToString();
        }

        public void SetBool(string key, bool value)
        {
            this[key] = value.ToString();
        }

        public void SetString(string key, string value)
        {
            this[key] = value;
        }

        public void SetPassword(string key, SecureString value)
        {
            this[key] = SecureStringUtils.ToString(value);
        }
    }
}
