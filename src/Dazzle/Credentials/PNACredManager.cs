/*
 * Holds the credentials for one store's host and attaches them to requests sent to that host. It
 * keeps a username, domain and password container, or a passthrough flag, and loads and saves them
 * through CredentialEncryptor under storeID. ProxyRequest replaces a "<Credentials/>" marker in an
 * outgoing POST body with an XML credentials fragment. When SSOMode is CredsFromAuthMan, the body
 * is sent through an AuthManager delivery service. Otherwise it goes out over HttpWebRequest, with
 * the password streamed one character at a time between the text parts. Password changes go
 * through a native domain call, an XML admin request to changePasswordURL, or both, and a
 * successful change stores the new password through SetUserDomPass.
 */
using System;
using System.Text;
using System.IO;
using System.Security;
using System.Windows;
using System.Xml;

using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using Dazzle.Model;
using Dazzle.BaseClassLibrary.Net;
using Dazzle.ProtocolTransition.CSP;
using Dazzle.Logger;
using Obrotro.DeliveryServices.Clients.AuthManager;
using Dazzle.DeliveryServicesClient.DeliveryServices;
using Dazzle.DeliveryServicesClient.DeliveryServices.Requests;

namespace Dazzle.Credentials
{
	/// <summary>
	/// Implements the credential, set-password and change-password interfaces over one shared set
	/// of fields. The prompt forms are handed this instance and write their results back through
	/// the explicit interface members below.
	/// </summary>
	sealed internal class PNACredManager : ICredManager, IDisposable, ISetPassword, IChangePassword
	{
		#region Private enum
		/// <summary>
		/// Selects the PasswordContainer conversion used by WritePasswordToStream. Proxied requests
		/// use the ctx1 form; password-change requests use the plain form.
		/// </summary>
		private enum StringType
		{
			PLAIN_SECURE_STRING,
			CTX_SECURE_STRING
		}
		#endregion

		#region Static fields
		/// <summary>
		/// Static, so DirectChangePassword calls are serialized across every instance and not only
		/// within one store.
		/// </summary>
		static private object directChangePasswordLock = new object();
		#endregion

		#region Fields
		private string     key;
		/// <summary>
		/// Static and filled lazily once per process by InitClientNameAndAddress; every instance
		/// shares the same values.
		/// </summary>
		private static     string      clientName;
		private static     string      clientAddress;
		private string     storeID;
		private string     storeDisplayName;
		private string     host;
		/// <summary>
		/// Null when no password is known. This instance owns the container and disposes it
		/// whenever it is replaced or scrubbed.
		/// </summary>
		private PasswordContainer   password;
		/// <summary>
		/// While true, CredentialType reports Integrated and requests use the process's default
		/// credentials; ScrubCredentials always clears it.
		/// </summary>
		private bool                _usePassthrough;
		private string              username;
		private string              domain;
		/// <summary>
		/// Backs CredsAreVolatile; Save and Load keep it in step with what is stored on disk.
		/// </summary>
		private bool hasSavedPassword;
        private ChangePasswordMethod changePasswordMethod;
        private Uri changePasswordURL;
		/// <summary>
		/// Stored in lower case so MaySavePassword can compare it to "https" directly.
		/// </summary>
		private string              urlScheme;
		private bool allowSavePassword;
		private bool serverSupportsInteratedAuth;
		private CredentialType      allowedCredTypes;
		#endregion
	
		#region Private properties
		/// <summary>
		/// Whichever of ClientName or ClientAddress is read first fills both static fields, because
		/// both call the same initializer.
		/// </summary>
		private static string ClientName
		{
			get
			{
                if (clientName == null) { InitClientNameAndAddress(); }
				return clientName;
			}
		}
		private static string ClientAddress
		{
			get
			{
                if (clientAddress == null) { InitClientNameAndAddress(); }
                return clientAddress;
            }
		}
		#endregion

		#region Private methods
        /// <summary>
        /// The host name comes from Dns.GetHostName and the address from HostIPAddr; both are
        /// written in one step.
        /// </summary>
        private static void InitClientNameAndAddress()
        {
            clientName    = Dns.GetHostName();
            clientAddress = HostIPAddr.GetClientIPAddress();
        }

