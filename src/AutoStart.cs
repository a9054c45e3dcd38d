using System;
using Microsoft.Win32;

namespace SydaLor
{
    /// <summary>
    /// 开机自启：当前用户的 Run 键下写一条「"exe 路径" --autostart」。
    /// 失败只记日志、通过返回值体现，绝不抛出。
    /// </summary>
    internal static class AutoStart
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "SydaLor";

        /// <summary>True when the Run value exists and names this exe (case-insensitive).</summary>
        public static bool IsEnabled()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RunKey, false))
                {
                    var cmd = key?.GetValue(ValueName) as string;
                    return cmd != null && cmd.IndexOf(AppPaths.ExePath, StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch (Exception ex)
            {
                Log.Error("读取开机自启状态失败", ex);
                return false;
            }
        }

        /// <summary>
        /// Writes or removes the Run value and returns the state actually reached, which is also
        /// recorded in <c>Config.Current.AutoStart</c>.
        /// </summary>
        public static bool Set(bool enable)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (enable) key.SetValue(ValueName, "\"" + AppPaths.ExePath + "\" --autostart");
                    else key.DeleteValue(ValueName, false);
                }
                Log.Info(enable ? "已写入开机自启：" + AppPaths.ExePath : "已清除开机自启");
            }
            catch (Exception ex)
            {
                Log.Error(enable ? "写入开机自启失败" : "清除开机自启失败", ex);
            }
            bool now = IsEnabled();
            Config.Current.AutoStart = now;
            return now;
        }

        /// <summary>Removes the Run value (tray item「退出并清除自启」).</summary>
        public static void Disable()
        {
            Set(false);
        }
    }
}
