/*
 * Creates one WebView2 environment on the app's user data folder, gives that same environment to
 * every caller, and records the runtime version once.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace SydaLor
{
    /// <summary>
    /// Hosts the single shared CoreWebView2Environment.
    /// </summary>
    internal static class WebViewHost
    {
        private static readonly object Gate = new object();
        private static Task<CoreWebView2Environment> _task;

        /// <summary>
        /// WebView2 运行时版本串，创建环境后填。
        /// 空 = 尚未读取。
        /// </summary>
        public static string RuntimeVersion { get; private set; } = "";

        public static Task<CoreWebView2Environment> GetEnvironmentAsync()
        {
            lock (Gate)
            {
                // The lock makes sure CreateAsync starts only once even with concurrent callers,
                // and the cached task is returned whatever its outcome.
                if (_task != null) return _task;
                Log.Info("创建共享 WebView2 环境，UserData = " + AppPaths.UserDataDir);
                _task = CoreWebView2Environment.CreateAsync(null, AppPaths.UserDataDir);
                return _task;
            }
        }

        /// <summary>读出 runtime 版本并记日志（只记录一次）。</summary>
        public static void CaptureRuntimeVersion(CoreWebView2Environment env)
        {
            try
            {
                // A null environment is ignored, and once a version is stored, later calls change
                // nothing.
                if (env == null || !string.IsNullOrEmpty(RuntimeVersion)) return;
                RuntimeVersion = env.BrowserVersionString;
                Log.Info("WebView2 运行时版本 = " + RuntimeVersion);
            }
            catch (Exception ex)
            {
                Log.Warn("读取 WebView2 运行时版本失败：" + ex.Message);
            }
        }
    }
}