		/// <summary>
		/// Builds the XML that replaces "&lt;Credentials/&gt;", split around the password so the
		/// password never becomes part of a managed string. In the explicit branch, prePassword
		/// ends just after the opening Password tag and postPassword starts with its closing tag.
		/// In the passthrough and AuthManager branches, the whole fragment is in prePassword and
		/// postPassword stays "". ProxyRequest relies on that empty value to tell the cases apart.
		/// The method always returns true.
		/// </summary>
		private bool CredentialsRequestFragment(out string prePassword, out string postPassword)
		{
			prePassword = postPassword = "";
			String credentials;
			// The Password element is left empty. After SetUseIntegrated, UserName and Domain are
			// empty strings, and the server identity comes from UseDefaultCredentials set in
			// ProxyRequest.
			if (this._usePassthrough)
			{
				// Use Passthrough
				credentials =
					"    <Credentials>\n"                                     +
                    "      <UserName>" + this.username + "</UserName>\n"      +
                    "      <Password encoding=\"ctx1\"></Password>\n"        +
                    "      <Domain type=\"NT\">" + this.domain + "</Domain>\n"      +
                    "    </Credentials>\n";

                prePassword =
					credentials                                 +
					"    <ClientName>"   + ClientName   + "</ClientName>\n"   +
					"    <ClientAddress>"+ ClientAddress+ "</ClientAddress>\n";
			}
			else if (this.SSOMode == Dazzle.Credentials.SSOMode.CredsFromAuthMan)
			{
				// PNSss
				credentials =
					"    <Credentials>\n"                                     +
                    "      <UserName>" + Obrotro.DeliveryServices.Clients.AuthManager.SDKConstants.UserToken + "</UserName>\n"            +
                    "      <Password encoding=\"ctx1\">" + Obrotro.DeliveryServices.Clients.AuthManager.SDKConstants.PasswordToken + "</Password>\n"        +
                    "      <Domain type=\"NT\">" + Obrotro.DeliveryServices.Clients.AuthManager.SDKConstants.DomainToken + "</Domain>\n"      +
                    "    </Credentials>\n";

                prePassword =
					credentials                                 +
					"    <ClientName>"   + ClientName   + "</ClientName>\n"   +
					"    <ClientAddress>"+ ClientAddress+ "</ClientAddress>\n";

				// The sson LogonMethod follows ClientAddress. Here it is added to prePassword; in
				// the explicit branch it is added to postPassword, so in both cases it lands after
				// ClientAddress.
				if (this.serverSupportsInteratedAuth)
				{
					Tracer.PNA.Trace("Adding sson logon method to request.");
					Tracer.PNA.Trace("SSOMode = {0}", this.SSOMode);
					prePassword = prePassword + "    <LogonMethod>sson</LogonMethod>\n";

				}


			}
			else
			{
				// Use username, domain and password

				prePassword =
                    "    <Credentials>\n" +
                    "      <UserName>" + SecurityElement.Escape(username) + "</UserName>\n" +
                    "      <Password encoding=\"ctx1\">";
                credentials =
					"</Password>\n"                                      +
                    "      <Domain type=\"NT\">" + SecurityElement.Escape(domain) + "</Domain>\n"      +
                    "    </Credentials>\n";
				postPassword =
					credentials                                  +
					"    <ClientName>"   + ClientName   + "</ClientName>\n"   +
					"    <ClientAddress>"+ ClientAddress+ "</ClientAddress>\n";

				if (this.serverSupportsInteratedAuth)
				{
					Tracer.PNA.Trace("Adding sson logon method to request.");
					Tracer.PNA.Trace("SSOMode = {0}", this.SSOMode);
					postPassword = postPassword + "    <LogonMethod>sson</LogonMethod>\n";

				}
			}
			return true;
		}
		#endregion

		#region Constructor
		/// <summary>
		/// Picks SSOMode first. AuthManager mode is used when the server supports integrated auth
		/// or FastConnect API support is enabled; otherwise it is CredsFromSSP. The constructor
		/// then loads saved credentials, or sets anonymous values for an empty host. A null
		/// urlScheme throws at ToLowerInvariant.
		/// </summary>
		internal PNACredManager(string key,
			string      storeID,
			string      storeDisplayName,
			string      host,
			CredentialType allowed,
            ChangePasswordMethod changePasswordMethod,
            Uri changePasswordURL,
			string		urlScheme,
			bool		allowSavePassword,
			bool		serverSupportsInteratedAuth)
		{
			this.key        = key;
			this.storeID    = storeID;
			this.storeDisplayName = storeDisplayName;
			this.host        = host;
			this.allowedCredTypes = allowed;

            this.changePasswordMethod = changePasswordMethod;
            this.changePasswordURL = changePasswordURL;

			this.urlScheme = urlScheme.ToLowerInvariant();
			this.allowSavePassword = allowSavePassword;
			this.serverSupportsInteratedAuth = serverSupportsInteratedAuth;

			Tracer.PNA.Trace("ServerSupportsInteratedAuth = {0}.", serverSupportsInteratedAuth);
			Tracer.PNA.Trace("FastConnectAPISupportEnabled = {0}.", Config.FastConnectAPISupportEnabled);

			if (serverSupportsInteratedAuth)
			{
				// Integrated-auth support takes precedence, but both of the first two branches
				// lead to the same mode.
				this.SSOMode = Dazzle.Credentials.SSOMode.CredsFromAuthMan;
			}
			else if (Config.FastConnectAPISupportEnabled)
			{
				this.SSOMode = Dazzle.Credentials.SSOMode.CredsFromAuthMan;
			}
			else
			{
				this.SSOMode = Dazzle.Credentials.SSOMode.CredsFromSSP;
			}

			if (host == "")
			{
				// With an empty host, "anon", "none" and an empty container make CredentialType
				// report UserDomPassword without any saved data.
				this.username = "anon";
				this.domain = "none";
				this.password = new PasswordContainer();
				// we don't really have a saved password in this case, 
				// but if the credentials ever become invalid, the user 
				// has no way to enter new ones, so we make like they're
				// saved to prevent going down that path
				this.hasSavedPassword = true;
			}
			else
			{
				// Fills username, domain and password from the store's saved record, if there is
				// one.
				this.Load();
			}
		}
		#endregion

		#region Load and save
		/// <summary>
		/// Does nothing for an empty host. When saveUsername is true, it writes username and
		/// domain, plus the password only if savePassword is set. When saveUsername is false, it
		/// removes the whole record for storeID, whatever savePassword says.
		/// </summary>
		private void Save(bool saveUsername, bool savePassword)
		{
			if (host == "") { return; }

			if (saveUsername)
			{
				hasSavedPassword = savePassword;
				CredentialEncryptor.SaveForStore(storeID, host, urlScheme, username, domain, savePassword ? password : null);
			}
			else
			{
				hasSavedPassword = false;
				CredentialEncryptor.RemoveForStore(storeID);
			}
		}

		/// <summary>
		/// Disposes any current container before loading, so the old password does not stay in
		/// memory. Username and domain are overwritten by the out parameters even when nothing was
		/// saved. hasSavedPassword becomes true only if the load succeeds and also returns a
		/// password.
		/// </summary>
		private void Load()
		{
			if (password != null)
			{
				password.Dispose();
				password = null;
			}

			hasSavedPassword = CredentialEncryptor.LoadForStore(storeID, host, urlScheme, out username, out domain, out password)
				&& password != null;
		}
		#endregion

