/*
 * Runs the program's self-test, UI-test and diagnostics entry points in-process and expects exit
 * code 0 from each; the self-test must also leave its log file behind, and diagnostics must print
 * the settings path.
 */
using System;
using System.IO;
using Xunit;

namespace LiteGet.Tests
{
    public class SelfTestTests
    {
        [Fact]
        public void SelfTestPassesEveryCheck()
        {
            TestEnv.Init();
            Assert.Equal(0, SelfTest.Run(new[] { "--selftest" }));
            Assert.True(File.Exists(SelfTest.LogPath));
        }

        [Fact]
        public void UiTestPassesEveryCheck()
        {
            TestEnv.Init();
            Assert.Equal(0, SelfTest.UiTest(new[] { "--uitest" }));
        }

        [Fact]
        public void DiagNamesTheSettingsFile()
        {
            TestEnv.Init();
            TextWriter old = Console.Out;
            var w = new StringWriter();
            Console.SetOut(w);
            // Console.Out is put back in finally, so it is restored even if Diag throws.
            try { Assert.Equal(0, SelfTest.Diag()); }
            finally { Console.SetOut(old); }
            Assert.Contains(Settings.FilePath, w.ToString());
        }
    }
}
