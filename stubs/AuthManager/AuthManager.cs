// Stand-in for the authentication manager (a sign-in service, not rebuilt here) and its SDK.
// With PnsSS it puts the signed-on user's credentials in for the SDK's tokens, the password
// ctx1-encoded, and forwards the request over HTTP. The signed-on user is taken from this
// stand-in's own settings, the environment variables AUTHMAN_SSO_USER, AUTHMAN_SSO_DOMAIN and
// AUTHMAN_SSO_PASSWORD; without them it answers SSONNotOffered. With ClientCertificate it
// forwards the request as it is (there is no smart card here).
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Obrotro.DeliveryServices.Clients.AuthManager
{
    public static class SDKConstants
    {
        public const string UserToken = "{AuthMan:UserName}";
        public const string PasswordToken = "{AuthMan:Password}";
        public const string DomainToken = "{AuthMan:Domain}";
    }

    public enum AuthManErrorCode
    {
        Success = 0,
        SSONNotOffered = 1
    }

    [Flags]
    public enum AuthenticationFlags
    {
        None = 0,
        PnsSS = 1,
        ClientCertificate = 2
    }

    public class AuthManException : Exception
    {
        public int Result { get; }

        public AuthManException(AuthManErrorCode result, string message) : base(message)
        {
            Result = (int)result;
        }
    }

    public static class AuthManClient
    {
        /// <summary>
        /// Sends content with request, as flags ask, and gives the server's response.
        /// </summary>
        public static HttpWebResponse Send(HttpWebRequest request, string content, AuthenticationFlags flags)
        {
            if ((flags & AuthenticationFlags.PnsSS) != 0)
            {
                string user = Environment.GetEnvironmentVariable("AUTHMAN_SSO_USER");
                string password = Environment.GetEnvironmentVariable("AUTHMAN_SSO_PASSWORD");
                if (string.IsNullOrEmpty(user) || password == null)
                {
                    throw new AuthManException(AuthManErrorCode.SSONNotOffered, "Single sign-on is not offered: no signed-on user");
                }
                content = content
                    .Replace(SDKConstants.UserToken, user)
                    .Replace(SDKConstants.DomainToken, Environment.GetEnvironmentVariable("AUTHMAN_SSO_DOMAIN") ?? "")
                    .Replace(SDKConstants.PasswordToken, Ctx1(password));
            }
            if (content != null)
            {
                byte[] body = Encoding.UTF8.GetBytes(content);
                request.ContentLength = body.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }
            return (HttpWebResponse)request.GetResponse();
        }

        // The request protocol's password encoding: each byte of each UTF-16 unit, chained by XOR,
        // as two letters 'A'..'P'.
        private static string Ctx1(string password)
        {
            StringBuilder encoded = new StringBuilder();
            int acc = 0;
            foreach (char c in password)
            {
                foreach (int b in new[] { c & 0xFF, c >> 8 })
                {
                    acc ^= b ^ 0xA5;
                    encoded.Append((char)('A' + (acc >> 4))).Append((char)('A' + (acc & 0xF)));
                }
            }
            return encoded.ToString();
        }
    }
}