		#region Check if we're allowed to save passwords
		/// <summary>
		/// Maps the configured policy to a yes or no. FromDeliveryServices defers to the flag
		/// passed to the constructor. An unrecognized value is logged and treated as false.
		/// </summary>
		private bool MaySavePassword()
		{
			switch (Config.AllowSavePassword)
			{
				case AllowSavePassword.Never:
					return false;

				case AllowSavePassword.HttpsOnly:
					// if we are calling out to delivery services, 
					// it's actually OK to save via http, since we aren't really
					// managing the credentials at all
					return urlScheme == "https";

				case AllowSavePassword.Always:
					return true;

				case AllowSavePassword.FromDeliveryServices:
					return allowSavePassword;

				default:
					Tracer.PNA.Error("MaySavePassword - unexpected value {0}", Config.AllowSavePassword);
					return false;
			}
		}
		#endregion

		#region ICredManager implementation

		bool ICredManager.IsValidFor(Uri serviceURI)
		{
			if (serviceURI == null) { return false; }
			return serviceURI.Scheme.Equals(urlScheme, StringComparison.OrdinalIgnoreCase)
				&& serviceURI.Host.Equals(host, StringComparison.OrdinalIgnoreCase);
		}
		
		

		/// <summary>
		/// Passthrough wins even when a password is still held. UserDomPassword needs all three of
		/// password, username and domain to be non-null.
		/// </summary>
		CredentialType ICredManager.CredentialType
		{
			get
			{
				if (_usePassthrough) { return CredentialType.Integrated; }
				if (password != null && username != null && domain != null) { return CredentialType.UserDomPassword; }
				return CredentialType.None;
			}
		}

		/// <summary>
		/// Always disposes the password and turns passthrough off. If keepusername is false or
		/// passthrough was on, it also drops username and domain, and with ondisk it removes the
		/// saved record. Otherwise it keeps the username, and with ondisk it rewrites the record
		/// without a password. hasSavedPassword changes only through those Save calls.
		/// </summary>
		void ICredManager.ScrubCredentials(bool ondisk, bool keepusername)
		{
			if (password != null)
			{
				password.Dispose();
				password = null;
			}
			if (keepusername == false || _usePassthrough)
			{
                this._usePassthrough = false;
				username = null;
				domain = null;
				if (ondisk)
				{
					Save(false, false);
				}
			}
			else
			{
                this._usePassthrough = false;
				if (ondisk)
				{
					Save(true, false);
				}
			}

			// Undoes the fallback set by SSONSendAndReceive, so the next request tries AuthManager
			// again.
			if (this.SSOMode == Dazzle.Credentials.SSOMode.FallbackAfterAuthManFailure) 
			{ 
				this.SSOMode = Dazzle.Credentials.SSOMode.CredsFromAuthMan; 
			}

            if (Config.FastConnectAPISupportEnabled) { GetPassword.Cancel(); }

			// Puts the anonymous values back after scrubbing, so a host-less manager keeps
			// reporting UserDomPassword. Save is already a no-op for an empty host.
			if (host == "")
			{
				username = "anon";
				domain = "none";
				password = new PasswordContainer();
			}
		}

		/// <summary>
		/// GetPassword receives this instance and returns the outcome; any new credentials arrive
		/// through the ISetPassword members.
		/// </summary>
		CredChangeStatus ICredManager.PromptUser()
		{
			return GetPassword.GetCredentials(this);
		}

		CredChangeStatus ICredManager.PromptForNewPassword()
		{
			return ChangePasswordForm.ChangePassword(this);
		}

        /// <summary>
        /// Set by the constructor, by SSONSendAndReceive on an SSON-not-offered error, and by
        /// ScrubCredentials. It selects both the fragment branch and the send path.
        /// </summary>
        public SSOMode SSOMode { get; set; }
		 
