// Stands in for the host program's plug-in API (anv_api): the login that the host hands a scanner,
// and the helpers that scanners call.
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Sysavik.NetViewer.Plugins.API
{
    public class Login
    {
        public string User;
        public SecureString Password;

        public Login(string user, SecureString password)
        {
            User = user;
            Password = password;
        }

        /// <summary>
        /// The user name to log in with at the given address.
        /// </summary>
        public string GetFinalUser(string address)
        {
            return User;
        }
    }

    public static class SecureStringUtils
    {
        /// <summary>
        /// A null SecureString gives an empty string.
        /// </summary>
        public static string ToString(SecureString value)
        {
            if (value == null)
                return "";

            IntPtr ptr = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                return Marshal.PtrToStringUni(ptr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }

        public static SecureString ToSecureString(string value)
        {
            var result = new SecureString();
            foreach (char c in value ?? "")
                result.AppendChar(c);
            result.MakeReadOnly();
            return result;
        }
    }

    public static class ScannerUtils
    {
        /// <summary>
        /// Releases the wait handle of a finished asynchronous call.
        /// </summary>
        public static void Dispose(IAsyncResult res)
        {
            try
            {
                res?.AsyncWaitHandle?.Close();
            }
            catch { }
        }
    }
}
