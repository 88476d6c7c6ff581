using System;

namespace Dazzle.DeliveryServicesClient.DeliveryServices.Requests
{
    public enum HttpMethod
    {
        GET,
        POST
    }

    /// <summary>
    /// A request to a delivery service; Content goes out as the body.
    /// </summary>
    public class DSWebRequest
    {
        public Uri Uri { get; }
        public HttpMethod Method { get; set; } = HttpMethod.GET;
        public string ContentType { get; set; } = "text/xml";
        public string Content { get; set; }

        public DSWebRequest(Uri uri)
        {
            Uri = uri;
        }
    }
}
