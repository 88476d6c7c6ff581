/*
 * Sends a DSWebRequest through AuthManClient.Send with the stored authentication flags and turns
 * the outcome into a DSWebResponse. The flags are set by UseAuthenticationFlags and reused for
 * every later call. On success, the status, headers, content type and whole body are copied. An
 * authentication-manager failure is recorded without a status. An HTTP error is recorded too, and
 * when the server answered, its status and body are copied as well. Other exception types are not
 * caught.
 */
using System.IO;
using System.Net;

using Dazzle.DeliveryServicesClient.DeliveryServices.Requests;
using Obrotro.DeliveryServices.Clients.AuthManager;

namespace Dazzle.DeliveryServicesClient.DeliveryServices
{
    /// <summary>
    /// The reply of a delivery service; a failure of the authentication manager or of HTTP is
    /// reported in AmException, WebException and errorMsg rather than thrown.
    /// </summary>
    public class DSWebResponse
    {
        public HttpStatusCode Status;
        public string errorMsg;
        public AuthManException AmException;
        public WebException WebException;
        public string ContentType;
        public WebHeaderCollection Headers;
        public byte[] Content;
    }

    /// <summary>
    /// Sends delivery-service requests through the authentication manager, which signs them in
    /// as the flags ask.
    /// </summary>
    public class BasicAuthManDeliveryWebService
    {
        /// <summary>
        /// None until UseAuthenticationFlags is called, so requests go out without sign-in flags.
        /// </summary>
        private AuthenticationFlags flags = AuthenticationFlags.None;

        public void UseAuthenticationFlags(AuthenticationFlags flags)
        {
            this.flags = flags;
        }

        public DSWebResponse SendAndReceive(DSWebRequest request, bool keepAlive, bool allowAutoRedirect)
        {
            DSWebResponse response = new DSWebResponse();
            try
            {
                HttpWebRequest wrequest = (HttpWebRequest)WebRequest.Create(request.Uri);
                wrequest.UpdateUserAgent(false);
                wrequest.Method = request.Method.ToString();
                wrequest.ContentType = request.ContentType;
                wrequest.KeepAlive = keepAlive;
                wrequest.AllowAutoRedirect = allowAutoRedirect;

                // Only POST sends a body; for GET the content is dropped even if it is set.
                using (HttpWebResponse reply = AuthManClient.Send(wrequest, request.Method == HttpMethod.POST ? request.Content : null, flags))
                {
                    Fill(response, reply);
                }
            }
            catch (AuthManException ex)
            {
                response.AmException = ex;
                response.errorMsg = ex.Message;
            }
            catch (WebException ex)
            {
                response.WebException = ex;
                response.errorMsg = ex.Message;
                // A timeout or connection failure has no HttpWebResponse, so Status keeps its
                // default of zero and Content stays null.
                if (ex.Response is HttpWebResponse reply)
                {
                    using (reply)
                    {
                        Fill(response, reply);
                    }
                }
            }
            return response;
        }

        private static void Fill(DSWebResponse response, HttpWebResponse reply)
        {
            response.Status = reply.StatusCode;
            response.ContentType = reply.ContentType;
            response.Headers = reply.Headers;
            using (Stream stream = reply.GetResponseStream())
            using (MemoryStream content = new MemoryStream())
            {
                // The body is read fully into memory before the response is disposed.
                stream.CopyTo(content);
                response.Content = content.ToArray();
            }
        }
    }
}
