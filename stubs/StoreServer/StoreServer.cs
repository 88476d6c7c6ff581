// Stand-in for the store's server (not rebuilt here): an HttpListener on 127.0.0.1 that takes
// protocol requests (XML posted as text/xml, or form-encoded as xmlDocument= for a .jsp URL),
// decodes the ctx1 password of their <Credentials> and checks user, domain and password against an
// accounts file (one account a line: user<TAB>domain<TAB>password). It answers with the request's
// Response element naming the user it authenticated, or an ErrorId; a request with no credentials
// is answered without a user, and integrated credentials (no user, no password) are taken as the
// machine's user. AdminProtocol RequestChangePassword changes a password in the accounts file.
// Start: mono StoreServer.exe PORT ACCOUNTS_FILE
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace StoreServer
{
    public sealed class StoreServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string accountsFile;
        private readonly object accountsLock = new object();

        public StoreServer(int port, string accountsFile)
        {
            this.accountsFile = accountsFile;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            using (StoreServer server = new StoreServer(int.Parse(args[0]), args[1]))
            {
                server.Start();
                Console.WriteLine("Store server on http://127.0.0.1:{0}/ with accounts {1}", args[0], args[1]);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Handle(context);
                }
                catch (Exception ex)
                {
                    Answer(context.Response, HttpStatusCode.BadRequest, "<Error>" + System.Security.SecurityElement.Escape(ex.Message) + "</Error>");
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            string body;
            using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            if ((context.Request.ContentType ?? "").StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
            {
                body = WebUtility.UrlDecode(body.Substring(body.IndexOf('=') + 1));
            }
            XElement root = XDocument.Parse(body).Root;
            XElement change = root.Element("RequestChangePassword");
            if (change != null)
            {
                string error = ChangePassword((string)change.Element("UserName"), (string)change.Element("Domain"),
                    (string)change.Element("OldPassword"), (string)change.Element("NewPassword"));
                if (error != null)
                {
                    context.Response.Headers["DPErrorId"] = error;
                    Answer(context.Response, HttpStatusCode.InternalServerError, "");
                    return;
                }
                Answer(context.Response, HttpStatusCode.OK, new XElement(root.Name, root.Attributes(), new XElement("ResponseChangePassword")).ToString());
                return;
            }

            XElement request = root.Elements().First(e => e.Name.LocalName.StartsWith("Request", StringComparison.Ordinal));
            XElement response = new XElement("Response" + request.Name.LocalName.Substring("Request".Length));
            XElement credentials = request.Element("Credentials");
            if (credentials != null)
            {
                string user = (string)credentials.Element("UserName") ?? "";
                string domain = (string)credentials.Element("Domain") ?? "";
                string password = Ctx1Decode((string)credentials.Element("Password") ?? "");
                if (user == "" && password == "")
                {
                    response.Add(new XElement("User", Environment.UserDomainName + "\\" + Environment.UserName));
                }
                else if (Account(user, domain) is string[] account && account[2] == password)
                {
                    response.Add(new XElement("User", domain + "\\" + user));
                }
                else
                {
                    response.Add(new XElement("ErrorId", "bad-credentials"));
                }
            }
            Answer(context.Response, HttpStatusCode.OK, new XElement(root.Name, root.Attributes(), response).ToString());
        }

        private static void Answer(HttpListenerResponse response, HttpStatusCode status, string xml)
        {
            byte[] content = Encoding.UTF8.GetBytes(xml);
            response.StatusCode = (int)status;
            response.ContentType = "text/xml; charset=utf-8";
            response.ContentLength64 = content.Length;
            response.OutputStream.Write(content, 0, content.Length);
            response.Close();
        }

        private string[] Account(string user, string domain)
        {
            lock (accountsLock)
            {
                return File.ReadAllLines(accountsFile).Select(line => line.Split('\t')).FirstOrDefault(fields => fields.Length == 3
                    && string.Equals(fields[0], user, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(fields[1], domain, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Changes the password in the accounts file; null on success, else the DPErrorId.
        /// </summary>
        private string ChangePassword(string user, string domain, string oldPassword, string newPassword)
        {
            lock (accountsLock)
            {
                string[] account = Account(user, domain);
                if (account == null || account[2] != oldPassword)
                {
                    return "ChangePasswordErrorOldPasswordInvalid";
                }
                if (string.IsNullOrEmpty(newPassword))
                {
                    return "ChangePasswordErrorNewPasswordInvalid";
                }
                string[] lines = File.ReadAllLines(accountsFile);
                File.WriteAllLines(accountsFile, lines.Select(line => line.Split('\t').SequenceEqual(account)
                    ? string.Join("\t", account[0], account[1], newPassword) : line));
                return null;
            }
        }

        /// <summary>
        /// The request protocol's password encoding: two letters 'A'..'P' a byte, each byte chained
        /// by XOR to the one before it; the bytes are the UTF-16 units, low byte first.
        /// </summary>
        private static string Ctx1Decode(string encoded)
        {
            byte[] bytes = new byte[encoded.Length / 2];
            int previous = 0;
            for (int i = 0; i < bytes.Length; i++)
            {
                int acc = ((encoded[2 * i] - 'A') << 4) | (encoded[2 * i + 1] - 'A');
                bytes[i] = (byte)(acc ^ previous ^ 0xA5);
                previous = acc;
            }
            return Encoding.Unicode.GetString(bytes);
        }
    }
}
