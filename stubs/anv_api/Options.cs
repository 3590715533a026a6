// Stands in for the host program's plug-in API (anv_api): the options that every scanner shares and
// the interfaces through which the host loads and saves them.
using System;
using System.Security;

namespace Sysavik.NetViewer.Plugins.API
{
    public enum MeasurementUnit { Second, Number }

    public enum MeasureType { Average, Peak }

    public interface IOptionsLoader
    {
        int GetIntDef(string key, int defaultValue);
        bool GetBoolDef(string key, bool defaultValue);
        string GetStringDef(string key, string defaultValue);
        SecureString GetPassword(string key);
    }

    public interface IOptionsWriter
    {
        void SetInt(string key, int value);
        void SetBool(string key, bool value);
        void SetString(string key, string value);
        void SetPassword(string key, SecureString value);
    }

    /// <summary>
    /// Loads its keys with their defaults and writes back only what differs from them.
    /// </summary>
    public class ScannerOptions
    {
        private const int DefaultTimeoutSec = 10;

        public MeasurementUnit Unit;
        public MeasureType Measure;
        public int TimeoutSec = DefaultTimeoutSec;

        public ScannerOptions(IOptionsLoader loader)
        {
            Enum.TryParse(loader.GetStringDef("Unit", ""), out Unit);
            Enum.TryParse(loader.GetStringDef("Measure", ""), out Measure);
            TimeoutSec = loader.GetIntDef("TimeoutSec", DefaultTimeoutSec);
        }

        public virtual void Save(IOptionsWriter writer)
        {
            if (Unit != MeasurementUnit.Second)
                writer.SetString("Unit", Unit.ToString());

            if (Measure != MeasureType.Average)
                writer.SetString("Measure", Measure.ToString());

            if (TimeoutSec != DefaultTimeoutSec)
                writer.SetInt("TimeoutSec", TimeoutSec);
        }
    }

    public class SocketOptions : ScannerOptions
    {
        public int Port;

        public SocketOptions(IOptionsLoader loader)
            : base(loader)
        {
            Port = loader.GetIntDef("Port", 0);
        }

        public override void Save(IOptionsWriter writer)
        {
            base.Save(writer);

            if (Port != 0)
                writer.SetInt("Port", Port);
        }
    }
}
