// Stands in for the host program's plug-in API (anv_api): the scanner base classes that the host
// starts, ticks about once a second, and hears from through ScanCompletedCallback.
using System;
using System.Net;
using System.Net.Sockets;

namespace Sysavik.NetViewer.Plugins.API
{
    /// <summary>
    /// Hands the host a scan's outcome: the value when it succeeded, else the error code and text.
    /// </summary>
    public delegate void ScanCompletedCallback(
        Scanner scanner, bool succeeded, long value, int errorCode, string text, object userObject);

    public abstract class Scanner
    {
        private readonly ScanCompletedCallback callback;
        private readonly object userObject;

        protected Scanner(string address, ScannerOptions options,
            ScanCompletedCallback callback, object userObject)
        {
            Address = address;
            Options = options;
            this.callback = callback;
            this.userObject = userObject;
        }

        public string Address { get; }

        public ScannerOptions Options { get; }

        public abstract void Start();

        /// <summary>
        /// Called by the host's timer about once a second while the scan runs.
        /// </summary>
        public virtual void Tick()
        {
        }

        protected void OnSucceeded(long value, string text)
        {
            callback(this, true, value, 0, text, userObject);
        }

        protected void OnError(int errorCode, string text)
        {
            callback(this, false, 0, errorCode, text, userObject);
        }

        protected void OnError(int errorCode, Exception e)
        {
            OnError(errorCode, e.Message);
        }

        protected int GetSocketErrorCode(SocketError error)
        {
            return (int)error;
        }
    }

    /// <summary>
    /// Resolves the address through DNS, then hands the addresses to OnAddressResolved.
    /// </summary>
    public abstract class DnsScanner : Scanner
    {
        protected DnsScanner(string address, ScannerOptions options,
            ScanCompletedCallback callback, object userObject)
            : base(address, options, callback, userObject)
        {
        }

        /// <summary>
        /// The host name or IP address that is scanned.
        /// </summary>
        public string Host => Address;

        public override void Start()
        {
            Dns.BeginGetHostAddresses(Host, res =>
            {
                IPAddress[] addresses;
                try
                {
                    addresses = Dns.EndGetHostAddresses(res);
                }
                catch (SocketException e)
                {
                    OnError(GetSocketErrorCode(e.SocketErrorCode), e);
                    return;
                }
                catch (Exception e)
                {
                    OnError(0, e);
                    return;
                }
                OnAddressResolved(addresses);
            }, null);
        }

        protected abstract void OnAddressResolved(IPAddress[] ipAddresses);
    }
}