		/// <summary>
		/// Checks run in this order: StringContent must be non-null, the lowercased request host
		/// must equal host exactly as stored, and the call must be a Post. Each failure throws a
		/// plain Exception. A file URI is then read from disk and returned with only Content set;
		/// otherwise the body is assembled and sent.
		/// </summary>
		Reply ICredManager.ProxyRequest(CallType type, Request request)
        {
            if (request.StringContent == null)
            {
                throw new Exception("Bad arguments");
            }

            WebRequest wrequest = RequestReplyHelper.ToWebRequest(request, false, true);

			// update UA using IE from registry if PNA < 9
			wrequest.UpdateUserAgent(true);

            // Only the request host is lowercased, so this check passes only if host was supplied
            // in lower case.
            if (wrequest.RequestUri.Host.ToLowerInvariant() != this.host)
            {
                throw new Exception("Wrong host");
            }

            if (type != CallType.Post)
            {
                throw new Exception("Unsupported");
            }

			// Special case file://
			try
			{
				// A file read error here is not caught and propagates to the caller.
				if (new Uri(request.Uri).IsFile)
				{
					Reply fileReply = new Reply();
                    fileReply.Content = File.ReadAllBytes(new Uri(request.Uri).LocalPath);
					
                    return fileReply;
				}
			}
			catch (UriFormatException ex)
			{
				//suppress failure in parsing the url (for cases when the remote system has a temporarily unparsable url) 
				Tracer.PNA.Error(ex, "Unexpected exception thrown");
			}
			
			// Special case .jsp

			bool isJSP = false;
			// Requests whose URI ends in .jsp (any case) are sent as form data with the XML in one
			// xmlDocument field; all others are sent as raw text/xml.
			if (request.Uri.EndsWith(".jsp", StringComparison.OrdinalIgnoreCase))
			{
				isJSP = true;
			}

			wrequest.Method = "POST";

			if (isJSP)
			{
				wrequest.ContentType = "application/x-www-form-urlencoded";
			}
			else
			{
				wrequest.ContentType = "text/xml";
			}

			if (this._usePassthrough)
			{
				// The HTTP stack then authenticates with the current process's Windows identity.
				wrequest.UseDefaultCredentials = true;
			}

			StringBuilder msg = new StringBuilder();
			StringBuilder msgPostPassword = new StringBuilder();
			// If the string request contains "Credentials/>" then lets insert 
			// the credentials there

			string msgPrePassword = "";
			string postPassword   = "";
			string pkey           = "<Credentials/>";
			// An ordinal search finds the first marker only. If there is no marker, the body is
			// sent unchanged with no credentials and msgPostPassword stays empty.
			int index             = request.StringContent.IndexOf(pkey, StringComparison.Ordinal);
			if (index == -1)
			{
				msg.Append(request.StringContent);
			}
			else
			{
				// Example: with "<A><Credentials/></A>" in explicit mode, msg ends at the opening
				// Password tag and msgPostPassword starts with "</Password>" and ends with "</A>".
				String msgPrefix    = request.StringContent.Substring(0, index);
				msg.Append(msgPrefix);
				this.CredentialsRequestFragment(out msgPrePassword, out postPassword);

				msg.Append(msgPrePassword);
				msgPostPassword.Append(postPassword);

				String msgPostfix = request.StringContent.Substring(index + pkey.Length);
				msgPostPassword.Append(msgPostfix);
			}

			// "%" is escaped first so later escapes are not escaped twice, and "+" is escaped
			// before spaces become "+". For example, "a b+c=d" becomes "a+b%2Bc%3Dd". The prefix
			// is inserted after escaping, so its "=" stays literal. The password itself is written
			// later and is not form-encoded here.
			if (isJSP)
			{
				// JSP Encoding
				msg = msg.Replace("%", "%25");	 //  %
				msg = msg.Replace("+", "%2B");	 //  +
				msg = msg.Replace(" ", "+");	 //  ' '
				msg = msg.Replace("&", "%26");	 //  &
				msg = msg.Replace("=", "%3D");	 //  =
				msg.Insert(0, "xmlDocument=");	 // add prefix.

				msgPostPassword = msgPostPassword.Replace("%", "%25");	 //  %
				msgPostPassword = msgPostPassword.Replace("+", "%2B");   //  +
				msgPostPassword = msgPostPassword.Replace(" ", "+");     //  ' '
				msgPostPassword = msgPostPassword.Replace("&", "%26");   //  &
				msgPostPassword = msgPostPassword.Replace("=", "%3D");   //  =
			}

			// Copy in the post-password data.
			if (postPassword.Length == 0)
			{
				msg.Append(msgPostPassword.ToString());
				msgPostPassword.Length = 0;
			}

			Reply reply = null;

			if (this.SSOMode == Dazzle.Credentials.SSOMode.CredsFromAuthMan)
			{
				Tracer.PNA.Trace("PNA SSon functionlity enabled. Sending request to AuthManager.");

				// Any tail left over is appended, because the AuthManager path sends one string
				// and no password of its own.
				if (msgPostPassword.Length != 0)
				{
					msg.Append(msgPostPassword.ToString());
					msgPostPassword.Length = 0;
				}
				reply = SSONSendAndReceive(wrequest, msg);
			}
			else
			{      
				// Only this path writes this instance's password into the body.
				reply = SendAndReceiveRequest_Secure(wrequest, msg, msgPostPassword, password);
			}

            return reply;
		}

		/// <summary>
		/// ContentLength must be set before GetRequestStream is called. It is the UTF-8 byte counts
		/// of the two text parts plus the ctx1 string's character count, one byte per character.
		/// The ctx1 string is only built when a tail follows the password. The cast fails for a
		/// non-HTTP request.
		/// </summary>
		private static Reply SendAndReceiveRequest_Secure(
            WebRequest wrequest,
            StringBuilder msg,
			StringBuilder msgPostPassword,
            PasswordContainer password)
        {
            HttpWebRequest httpwrequest = (HttpWebRequest) wrequest;

			// calculate the total size from the prefix, postfix 
			// and number of characters in password (must guess that 
			// each has single byte characters)

			using (SecureString pwdString = msgPostPassword.Length > 0 ? password.ToCtx1SecureString() : new SecureString())
			{
				httpwrequest.ContentLength =
					Encoding.UTF8.GetByteCount(msg.ToString()) +
					pwdString.Length +
					Encoding.UTF8.GetByteCount(msgPostPassword.ToString());

				// we had to extract the characters to count them, 
				// so immediately erase them. The WriteChars method 
				// will do the conversion again.
				pwdString.Clear();
			}

            // StreamWriter(Stream) writes UTF-8 without a byte order mark, which matches the UTF-8
            // counts used for ContentLength.
            using (Stream strm = httpwrequest.GetRequestStream())
            {
				using (TextWriter writer = new StreamWriter(strm))
				{
					// write the prefix (without password)
					writer.Write(msg.ToString());
					writer.Flush();

					// The password and tail are written only when the body was split around a
					// password.
					if (msgPostPassword.Length > 0)
					{
						// write the password
						WritePasswordToStream(writer, password, StringType.CTX_SECURE_STRING);

						// write the postfix (without password)
						writer.Write(msgPostPassword.ToString());
						writer.Flush();
					}
				}

                strm.Flush();
                strm.Close();
            }

            WebResponse rsp;
			// give the call time to succeed
			using (Tracer.PNA.Block(" call {0}", wrequest.RequestUri))
			{
				// GetResponse runs inside a trace block so the call's duration and URI are logged.
				rsp = wrequest.GetResponse();
			}
			return RequestReplyHelper.FromWebResponse(rsp);
        }

