/*
 * Drives the credential manager's single sign-on path through the store server. The signed-on user
 * comes from three environment variables. When they are absent the manager throws, switches to the
 * fallback mode and accepts explicit credentials until a scrub lifts it. A smart-card request is
 * posted as given, and the server's reply or HTTP error comes back to the caller.
 */
using System;
using System.Text;

using Dazzle.Credentials;
using Dazzle.ProtocolTransition.CSP;
using Xunit;

namespace Dazzle.Tests
{
    /// <summary>
    /// Single sign-on and smart-card requests through the authentication manager.
    /// </summary>
    public class AuthManagerTests
    {
        /// <summary>
        /// Sets the AUTHMAN_SSO variables whose values the test expects the single sign-on manager
        /// to send; passing nulls deletes them again, which later tests depend on.
        /// </summary>
        private static void SignedOnUser(string user, string domain, string password)
        {
            Environment.SetEnvironmentVariable("AUTHMAN_SSO_USER", user);
            Environment.SetEnvironmentVariable("AUTHMAN_SSO_DOMAIN", domain);
            Environment.SetEnvironmentVariable("AUTHMAN_SSO_PASSWORD", password);
        }

        [Fact]
        public void SingleSignOnSendsTheSignedOnUsersCredentials()
        {
            ICredManager manager = TestStore.Manager(TestStore.NewStore(), sso: true);
            SignedOnUser("alice", "EXAMPLE", "secret1");
            try
            {
                Assert.Contains("<User>EXAMPLE\\alice</User>", TestStore.Post(manager));
            }
            finally
            {
                SignedOnUser(null, null, null);
            }
        }

        [Fact]
        public void WhereSingleSignOnIsNotOfferedTheManagerFallsBack()
        {
            ICredManager manager = TestStore.Manager(TestStore.NewStore(), sso: true);
            // No variables are set here, so sign-on is not offered: the exception says so and the
            // manager drops to the fallback mode.
            PnaSSOnException error = Assert.Throws<PnaSSOnException>(() => TestStore.Post(manager));
            Assert.True(error.SSONNotOffered);
            Assert.Equal(SSOMode.FallbackAfterAuthManFailure, manager.SSOMode);

            TestStore.SignIn(manager);
            Assert.Contains("<User>EXAMPLE\\alice</User>", TestStore.Post(manager));

            // Scrubbing the explicit credentials returns the manager to taking them from single
            // sign-on.
            manager.ScrubCredentials(false, false);
            Assert.Equal(SSOMode.CredsFromAuthMan, manager.SSOMode);
        }

        [Fact]
        public void ASmartCardRequestGivesTheServersReply()
        {
            string reply = CredManager.SmartcardSendAndReceiver(TestStore.Url, new StringBuilder("<P><RequestCard /></P>"));
            Assert.Contains("<ResponseCard />", reply);

            // The server cannot parse this body as XML and answers 400, which must show up in the
            // exception's message.
            Exception error = Assert.Throws<Exception>(() => CredManager.SmartcardSendAndReceiver(TestStore.Url, new StringBuilder("not xml")));
            Assert.Contains("400", error.Message);
        }
    }
}
