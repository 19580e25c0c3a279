// Stand-in for Vapok's common library: the manager that queues a mod's startup splash.
namespace Vapok.Common.Managers.Splash
{
    public static class ModSplashManager
    {
        public static int Queued;
        public static void CheckAndQueueStartupSplashes() { Queued++; }
    }
}
