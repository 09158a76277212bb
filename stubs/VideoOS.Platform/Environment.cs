// Stand-in for the VideoOS.Platform SDK, which no registry serves here.
namespace VideoOS.Platform.SDK
{
    public static class Environment
    {
        /// <summary>
        /// The SDK's set-up; the stand-in has nothing to set up.
        /// </summary>
        public static void Initialize()
        {
        }
    }
}
