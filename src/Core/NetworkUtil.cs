/*
 * Reports whether the machine is online, caching the answer for 20 seconds so repeated calls skip
 * the probe. Probe first asks WinINet for a connected state. It then sends a HEAD request to a
 * public site: a status below 500, or an error that still carries a response, counts as online.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;

namespace GameFix.Core
{
    public static class NetworkUtil
    {
        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetGetConnectedState(out int flags, int reserved);

        private static DateTime _checkedAt = DateTime.MinValue;
        private static bool _cached;

        public static bool IsOnline()
        {
            if (DateTime.Now - _checkedAt < TimeSpan.FromSeconds(20)) return _cached;
            bool on = Probe();
            _cached = on;
            _checkedAt = DateTime.Now;
            return on;
        }

        private static bool Probe()
        {
            try
            {
                int flags;
                if (!InternetGetConnectedState(out flags, 0)) return false;
            }
            catch { return false; }

            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("https://www.microsoft.com/");
                req.Method = "HEAD";
                req.Timeout = 4000;
                req.ReadWriteTimeout = 4000;
                req.AllowAutoRedirect = true;
                req.UserAgent = "CalveVioGameFix/0.7";
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    return (int)resp.StatusCode < 500;
                }
            }
            catch (WebException wex)
            {
                // A response on the exception means a server answered with an error status, which
                // still proves connectivity; timeouts and name-resolution failures carry none.
                return wex.Response != null;
            }
            catch { return false; }
        }
    }
}
