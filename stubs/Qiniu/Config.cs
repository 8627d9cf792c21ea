// Stands in for the Qiniu SDK, which no registry here serves: the zone setting that chooses the upload host.
using System;

namespace Qiniu.Common
{
    public enum ZoneID { CN_East }

    public class Config
    {
        private static string upHost = "http://up.qiniup.com";

        public static void SetZone(ZoneID zoneId, bool useHTTPS)
        {
            upHost = (useHTTPS ? "https://" : "http://") + "up.qiniup.com";
        }

        /// <summary>
        /// The zone's upload host, unless QINIU_UP_HOST names another (for example http://127.0.0.1:9000).
        /// </summary>
        internal static string UpHost
        {
            get { return Environment.GetEnvironmentVariable("QINIU_UP_HOST") ?? upHost; }
        }
    }
}
