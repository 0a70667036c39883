// Stand-in helper for Linux builds: the folder that holds the state of all Windows stand-ins
// (registry, Store packages, services); WINDOWS_STANDIN, else ~/.windows-standin, read on every call.
namespace WindowsStandIns;

internal static class StandInFolder
{
    public static string Root
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("WINDOWS_STANDIN");
            if (!string.IsNullOrEmpty(env)) return env;
            var home = Environment.GetEnvironmentVariable("HOME") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(home, ".windows-standin");
        }
    }
}
