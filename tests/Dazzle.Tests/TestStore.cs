using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

using Dazzle;
using Dazzle.Credentials;
using Dazzle.Model;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dazzle.Tests
{
    /// <summary>
    /// The store-server stand-in on a free loopback port, its accounts file, and a temporary
    /// Config.CredSaveDir, shared by all tests.
    /// </summary>
    internal static class TestStore
    {
        internal static readonly string Dir = Path.Combine(Path.GetTempPath(), "dazzle-tests-" + Guid.NewGuid().ToString("N"));
        internal static readonly string Accounts = Path.Combine(Dir, "accounts.txt");
        internal static readonly Uri Url;
        private static readonly StoreServer.StoreServer server;
        private static int stores;

        static TestStore()
        {
            Directory.CreateDirectory(Dir);
            Config.CredSaveDir = Path.Combine(Dir, "creds");
            Environment.SetEnvironmentVariable("STORE_ACCOUNTS", Accounts);
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = new Uri("http://127.0.0.1:" + port + "/store/launch.xml");
            server = new StoreServer.StoreServer(port, Accounts);
            server.Start();
        }

        /// <summary>
        /// A new store ID, with its accounts file holding alice in EXAMPLE with password secret1.
        /// </summary>
        internal static string NewStore()
        {
            File.WriteAllText(Accounts, "alice\tEXAMPLE\tsecret1\n");
            return "store" + Interlocked.Increment(ref stores);
        }

        internal static ICredManager Manager(string store, Uri url = null, ChangePasswordMethod method = ChangePasswordMethod.Proxy, bool sso = false)
        {
            url = url ?? Url;
            return CredManager.GetForStore(store, store + " display", url, CredentialType.UserDomPassword | CredentialType.Integrated,
                CallType.Launch, method, new Uri(url, "/changepassword"), true, sso);
        }

        internal static void SignIn(ICredManager manager, string password = "secret1", bool saveUser = false, bool savePassword = false)
        {
            ((ISetPassword)manager).SetUserDomPass("alice", "EXAMPLE", new PasswordContainer(password), saveUser, savePassword);
        }

        internal static string Post(ICredManager manager, string url = null, string body = "<P><RequestData><Credentials/></RequestData></P>")
        {
            Reply reply = manager.ProxyRequest(CallType.Post, new Request(url ?? Url.ToString()) { StringContent = body });
            return System.Text.Encoding.UTF8.GetString(reply.Content);
        }

        /// <summary>
        /// Runs show on its own UI thread, then drives the dialog it opens (of type TForm) on that
        /// thread, and gives what show returned.
        /// </summary>
        internal static T WithDialog<TForm, T>(Func<T> show, Action<TForm> drive) where TForm : Form
        {
            T result = default;
            Exception error = null;
            Thread ui = new Thread(() =>
            {
                try { result = show(); }
                catch (Exception ex) { error = ex; }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            TForm form = null;
            for (int i = 0; i < 200 && (form == null || !form.IsHandleCreated); i++)
            {
                Thread.Sleep(50);
                form = Application.OpenForms.OfType<TForm>().FirstOrDefault();
            }
            Assert.NotNull(form);
            form.Invoke((MethodInvoker)(() => drive(form)));
            Assert.True(ui.Join(10000), "the dialog stayed open");
            if (error != null)
            {
                throw new Exception("dialog thread failed", error);
            }
            return result;
        }

        /// <summary>
        /// Types text into box at its caret, a character at a time, as a keyboard would.
        /// </summary>
        internal static void Type(TextBox box, string text, int at = -1)
        {
            foreach (char c in text)
            {
                int caret = at < 0 ? box.TextLength : at++;
                box.Text = box.Text.Insert(caret, c.ToString());
            }
        }
    }
}