		/// <summary>
		/// Posts msg to the given URL through an AuthManager delivery service that authenticates
		/// with a client certificate, and returns the response body decoded as text. Any error
		/// condition throws; the message comes from the AuthManager exception, or errorMsg, and may
		/// be null.
		/// </summary>
		public static string SmartCardSendAndReceiver(Uri smartcardURL, StringBuilder msg)
		{
			String xmlResult = "";
			Reply reply = new Reply();
			BasicAuthManDeliveryWebService ds = new BasicAuthManDeliveryWebService();
			ds.UseAuthenticationFlags(AuthenticationFlags.ClientCertificate);

			DSWebRequest wrequest = new DSWebRequest(smartcardURL);
			wrequest.Method = HttpMethod.POST;
			wrequest.Content = msg.ToString();

			var rsp = ds.SendAndReceive(wrequest, true, false);
			// A response counts as a failure on status 500, a non-empty errorMsg, or either
			// exception being set.
			if (rsp.Status == HttpStatusCode.InternalServerError || !string.IsNullOrEmpty(rsp.errorMsg) || rsp.AmException != null || rsp.WebException != null)
			{
				throw new Exception(rsp.AmException?.Message ?? rsp.errorMsg);
			}

			reply.ContentType = rsp.ContentType.ToString();
			reply.Headers = rsp.Headers;
			reply.Content = rsp.Content;
			using (TextReader reader = new StreamReader(new MemoryStream(reply.Content)))
			{
				xmlResult = reader.ReadToEnd();
			}

			return xmlResult;
		}

		/// <summary>
		/// Only the URI of wrequest is carried over. Content type, user agent and
		/// default-credential settings made on it are not passed to the DSWebRequest. Any failure
		/// throws PnaSSOnException. When AuthManager reports SSONNotOffered, SSOMode is first
		/// switched to FallbackAfterAuthManFailure, so the next ProxyRequest sends explicit
		/// credentials.
		/// </summary>
		private Reply SSONSendAndReceive(WebRequest wrequest, StringBuilder msg)
		{
			using (Tracer.PNA.Block(" call SendAndReceiveRequestViaAuthman: {0}", wrequest.RequestUri))
			{
				Reply reply = new Reply();
				BasicAuthManDeliveryWebService ds = new BasicAuthManDeliveryWebService();
				ds.UseAuthenticationFlags(AuthenticationFlags.PnsSS);

				DSWebRequest request = new DSWebRequest(wrequest.RequestUri);
				request.Method = HttpMethod.POST;
				request.Content = msg.ToString();

				var rsp = ds.SendAndReceive(request, false, false);
				if (rsp.Status == HttpStatusCode.InternalServerError || !string.IsNullOrEmpty(rsp.errorMsg) || rsp.AmException != null || rsp.WebException != null)
				{
					Tracer.PNA.Trace("Got error from authmanager");
					bool isSSoError = false;
					// Only an AuthManager exception can mark the failure as an SSO error; status,
					// errorMsg or WebException failures throw with isSSoError false.
					if ( rsp.AmException != null )
					{
						if ((AuthManErrorCode)(rsp.AmException.Result) == AuthManErrorCode.SSONNotOffered)
						{
							Tracer.PNA.Trace("Was SSO error - fallback to explicit");
							this.SSOMode = Dazzle.Credentials.SSOMode.FallbackAfterAuthManFailure;
							isSSoError = true;
						}
					}

					Tracer.PNA.Trace("Throw PnaSSOnException");
					throw new PnaSSOnException(rsp.Headers, isSSoError);
				}

				reply.ContentType = rsp.ContentType.ToString();
				reply.Headers = rsp.Headers;
				reply.Content = rsp.Content;


				return reply;
			}
		}

		/// <summary>
		/// ScrubCredentials(true, false) clears everything in memory and, for a non-empty host,
		/// removes the saved record for storeID. The manager is then dropped from CredManager under
		/// its key.
		/// </summary>
		void IDisposable.Dispose()
		{
		    // Scrub credentials. Do this early in disposal so that if the user
		    // clicks Cancel on the password prompt, we don't resubmit the old
		    // credentials while we're disposing.

		    ICredManager iface = this;
            iface.ScrubCredentials(true, false);
		    CredManager.DropCredManager(key, this);
		}
		#endregion

		#region ISetPassword members
		string ISetPassword.ServiceName
		{
			get
			{
				return storeDisplayName;
			}
		}

		string ISetPassword.Scheme
		{
			get
			{
				return urlScheme;
			}
		}

		CredentialType ISetPassword.AllowedCredentialTypes
		{
			get
			{
				return allowedCredTypes;
			}
		}

		bool ISetPassword.MaySavePassword
		{
			get
			{
				return MaySavePassword();
			}
		}

		/// <summary>
		/// The save-password option always starts unchecked.
		/// </summary>
		bool ISetPassword.SavePasswordInitiallyChecked
		{
			get
			{
				return false;
			}
		}

		string ISetPassword.Username
		{
			get
			{
				return username;
			}
		}

		string ISetPassword.Domain
		{
			get
			{
				return domain;
			}
		}

		string ISetPassword.Host
		{
			get
			{
				return host;
			}
		}

		bool ISetPassword.UseIntegrated
		{
			get 
			{
				return _usePassthrough;
			}
		}

		/// <summary>
		/// Sets username and domain to empty strings, not null, and leaves the password container
		/// in place. With save set, the empty username and domain are stored without a password;
		/// otherwise the saved record is removed.
		/// </summary>
		void ISetPassword.SetUseIntegrated(bool save)
		{
            username = "";
            domain   = "";
            _usePassthrough = true;
			Save(save, false);
		}

		/// <summary>
		/// Takes ownership of the given container and disposes the previous one. The return value
		/// reports only username or domain changes, so a new password alone returns false. When
		/// both save flags are false the stored record is left untouched.
		/// </summary>
		bool ISetPassword.SetUserDomPass(string user, string dom, PasswordContainer password, bool saveUser, bool savePass)
		{
			bool changed = false;

			if (username != user)
			{
				username = user;
				changed = true;
			}

			if (domain != dom)
			{
				domain = dom;
				changed = true;
			}

			if (this.password != null) {this.password.Dispose();}
			this.password = password;

			if (saveUser | savePass)
			{
				Save(saveUser, savePass); 
			}

			return changed;
		}
		#endregion

		#region IChangePassword members
		string IChangePassword.Scheme
		{
			get
			{
				return urlScheme;
			}
		}

		string IChangePassword.ServiceName
		{
			get
			{
				return storeDisplayName;
			}
		}

		bool IChangePassword.MaySavePassword
		{
			get
			{
				return MaySavePassword();
			}
		}

