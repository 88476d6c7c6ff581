/*
 * Command-line sign-in to a store. It gets a credentials manager for the URL and prompts for
 * credentials only when the manager holds none. With the flag, it also runs the change-password
 * dialog. It then posts a fixed XML body through the manager and prints the reply as UTF-8. Exit
 * code 2 means no arguments, 1 a cancelled dialog and 0 a printed reply.
 */
using System;
using System.Text;
using System.Windows.Forms;

using Dazzle.Credentials;
using Dazzle.Model;

namespace SignIn
{
    /// <summary>
    /// Signs in to a store and sends it one request: SignIn STORE_URL [--change-password]
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: SignIn STORE_URL [--change-password]");
                return 2;
            }
            Application.EnableVisualStyles();
            // A malformed or relative URL makes the Uri constructor throw, with no usage message.
            Uri store = new Uri(args[0]);
            ICredManager manager = CredManager.GetForStore("SignIn", "Example store", store,
                CredentialType.UserDomPassword | CredentialType.Integrated, CallType.Launch,
                ChangePasswordMethod.Proxy, store, true, false);

            // The && short-circuits, so the prompt appears only when the manager holds no
            // credential type.
            if (manager.CredentialType == CredentialType.None && manager.PromptUser() == CredChangeStatus.Cancelled)
            {
                return 1;
            }
            // Array.IndexOf searches every argument and gives -1 when the flag is absent.
            if (Array.IndexOf(args, "--change-password") >= 0 && manager.PromptForNewPassword() == CredChangeStatus.Cancelled)
            {
                return 1;
            }

            Request request = new Request(store.ToString())
            {
                StringContent = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Protocol version=\"1.0\">\n  <RequestAppData>\n<Credentials/>  </RequestAppData>\n</Protocol>\n"
            };
            Reply reply = manager.ProxyRequest(CallType.Post, request);
            Console.WriteLine(Encoding.UTF8.GetString(reply.Content));
            return 0;
        }
    }
}
