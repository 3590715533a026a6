/*
 * Runs one mail check from the command line as the host would: the address, user and password come
 * first, and each later Key=Value argument goes into a settings store that the plug-in loads its
 * options from. The scanner's callback keeps only the first outcome, records the output text and
 * exit code, and sets an event that the tick loop waits on. Main then prints that text and returns
 * 0 on success, 1 on error, or 2 when fewer than three arguments are given.
 */
using System;
using System.Threading;
using Sysavik.NetViewer.Plugins.API;

namespace Sysavik.NetViewer.Plugins.Mail.Example
{
    /// <summary>
    /// Does the host's part for one check: MailCheck ADDRESS USER PASSWORD [Key=Value ...]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: MailCheck ADDRESS USER PASSWORD [Key=Value ...]");
                return 2;
            }

            var settings = new OptionsStore();
            for (int i = 3; i < args.Length; i++)
            {
                // Splits at the first '=', so Folder=a=b sets Folder to a=b.
                int eq = args[i].IndexOf('=');
                settings.SetString(args[i].Substring(0, eq), args[i].Substring(eq + 1));
            }

            var plugin = new MailPlugin();
            var options = plugin.LoadOptions(settings);
            var login = new Login(args[1], SecureStringUtils.ToSecureString(args[2]));

            var done = new ManualResetEvent(false);
            int exitCode = 0;
            string output = null;
            var scanner = plugin.CreateScanner(args[0], login, null, options,
                (s, succeeded, value, errorCode, text, userObject) =>
                {
                    // Like the host, take the first outcome only.
                    if (done.WaitOne(0))
                        return;
                    output = (succeeded ? plugin.GetSucceedKey(options) + " = " + value : "Error " + errorCode)
                        + Environment.NewLine + text;
                    exitCode = succeeded ? 0 : 1;
                    done.Set();
                }, null);

            scanner.Start();
            // The host's timer ticks the scanner about once a second.
            while (!done.WaitOne(1000))
                scanner.Tick();

            Console.WriteLine(output);
            return exitCode;
        }
    }
}
