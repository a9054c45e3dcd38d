/*
 * Checks that AutoStart.Set(true) writes the current user's Run value as the quoted exe path plus
 * --autostart and sets Config.Current.AutoStart, and that Disable clears both. It belongs to the
 * Config collection because it touches the shared config and the real Run key.
 */
using Microsoft.Win32;
using Xunit;

namespace SydaLor.Tests
{
    [Collection("Config")]
    public class AutoStartTests
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        [Fact]
        public void Set_true_writes_the_exe_with_autostart_and_Disable_removes_it()
        {
            AppPaths.Init();
            // A real entry of a developer's machine is put back afterwards.
            object before;
            // CreateSubKey opens the Run key, creating it if missing, so the prior value can be
            // read on any machine.
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey)) before = key.GetValue("SydaLor");
            try
            {
                Assert.True(AutoStart.Set(true));
                Assert.True(AutoStart.IsEnabled());
                Assert.True(Config.Current.AutoStart);
                using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
                    Assert.Equal("\"" + AppPaths.ExePath + "\" --autostart", key.GetValue("SydaLor"));

                AutoStart.Disable();
                Assert.False(AutoStart.IsEnabled());
                Assert.False(Config.Current.AutoStart);
            }
            finally
            {
                if (before != null)
                    using (var key = Registry.CurrentUser.CreateSubKey(RunKey)) key.SetValue("SydaLor", before);
            }
        }
    }
}