		string IChangePassword.Username
		{
			get
			{
				return username;
			}
		}

		/// <summary>
		/// The old password must equal the current one, or ErrorOldPasswordInvalid is returned
		/// without contacting anything. DirectOnly uses only the native call, and Proxy uses only
		/// the HTTP request. DirectWithFallback tries the HTTP request only when the native call
		/// returned ErrorOperationFailed. On Success, newpassword is handed to SetUserDomPass,
		/// which disposes the current container.
		/// </summary>
		ChangePasswordResult IChangePassword.ChangePassword(PasswordContainer oldpassword,
			PasswordContainer newpassword, bool saveUser, bool savePass)
		{
			using (Tracer.PNA.Block("ChangePassword"))
			{
				// Any other changePasswordMethod leaves this value unchanged, so the result is a
				// failure.
				ChangePasswordResult ret = ChangePasswordResult.ErrorOperationFailed;

				if (!oldpassword.Equals(this.password))
				{
					ret = ChangePasswordResult.ErrorOldPasswordInvalid;
				}
				else
				{
                    if (this.changePasswordMethod == ChangePasswordMethod.DirectWithFallback  || this.changePasswordMethod == ChangePasswordMethod.DirectOnly)
					{
                        ret = this.DirectChangePassword(oldpassword, newpassword);
						Tracer.PNA.Trace("DirectChangePassword result={0}", ret);
					}
					if (ret == ChangePasswordResult.ErrorOperationFailed)
					{
                        if (this.changePasswordMethod == ChangePasswordMethod.DirectWithFallback  || this.changePasswordMethod == ChangePasswordMethod.Proxy)
						{
							ret = this.ProxyChangePassword(oldpassword, newpassword);
							Tracer.PNA.Trace("ProxyChangePassword result={0}", ret);
						}
					}
				}
				if (ret == ChangePasswordResult.Success)
				{
					ISetPassword ipwd = this;
                    ipwd.SetUserDomPass(username, domain, newpassword, saveUser, savePass);
				}

				Tracer.PNA.Trace("Overall result={0}", ret);

				return ret;
			}
		}

		/// <summary>
		/// Copies both passwords into pinned managed strings, calls the native DomainChangePassword
		/// with username and domain, and zeroes every copy afterwards. Any exception is logged and
		/// returned as ErrorOperationFailed, which lets DirectWithFallback go on to the HTTP
		/// request.
		/// </summary>
		private ChangePasswordResult DirectChangePassword(PasswordContainer oldpassword, PasswordContainer newpassword)
		{
			lock (directChangePasswordLock) // Avoid 2 entrants at the same time, so changes do not corrupt each other
			{
				using (Tracer.PNA.Block("DirectChangePassword"))
				{
					try
					{
						ChangePasswordResult ret = ChangePasswordResult.ErrorOperationFailed;

            GCHandle oldgch = new GCHandle();
            string oldPass = null; // Managed memory copy of old password
						GCHandle newgch = new GCHandle();
            string newPass = null; // Managed memory copy of new password
						SecureString oldSecPassword = oldpassword.ToPlainSecureString();
						SecureString newSecPassword = newpassword.ToPlainSecureString(); 

						int oldlength = oldSecPassword.Length;
						int newlength = newSecPassword.Length;
            // Each buffer is one character longer than the password, so the character after the
            // copied text stays '\0'.
            oldPass = new string('\0', oldlength + 1); // NOTE: Avoid null term (for AppReceiver DLL)
            newPass = new string('\0', newlength + 1); // NOTE: Avoid null term (for AppReceiver DLL)

						RuntimeHelpers.ExecuteCodeWithGuaranteedCleanup(
							delegate
							{
								RuntimeHelpers.PrepareConstrainedRegions();

								try
								{
									// Alloc movable unmanaged memory for managed string copies
								}
								finally
								{
									// Allocating inside the finally of a prepared constrained
									// region keeps a thread abort from falling between Alloc and
									// the assignment, so cleanup always sees the handle.
									oldgch = GCHandle.Alloc(oldPass, GCHandleType.Pinned);
									newgch = GCHandle.Alloc(newPass, GCHandleType.Pinned);
								}
        						
								IntPtr oldpasswordPtr = IntPtr.Zero;
								IntPtr newpasswordPtr = IntPtr.Zero;

								RuntimeHelpers.ExecuteCodeWithGuaranteedCleanup(
									delegate
									{
										RuntimeHelpers.PrepareConstrainedRegions();

										try
										{
											// Alloc movable unmanaged memory for secure strings
										}
										finally
										{
											// The BSTRs give readable UTF-16 copies of the
											// SecureStrings; the cleanup delegate below zero-frees
											// them once the copy is done.
											oldpasswordPtr = Marshal.SecureStringToBSTR(oldSecPassword);
											newpasswordPtr = Marshal.SecureStringToBSTR(newSecPassword); 
										}

										// Copy from unmanaged movable to managed memory
										unsafe // Need to use pointers to snoop around the data
										{
											char* pOldSecPassword = (char*) oldpasswordPtr;
											char* pOldPass = (char*) oldgch.AddrOfPinnedObject(); // Guaranteed not to move
											char* pNewSecPassword = (char*) newpasswordPtr;
											char* pNewPass = (char*) newgch.AddrOfPinnedObject(); // Guaranteed not to move
            					
											// Exactly length characters are copied into the pinned
											// buffers in place, so no new managed string is
											// created.
											for (int idx = 0; idx < oldlength; idx++) { pOldPass[idx] = pOldSecPassword[idx]; }
											for (int idx = 0; idx < newlength; idx++) { pNewPass[idx] = pNewSecPassword[idx]; }
										}
										
										return;
									},
									delegate
									{
										// Clear secure string unmanaged memory copies
										if (oldpasswordPtr != IntPtr.Zero) { Marshal.ZeroFreeBSTR(oldpasswordPtr); }
										if (newpasswordPtr != IntPtr.Zero) { Marshal.ZeroFreeBSTR(newpasswordPtr); }
	
										return;
									},
									null);

								try
								{
									// The native result code is cast straight to
									// ChangePasswordResult.
									ret = (ChangePasswordResult) AppReceiverDLL.DomainChangePassword(username, domain, oldPass, newPass);
								}
								finally
								{
									// Clear managed memory copies
									if (oldgch.IsAllocated)
									{
										unsafe // Need to use pointers to snoop around the data
										{
											char* ch = (char*) oldgch.AddrOfPinnedObject();
											for (int idx = 0; idx < oldlength; idx++) { ch[idx] = '\0'; }
										}
                						// The handles are variables shared by both delegates, so
                						// after Free here IsAllocated is false and the outer
                						// cleanup skips the second free.
                						oldgch.Free();
									}

									if (newgch.IsAllocated)
									{
										unsafe // Need to use pointers to snoop around the data
										{
											char* ch = (char*) newgch.AddrOfPinnedObject();
											for (int idx = 0; idx < newlength; idx++) { ch[idx] = '\0'; }
										}
                						newgch.Free();
									}

									// Clear secure string memory
									oldSecPassword.Clear();
									newSecPassword.Clear();
								}

								return;
							},
							delegate
							{
                				// Clear managed memory copies
								if (oldgch.IsAllocated)
								{
									unsafe // Need to use pointers to snoop around the data
									{
										char* ch = (char*) oldgch.AddrOfPinnedObject();
										for (int idx = 0; idx < oldlength; idx++) { ch[idx] = '\0'; }
									}
                					oldgch.Free();
								}

								if (newgch.IsAllocated)
								{
									unsafe // Need to use pointers to snoop around the data
									{
										char* ch = (char*) newgch.AddrOfPinnedObject();
										for (int idx = 0; idx < newlength; idx++) { ch[idx] = '\0'; }
									}
                					newgch.Free();
								}

								// Clear secure string memory
								oldSecPassword.Clear();
								newSecPassword.Clear();

								return;
							},
							null);

						return ret;
					}
					catch (Exception ex)
					{
						Tracer.PNA.Error(ex, "DirectChangePassword");
						return ChangePasswordResult.ErrorOperationFailed;
					}
				}
			}
		}

