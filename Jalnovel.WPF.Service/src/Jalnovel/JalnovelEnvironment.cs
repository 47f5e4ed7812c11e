using System;
using Microsoft.Win32;

namespace Jalnovel.WPF.Service.Jalnovel
{
    /// <summary>
    /// Facts about the machine the program runs on.
    /// </summary>
    public static class JalnovelEnvironment
    {
        /// <summary>
        /// Whether Internet Explorer 9 or later is installed, which the sign-in window's browser
        /// needs. IE 10 and later keep their version in svcVersion, IE 9 in Version.
        /// </summary>
        public static bool BrowserIsCompatible
        {
            get
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer"))
                {
                    var version = key?.GetValue("svcVersion") as string ?? key?.GetValue("Version") as string;
                    return Version.TryParse(version, out var parsed) && parsed.Major >= 9;
                }
            }
        }
    }
}
