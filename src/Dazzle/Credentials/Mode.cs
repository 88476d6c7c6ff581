/*
 * Holds a single process-wide mutable static flag, false until some code sets it.
 */
namespace Dazzle.Credentials
{
    public static class Mode
    {
        public static bool LauncherMode = false;

    }
}