		/// <summary>
		/// Drops everything before the first '&lt;'; for example, "OK\r\n&lt;R/&gt;" becomes
		/// "&lt;R/&gt;". Null is returned unchanged. A reply with no '&lt;' becomes "", which then
		/// makes LoadXml throw.
		/// </summary>
		private string RemoveNonXMLPrefix(string reply)
		{
			// This should not be necessary, but as the AppReceiver is returning non-XML answers we comply here.
			try
			{
				int idx;

				if (reply != null)
				{
					for (idx = 0; (idx < reply.Length) && (reply[idx] != '<'); idx++) {}

					if (idx != 0) { reply = reply.Substring(idx); }
				}
			}
			catch (Exception ex)
			{
				Tracer.PNA.Error(ex, "error removing nonxml prefix (ignored)");
			}

			return reply;
		}

		/// <summary>
		/// Sends an AdminProtocol 1.2 RequestChangePassword in three text pieces, with the old and
		/// new passwords written between them. The call succeeds only if the reply contains
		/// ResponseChangePassword and no ErrorId. An HTTP error is mapped from its DPErrorId
		/// header, and every other failure becomes ErrorOperationFailed.
		/// </summary>
		private ChangePasswordResult ProxyChangePassword(PasswordContainer oldpassword, PasswordContainer newpassword)
		{
			using (Tracer.PNA.Block("ProxyChangePassword"))
			{
				try
				{
					// If the URL is not HTTP, "as" gives null, and the next call's exception is
					// caught below as ErrorOperationFailed.
					HttpWebRequest wrequest = WebRequest.Create(this.changePasswordURL) as HttpWebRequest;
					StringBuilder subHeader = new StringBuilder();
					StringBuilder mid = new StringBuilder();
					StringBuilder end = new StringBuilder();

                    wrequest.UpdateUserAgent(true);

					wrequest.Method = "POST";
					wrequest.ContentType = "text/xml";

					// Construct the Message

					subHeader.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
					subHeader.Append("<AdminProtocol version=\"1.2\">\n");
					subHeader.Append("  <RequestChangePassword>\n");
					subHeader.Append("    <UserName>" + SecurityElement.Escape(this.username) + "</UserName>\n");
					subHeader.Append("    <Domain type=\"NT\">" + SecurityElement.Escape(this.domain) + "</Domain>\n");

					subHeader.Append("    <OldPassword>");
					mid.Append("</OldPassword>\n");
					mid.Append("    <NewPassword>");
					end.Append("</NewPassword>\n");
					end.Append("  </RequestChangePassword>\n");
					end.Append("</AdminProtocol>\n");

					// Calculate the total size from the prefix, postfix 
					// and the UTF-8 bytes of the passwords
					int msgSize = Encoding.UTF8.GetByteCount(subHeader.ToString()) + Encoding.UTF8.GetByteCount(mid.ToString()) + Encoding.UTF8.GetByteCount(end.ToString());
					using (SecureString pwd = oldpassword.ToPlainSecureString())
					{
						msgSize += Utf8ByteCount(pwd);

						// we had to extract the characters to count them, 
						// so immediately erase them. The WriteChars method 
						// will do the conversion again.
						pwd.Clear();
					}
					using (SecureString pwd = newpassword.ToPlainSecureString())
					{
						msgSize += Utf8ByteCount(pwd);

						// we had to extract the characters to count them, 
						// so immediately erase them. The WriteChars method 
						// will do the conversion again.
						pwd.Clear();
					}
					wrequest.ContentLength = msgSize;

					using (Stream strm = wrequest.GetRequestStream())
					{
						using (TextWriter writer = new StreamWriter(strm))
						{
							// write the prefix (without password)
							writer.Write(subHeader.ToString());
							writer.Flush();

							WritePasswordToStream(writer, oldpassword, StringType.PLAIN_SECURE_STRING);

							// write the postfix (without password)
							writer.Write(mid.ToString());
							writer.Flush();

							WritePasswordToStream(writer, newpassword, StringType.PLAIN_SECURE_STRING);

							// write the postfix (without password)
							writer.Write(end.ToString());
							writer.Flush();
						}
						strm.Flush();
						strm.Close();
						strm.Dispose();
					}

					Tracer.PNA.Trace("Sending RequestChangePassword HTTP");
					WebResponse response = wrequest.GetResponse();

					Tracer.PNA.Trace("Processing HTTP response");
					XmlDocument doc = new XmlDocument();
					// With no resolver, external DTDs or entities named in the reply are not
					// fetched.
					doc.XmlResolver = null;
					using (Stream strm = response.GetResponseStream())
					{
						StreamReader sr = new StreamReader(strm, Encoding.UTF8);
						string str = sr.ReadToEnd();
						str = this.RemoveNonXMLPrefix(str);
						doc.LoadXml(str);
						sr.Close();

						XmlNode node = doc.SelectSingleNode("//ResponseChangePassword");
						if (node == null)
						{
							Tracer.PNA.Trace("ResponseChangePassword element not found");
							return ChangePasswordResult.ErrorOperationFailed;
						}

						// "//ErrorId" is an absolute path, so it searches the whole document and
						// not just this node.
						XmlNode errorIdNode = node.SelectSingleNode("//ErrorId");
						if (errorIdNode != null)
						{
							Tracer.PNA.Trace("ErrorId element found: {0}", errorIdNode.InnerText);
							return ChangePasswordResult.ErrorOperationFailed;
						}

						return ChangePasswordResult.Success;
					}
				}
				catch (WebException ex)
				{
					// Without a response (connection failure, timeout), there is no header to
					// read.
					if (ex.Response == null)
					{
						Tracer.PNA.Error(ex, "Unexpected exception thrown");
						return ChangePasswordResult.ErrorOperationFailed;
					}

					// Only the old-invalid and new-invalid headers give distinct results; every
					// other value is reported as ErrorOperationFailed.
					switch (ex.Response.Headers["DPErrorId"])
					{
						case "ChangePasswordErrorFailedConsistencyCheck":
							Tracer.PNA.Error("Unexpected DPError: ChangePasswordErrorFailedConsistencyCheck");
							return ChangePasswordResult.ErrorOperationFailed;

						case "ChangePasswordErrorOldPasswordInvalid":
							return ChangePasswordResult.ErrorOldPasswordInvalid;

						case "ChangePasswordErrorNewPasswordInvalid":
							return ChangePasswordResult.ErrorNewPasswordInvalid;

						case "ChangePasswordErrorOperationFailed":
							return ChangePasswordResult.ErrorOperationFailed;

						default:
							Tracer.PNA.Error("Unexpected DPError: {0}", ex.Response.Headers["DPErrorId"]);
							return ChangePasswordResult.ErrorOperationFailed;
					}
				}
				catch (Exception ex)
				{
					Tracer.PNA.Error(ex, "Unexpected exception thrown");
					return ChangePasswordResult.ErrorOperationFailed;
				}
			}
		}
		#endregion
        
