/*
 * Runs the screen self tests: ScreenSelfTest.Run must return 0 and leave a test-screen report in
 * the log folder. The VerifyScreenResolution report must contain PASS and neither FAIL nor the
 * exception marker.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SydaLor.Tests
{
    public class ScreenTests
    {
        [Fact]
        public void TestScreen_RunsWithoutFailuresAndWritesReport()
        {
            AppPaths.Init();
            // The two-second margin keeps a report from this run whose file time rounds down.
            var start = DateTime.Now.AddSeconds(-2);

            Assert.Equal(0, ScreenSelfTest.Run());
            Assert.Contains(Directory.GetFiles(AppPaths.LogDir, "test-screen-*.txt"),
                f => File.GetLastWriteTime(f) >= start);
        }

        [Fact]
        public void ProbeScreen_VerifyScreenResolutionReportsNoFail()
        {
            var report = SelfTest.VerifyScreenResolution();

            Assert.Contains("PASS", report);
            Assert.DoesNotContain("FAIL", report);
            Assert.DoesNotContain("异常", report);
        }
    }
}
