using System;
using System.Net;

namespace Dazzle.ProtocolTransition.CSP
{
    /// <summary>
    /// A request sent through the authentication manager failed; SSONNotOffered tells whether
    /// single sign-on was not offered, so the user must sign in by hand.
    /// </summary>
    public class PnaSSOnException : Exception
    {
        public WebHeaderCollection Headers { get; }
        public bool SSONNotOffered { get; }

        public PnaSSOnException(WebHeaderCollection headers, bool ssonNotOffered)
            : base(ssonNotOffered ? "Single sign-on is not offered" : "Request through the authentication manager failed")
        {
            Headers = headers;
            SSONNotOffered = ssonNotOffered;
        }
    }
}