		/// <summary>
		/// Counts the UTF-8 bytes of exactly pwd.Length characters through a temporary BSTR, which
		/// is zero-freed even if counting throws. For example, "ab€" gives 1 + 1 + 3 = 5.
		/// </summary>
		private static unsafe int Utf8ByteCount(SecureString pwd)
		{
			IntPtr ptr = Marshal.SecureStringToBSTR(pwd);
			try { return Encoding.UTF8.GetByteCount((char*)ptr, pwd.Length); }
			finally { Marshal.ZeroFreeBSTR(ptr); }
		}

		/// <summary>
		/// Writes the password one character at a time from a BSTR copy, zeroing each character
		/// right after it is read and flushing after each write. The BSTR is zero-freed and the
		/// SecureString cleared in finally. An empty password writes nothing.
		/// </summary>
		private static unsafe void WritePasswordToStream(TextWriter w, 
			PasswordContainer password, 
			StringType strType)
		{
			using (SecureString pwd = strType == StringType.PLAIN_SECURE_STRING
				? password.ToPlainSecureString()
				: password.ToCtx1SecureString())
			{
				IntPtr ptr = IntPtr.Zero;
				RuntimeHelpers.PrepareConstrainedRegions();
				try
				{
                    if (pwd.Length > 0)
                    {
                        int pwdLength = pwd.Length;

                        // increments the variable "locked" in pwd.Length while we're making the pointer reference
                        ptr = Marshal.SecureStringToBSTR(pwd);

                        unsafe
                        {
                            char* chars = (char*)ptr;

                            // using "0;i<pwdlength"- instead of "pwd[i]!=0" - for cases when we have null
                            // values in the password; it should be ok as we need pwdlength chars out of the secureString anyway
                            for (int i = 0; i < pwdLength; i++)
                            {
                                char c = chars[i];
                                
                                chars[i] = '\0';
                                
                                w.Write(c);
                                
                                w.Flush();
                            }
                        }
                    }
                }
				finally
				{
					if (ptr != IntPtr.Zero) { Marshal.ZeroFreeBSTR(ptr); }

					// behind the scenes, SecureStrings operate by turning a locked flag on for a counter each time it is used in a sensitive way, and once it is unlocked, the SecureString clears its memory. 
					pwd.Clear();
				}
			}
		}

        /// <summary>
        /// True whenever no password is saved on disk. A host-less manager is built with this false
        /// so it is never treated as volatile.
        /// </summary>
        bool ICredManager.CredsAreVolatile => !this.hasSavedPassword;

        /// <summary>
        /// May be null after a scrub, "" after SetUseIntegrated, or "anon" for an empty host.
        /// </summary>
        public string UserName => this.username;
	}
}
