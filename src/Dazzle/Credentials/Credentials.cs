using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Linq;
using System.Text;

using Dazzle.Model;
using Dazzle.Logger;
using BrandingHelperUI;
using Dazzle.BaseClassLibrary.Net;
using static Dazzle.Utils;
using Obrotro.DeliveryServices.Clients.AuthManager;

namespace Dazzle.Credentials
{
    /// <summary>
    /// Keeps one credential manager per store and call type; all access to the map goes through
    /// lockObject.
    /// </summary>
    public sealed class CredManager
    {
        // Keys are of the form storeID-calltype, e.g. storeID-Launch.  We track these individually because the
        // same account may have a different set of credentials for each kind of call.
        static Dictionary<string, ICredManager> managers = new Dictionary<string, ICredManager>();

        static readonly object lockObject = new object();

        public static ICredManager GetForStore(string storeID, string storeDisplayName, Uri serviceURL,
            CredentialType credTypes, CallType calltype,   // CallType == Menu or Launch
            params object[] additionalInfo)
        {
            ICredManager manager;
            // For example, store "abc" with CallType.Launch gives the key "abc-Launch".
            string key = storeID + "-" + calltype;
            lock (CredManager.lockObject)
            {
                if (managers.TryGetValue(key, out manager))
                {
                    // It is possible that the user removed the store, added a new store with the same name pointing to a
                    // different Service URL, then launched a resource causing us to get working with storeID-Launch or similar.
                    if (!manager.IsValidFor(serviceURL))
                    {
                        // A stale manager is disposed and dropped; since the key is still in the
                        // map, the Add below would throw a duplicate-key exception before the map
                        // is updated.
                        manager.Dispose();
                        manager = null;
                    }
                }
                else
                {
                    manager = null;
                }

                if (manager == null)
                {
                    // Only password or integrated credentials are supported, and Menu calls get
                    // null with no manager cached for them.
                    if ((credTypes & (CredentialType.UserDomPassword | CredentialType.Integrated)) != 0)
                    {
                        if (calltype == CallType.Launch)
                        {
                            // additionalInfo must hold, in order, a ChangePasswordMethod, a Uri
                            // and two bools, or the casts throw InvalidCastException or
                            // IndexOutOfRangeException.
                            manager = new PNACredManager(key, storeID, storeDisplayName, serviceURL.Host, credTypes,
                                (ChangePasswordMethod)additionalInfo[0], (Uri)additionalInfo[1], serviceURL.Scheme,
                                (bool)additionalInfo[2], (bool)additionalInfo[3]);
                        }
                        else
                            return null;
                    }
                    else
                        throw new Exception("Unsupported");
                    managers.Add(key, manager);
                }
            }
            return manager;
        }

        /// <summary>
        /// Called by a manager on dispose; it only removes the entry if the map still holds that
        /// same instance.
        /// </summary>
        internal static void DropCredManager(string key, ICredManager mngr)
        {
            lock (CredManager.lockObject)
            {
                ICredManager curManager;
                if (managers.TryGetValue(key, out curManager))
                {
                    // Only remove a manager with the same reference.  Between the call to dispose
                    // and actual removal someone may have created and added a new manager with the same key.
                    if (curManager == mngr)
                    {
                        managers.Remove(key);
                    }
                }
            }
        }

        // Used to determine that we may need to kick off a refresh of the manage apps process
        public static bool HasAnyCreds(bool volatileOnly)
        {
            lock (CredManager.lockObject)
            {
                // With volatileOnly set, only managers whose credentials are volatile count.
                return managers.Values.Any(manager => manager.CredentialType != CredentialType.None && (!volatileOnly || manager.CredsAreVolatile == true));
            }
        }

        public static void FlushAllCreds()
        {
            lock (CredManager.lockObject)
            {
                foreach (ICredManager manager in managers.Values)
                {
                    // Runs while holding the lock, so ScrubCredentials must not reach back into
                    // CredManager from another thread or the two threads deadlock.
                    manager.ScrubCredentials(true, false);
                }
            }
        }

        // Scenario: user runs account self service, deletes their account from the store.  SSO fails because their account does not exist in the
        //   store anymore.  They should be presented with a manual logon option or log off option.  Once current credentials are scrubbed we need
        //   to lift the current ssomode==FallbackAfterAuthManFailure lock so that we can try SSO again.  The client may have been
        //   able to enroll for the user since that last time that we tried.  If not - we want to put them back to a state where they can enter a new
        //   username and password.  Which is ssomode==CredsFromAuthMan
        public static void ResetUseOfSSO()
        {
            lock (CredManager.lockObject)
            {
                foreach (ICredManager manager in managers.Values)
                {
                    // Only managers locked in fallback mode are changed, which lets them try SSO
                    // again; managers in other modes keep their setting.
                    if (manager.SSOMode == SSOMode.FallbackAfterAuthManFailure)
                    {
                        manager.SSOMode = SSOMode.CredsFromAuthMan;
                    }
                }
            }
        }

        public static string SmartcardSendAndReceiver(Uri smartcardURL, StringBuilder msg)
        {
            return PNACredManager.SmartCardSendAndReceiver(smartcardURL, msg);
        }
    }

    /// <summary>
    /// Encapsulation of an HTTP(S) request.
    /// </summary>
    public class Request
    {
        public string Uri;
        public string Method;
        public string StringContent;

        public Request(string Uri)
        {
            this.Uri = Uri;
        }
    }

    /// <summary>
    /// Encapsulation of an HTTP(S) reply.
    /// </summary>
    public class Reply
    {
        public string ContentType;
        public WebHeaderCollection Headers;
        public byte[] Content;
    }

    /// <summary>
    /// Some helpers for converting between our request/response model and
    /// the System.Net.WebRequest model.
    /// </summary>
    public static class RequestReplyHelper
    {
        public static WebRequest ToWebRequest(Request request, bool content, bool bDisableSendBuffering=false)
        {
            WebRequest wrequest = WebRequest.Create(request.Uri);
            // The user agent must be set before the body stream is opened, because headers cannot
            // change after that point.
            wrequest.UpdateUserAgent(bDisableSendBuffering);

            if (request.Method != null)
                wrequest.Method = request.Method;

            // The body is written only when asked for, since opening the request stream commits
            // the request; the text is encoded as UTF-8 by StreamWriter.
            if (content && request.StringContent != null)
            {
                using (TextWriter writer = new StreamWriter(wrequest.GetRequestStream()))
                {
                    writer.Write(request.StringContent);
                    writer.Close();
                }
            }

            return wrequest;
        }

        public static Reply FromWebResponse(WebResponse wresponse)
        {
            Reply reply = new Reply();
            reply.ContentType = wresponse.ContentType;
            reply.Headers = wresponse.Headers;
            Stream stream = wresponse.GetResponseStream();
            // Reads in 4096-byte chunks until Read returns 0; a 10,000-byte body takes three reads
            // plus a final read that returns zero.
            if (stream != null)
            {
                MemoryStream mstream = new MemoryStream();
                byte[] buf = new byte[4096];
                for (; ; )
                {
                    int len = stream.Read(buf, 0, buf.Length);
                    if (len == 0)
                        break;
                    mstream.Write(buf, 0, len);
                }
                // Content stays null when there is no response stream, which is different from an
                // empty body.
                reply.Content = mstream.ToArray();
                stream.Close();
            }
            // The response is always closed here, so the Headers kept above are the only part
            // still usable afterward.
            wresponse.Close();
            return reply;
        }
    }
}
