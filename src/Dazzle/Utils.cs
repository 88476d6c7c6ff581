using System.Net;

namespace Dazzle
{
    public static class Utils
    {
        public const string UserAgent = "Dazzle";

        /// <summary>
        /// Sets the user agent of an HTTP request and, when asked, turns off write buffering, so
        /// a body written with a known length goes out as it is written. Other requests, such as
        /// file ones, are left alone.
        /// </summary>
        public static void UpdateUserAgent(this WebRequest request, bool disableSendBuffering)
        {
            if (request is HttpWebRequest http)
            {
                http.UserAgent = UserAgent;
                if (disableSendBuffering)
                {
                    http.AllowWriteStreamBuffering = false;
                }
            }
        }
    }
}
