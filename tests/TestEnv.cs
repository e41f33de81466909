using System;
using System.IO;

namespace LiteGet.Tests
{
    /// <summary>
    /// Every test writes its settings, report state and logs under one throw-away folder instead of
    /// the user's: Mono reads the application-data folder from XDG_CONFIG_HOME on each call.
    /// </summary>
    internal static class TestEnv
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "bd-tests-" + Guid.NewGuid().ToString("N"));

        public static void Init()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        }

        public static string NewDir()
        {
            Init();
            string d = Path.Combine(Root, Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }
    }
}
