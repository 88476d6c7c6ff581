/*
 * Posts requests through the manager's ProxyRequest to the store server and checks the reply. The
 * server decodes explicit credentials and matches them against the accounts file. A wrong password
 * or missing credentials change the reply, and integrated credentials come back as the machine's
 * user. A .jsp URL is form-encoded, and a file URL is answered from the file itself.
 */
using System;
using System.IO;

using Dazzle.Credentials;
using Dazzle.Model;
using Xunit;

namespace Dazzle.Tests
{
    /// <summary>
    /// Requests to the store's server with the credentials put in.
    /// </summary>
    public class ProxyRequestTests
    {
        [Fact]
        public void ExplicitCredentialsAreSentCtx1EncodedAndAccepted()
        {
            ICredManager manager = TestStore.Manager(TestStore.NewStore());
            TestStore.SignIn(manager);
            Assert.Contains("<User>EXAMPLE\\alice</User>", TestStore.Post(manager));
        }

        [Fact]
        public void AWrongPasswordIsRefused()
        {
            ICredManager manager = TestStore.Manager(TestStore.NewStore());
            TestStore.SignIn(manager, "secret2");
            // The accounts file holds secret1, so the server answers bad-credentials.
            Assert.Contains("<ErrorId>bad-credentials</ErrorId>", TestStore.Post(manager));
        }

        [Fact]
        public void IntegratedCredentialsSignInAsTheMachinesUser()
        {
            ICredManager manager = TestStore.Manager(TestStore.NewStore());
            ((ISetPassword)manager).SetUseIntegrated(false);
            Assert.Equal(CredentialType.Integrated, manager.CredentialType);
            // With no user and no password the server names the machine's user, so only the part
            // after the backslash is checked.
            Assert.Contains("\\" + Environment.UserName + "</User>", TestStore.Post(manager));
        }

        [Fact]
        public void ARequestWithoutCredentialsGoesOutAsItIs()
        {
            ICredManager manager = TestStore.Manager(TestStore.NewStore());
            TestStore.SignIn(manager);
            string reply = TestStore.Post(manager, body: "<P version=\"1.0\"><RequestPing /></P>");
            Assert.Contains("<ResponsePing />", reply);
            // The body has no Credentials element, so the manager adds none and the server's reply
            // names no user.
            Assert.DoesNotContain("User", reply);
        }

        [Fact]
        public void AJspUrlGetsTheFormEncoding()
        {
            ICredManager manager = TestStore.Manager(TestStore.NewStore());
            TestStore.SignIn(manager);
            string reply = TestStore.Post(manager, new Uri(TestStore.Url, "/store/launch.jsp").ToString(),
                "<P version=\"1.0\"><RequestData><Name>a+b &amp; c=100%</Name><Credentials/></RequestData></P>");
            Assert.Contains("<User>EXAMPLE\\alice</User>", reply);
        }

        [Fact]
        public void AFileStoreAnswersFromTheFile()
        {
            string file = Path.Combine(TestStore.Dir, "reply.xml");
            File.WriteAllText(file, "<P><ResponseData /></P>");
            Uri url = new Uri(file);
            using (ICredManager manager = TestStore.Manager(TestStore.NewStore(), url))
            {
                // The reply is the file's exact text, with no server involved.
                Assert.Equal("<P><ResponseData /></P>", TestStore.Post(manager, url.ToString()));
            }
        }
    }
}
