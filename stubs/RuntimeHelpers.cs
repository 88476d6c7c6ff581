// Stand-in for the runtime's System.Runtime.CompilerServices.RuntimeHelpers: under Mono 6.8
// ExecuteCodeWithGuaranteedCleanup runs neither delegate, so every password read from a
// SecureString came out empty. In namespace Dazzle.Credentials it wins over the framework's class.
using Framework = System.Runtime.CompilerServices.RuntimeHelpers;

namespace Dazzle.Credentials
{
    internal static class RuntimeHelpers
    {
        public static void PrepareConstrainedRegions()
        {
        }

        public static void ExecuteCodeWithGuaranteedCleanup(Framework.TryCode code, Framework.CleanupCode backoutCode, object userData)
        {
            bool exceptionThrown = true;
            try
            {
                code(userData);
                exceptionThrown = false;
            }
            finally
            {
                backoutCode(userData, exceptionThrown);
            }
        }
    }
}
