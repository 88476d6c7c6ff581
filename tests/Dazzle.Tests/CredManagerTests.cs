/*
 * Checks the static registry of credential managers. GetForStore keeps one manager per store, call
 * type and URL, refuses a None credential type, and forgets a manager once it is disposed.
 * HasAnyCreds tells volatile credentials from saved ones, and ResetUseOfSSO lifts only the single
 * sign-on fallback.
 */
using System;

using Dazzle.Credentials;
using Dazzle.Model;
using Xunit;

namespace Dazzle.Tests
{
    /// <summary>
    /// One credential manager per store and call type.
    /// </summary>
    public class CredManagerTests
    {
        [Fact]
        public void GetForStoreKeepsOneManagerPerStoreAndCallType()
        {
            string store = TestStore.NewStore();
            ICredManager launch = TestStore.Manager(store);
            Assert.IsType<PNACredManager>(launch);
            Assert.Same(launch, TestStore.Manager(store));
            // For this store the test expects no manager for a Menu call, and a request with
            // CredentialType.None for a new store to throw.
            Assert.Null(CredManager.GetForStore(store, "", TestStore.Url, CredentialType.UserDomPassword, CallType.Menu));
            Assert.Throws<Exception>(() => CredManager.GetForStore(TestStore.NewStore(), "", TestStore.Url, CredentialType.None, CallType.Launch));

            // Same store with a different URL gives a new manager, which is then kept for that
            // URL.
            ICredManager moved = TestStore.Manager(store, new Uri("http://localhost:1/store/launch.xml"));
            Assert.NotSame(launch, moved);
            Assert.Same(moved, TestStore.Manager(store, new Uri("http://localhost:1/store/launch.xml")));

            // Disposing removes the manager from the registry, so asking again builds a new one.
            moved.Dispose();
            Assert.NotSame(moved, TestStore.Manager(store));
        }

        [Fact]
        public void HasAnyCredsCountsVolatileOnesAndFlushAllCredsScrubsThem()
        {
            // Managers from earlier tests live on in the static registry, so all are flushed
            // first.
            CredManager.FlushAllCreds();
            Assert.False(CredManager.HasAnyCreds(false));

            ICredManager typed = TestStore.Manager(TestStore.NewStore());
            TestStore.SignIn(typed);
            ICredManager saved = TestStore.Manager(TestStore.NewStore());
            TestStore.SignIn(saved, saveUser: true, savePassword: true);
            // The true argument counts only volatile credentials: once the typed ones are scrubbed
            // it gives false, while the saved ones still make the false argument give true.
            Assert.True(CredManager.HasAnyCreds(true));

            typed.ScrubCredentials(false, false);
            Assert.Equal(CredentialType.None, typed.CredentialType);
            Assert.False(CredManager.HasAnyCreds(true));
            Assert.True(CredManager.HasAnyCreds(false));

            CredManager.FlushAllCreds();
            Assert.False(CredManager.HasAnyCreds(false));
        }

        [Fact]
        public void ResetUseOfSSOOnlyLiftsTheFallback()
        {
            ICredManager sso = TestStore.Manager(TestStore.NewStore(), sso: true);
            ICredManager explicitCreds = TestStore.Manager(TestStore.NewStore());
            Assert.Equal(SSOMode.CredsFromAuthMan, sso.SSOMode);
            Assert.Equal(SSOMode.CredsFromSSP, explicitCreds.SSOMode);

            // Sets the fallback mode directly, as a failed sign-on would; the reset must restore
            // CredsFromAuthMan and leave the CredsFromSSP manager alone.
            sso.SSOMode = SSOMode.FallbackAfterAuthManFailure;
            CredManager.ResetUseOfSSO();
            Assert.Equal(SSOMode.CredsFromAuthMan, sso.SSOMode);
            Assert.Equal(SSOMode.CredsFromSSP, explicitCreds.SSOMode);
        }
    }
}
