/*
 * Starts the desktop card process. OnStartup resolves paths next to the exe through AppPaths,
 * opens the log there and installs exception handlers. It then checks that the WebView2 files were
 * unpacked beside the exe. After that it handles --quit, detects diagnostic flags, claims or
 * defers to a running instance, loads Config, and builds MainWindow and TrayService, wiring login
 * events and pipe listeners. The _started flag is set only after that setup succeeds, and it
 * switches unhandled UI exceptions from fatal to log-only. Any diagnostic flag skips instance
 * handling and listeners, and startup ends by running one SelfTest routine.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace SydaLor
{
    /// <summary>
    /// 进程入口。启动时把全部关键步骤写进运行日志；任何未处理异常也会落盘。
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Null until construction succeeds.
        /// </summary>
        private MainWindow _main;
        /// <summary>
        /// Null until construction succeeds, so OnExit must null-check it when startup ended early.
        /// </summary>
        private TrayService _tray;

        /// <summary>进程是否已经进入正常运行（启动期 / 运行期）。</summary>
        private bool _started;

        /// <summary>
        /// Order matters: paths come first, then the log (which needs BaseDir), then exception
        /// hooks. Only then does any step run that could fail.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // ---- 运行期完整性自检：太早退出 → 日志文件一个都没有 → 极难排查 ----
            // 根因就是「直接在压缩包预览窗口里双击」：Windows 只会把 exe 单独解压到
            // %TEMP% 跑，DLL / 资源文件并不在那个目录，于是还没写下第一行日志就崩了。
            AppPaths.Init();
            // 日志路径指向 exe 同目录；先把日志初始化好，目录可写是它唯一的前提。
            Log.Init(AppPaths.BaseDir);
            Log.Info("=== 知派课表桌面小组件 v1.0.0 启动 ===");
            Log.Info("exe = " + AppPaths.ExePath);
            // Hooked before the dependency check, so a crash from this point on is logged and,
            // while _started is false, reported through Fatal.
            HookExceptions();

            string missing;
            bool isTempRun;
            // The check runs before any WebView2 type is touched, so a half-unpacked folder gets a
            // readable message instead of a load failure.
            if (!AppPaths.DependenciesPresent(out missing, out isTempRun))
            {
                Log.Error("依赖缺失：" + missing + "（临时目录运行=" + isTempRun + "），终止启动");
                Fatal(AppPaths.MissingDependencyMessage(missing));
                return; // Fatal 内部会 Exit
            }
            // Running from a temp folder with every file present is allowed and only logged.
            if (isTempRun) Log.Warn("检测到从临时目录运行：" + AppPaths.BaseDir);

            // ---- --quit：通知正在运行的实例优雅退出，本进程随即退出 ----
            if (HasArg(e.Args, "--quit"))
            {
                // The return value only decides which log text is written; this process exits with
                // 0 either way.
                bool signaled = SingleInstance.SignalQuit();
                Log.Info("--quit：优雅退出信号" + (signaled ? "已送达" : "未送达（没有在跑的实例）"));
                // Shutdown does not stop OnStartup, so the return below is what keeps the rest of
                // startup from running.
                Shutdown(0);
                return;
            }

            bool autoStartLaunch = HasArg(e.Args, "--autostart");

            // 自检 / 探针开关整族。任何一个在场就直接起主窗、不做单实例抢占；
            // 否则测试会和手头正在用的实例撞车。
            bool selfTest = HasArg(e.Args, "--selftest");
            bool selfTestSettings = HasArg(e.Args, "--selftest-settings");
            bool selfTestQr = HasArg(e.Args, "--selftest-qr");
            bool selfTestInput = HasArg(e.Args, "--selftest-input");
            bool selfTestLook = HasArg(e.Args, "--selftest-look");
            bool probeToday = HasArg(e.Args, "--probe-today");
            bool probeWeek = HasArg(e.Args, "--probe-week");
            bool testWeek = HasArg(e.Args, "--test-week");
            bool probeGap = HasArg(e.Args, "--probe-gap");
            bool probeOrder = HasArg(e.Args, "--probe-order");
            bool strikeShot = HasArg(e.Args, "--strike-shot");
            bool probeScreen = HasArg(e.Args, "--probe-screen");
            bool testScreen = HasArg(e.Args, "--test-screen");
            bool probeClick = HasArg(e.Args, "--probe-click");
            bool testGuard = HasArg(e.Args, "--test-guard");
            bool testBrand = HasArg(e.Args, "--test-brand");
            bool probeWindows = HasArg(e.Args, "--probe-windows");
            bool probeLook = HasArg(e.Args, "--probe-look");
            bool testGlass = HasArg(e.Args, "--test-glass");
            bool testHide = HasArg(e.Args, "--test-hide");
            bool testReveal = HasArg(e.Args, "--test-reveal");
            bool probeLoginAcct = HasArg(e.Args, "--probe-login-acct");
            //   --shot              自检时是否截图。
            bool shot = HasArg(e.Args, "--shot");
            // The --shot flag is left out on purpose of what counts as a diagnostic run. It only
            // changes how the chosen self-test behaves, so "--shot" alone starts a normal
            // instance.
            bool anySelfTest = selfTest || selfTestSettings || selfTestQr || selfTestInput
                               || selfTestLook || probeToday || probeWeek || testWeek || probeGap || probeOrder
                               || strikeShot
                               || probeScreen || testScreen || probeClick || testGuard || testBrand
                               || probeWindows || probeLook || testGlass
                               || testHide || testReveal || probeLoginAcct;
            // Set before instance handling and window creation, so code built below can already
            // read it.
            SelfTest.Active = anySelfTest;

            if (autoStartLaunch) Log.Info("启动来源：开机自启");

            // ---- 单实例：先抢坑位 → 自检到健康运行实例 → 接管僵死残留 → 真首开 ----
            AcquireResult acquired = anySelfTest ? AcquireResult.First : SingleInstance.TryAcquireFirst();
            // A second normal launch does not run. It pings the live instance, whose BeginListen
            // callback opens the settings window, and then leaves with code 0.
            if (acquired == AcquireResult.BlockedByExisting)
            {
                Log.Info("检测到已有实例，通知其打开设置小窗后退出");
                SingleInstance.SignalExisting();
                Shutdown(0);
                return;
            }
            // TookOverStale goes on exactly like First; it only adds a warning.
            if (acquired == AcquireResult.TookOverStale)
                Log.Warn("上一个实例已僵死（占着互斥体但无界面），本进程已接管运行");

            // ---- 加载配置 ----
            Config.Load();

            // ---- 创建主窗口 + 托盘 ----
            try
            {
                // Both are created inside the try so that a constructor failure, such as a missing
                // WebView2 runtime, ends in Fatal rather than a silent exit.
                _main = new MainWindow();
                _tray = new TrayService(_main);

                // Diagnostic runs get no login handlers, so a probe is never interrupted by the
                // settings window popping up.
                if (!anySelfTest)
                {
                    // 卡片报告未登录时把登录窗口推到用户眼前，否则卡片会无声无息地停在白板上。
                    _main.LoginRequired += () =>
                    {
                        try
                        {
                            Log.Info("卡片未登录 → 自动弹出登录窗口");
                            _tray.OpenSettings();
                            // The balloon follows OpenSettings; if OpenSettings throws, the catch
                            // skips it and only logs.
                            _tray.Balloon("知派课表", "还没登录：双击托盘图标或扫描窗口里的二维码即可登录。");
                        }
                        catch (Exception ex) { Log.Error("自动打开登录窗口失败", ex); }
                    };
                    _main.LoggedIn += () =>
                    {
                        // Errors here are logged and swallowed, so a failure in the tray cannot
                        // break the login flow.
                        try { _tray.DismissSettingsForLogin(); }
                        catch (Exception ex) { Log.Error("收起登录窗口失败", ex); }
                    };
                }

                // The handlers above are attached before Show and before HideForLogin.
                _main.Show();

                if (!anySelfTest)
                {
                    Log.Info("启动时先收起卡片，待鉴权探针确认已登录后自动显示");
                    // In a normal run the card starts hidden and is left for MainWindow to reveal
                    // once it is logged in.
                    _main.HideForLogin();
                }
                // Checked after HideForLogin, so a user who turned the card off keeps it hidden
                // even after login.
                if (!Config.Current.CardVisible)
                {
                    _main.HideCard();
                }

                // Self-test runs do not listen, so a second launch or --quit reaches the real one.
                // 后续启动 → 命名管道有人接 → 把设置窗口带到前台
                if (!anySelfTest) SingleInstance.BeginListen(() =>
                {
                    // The listener callback only queues work onto the UI dispatcher; the tray
                    // window is opened on that thread.
                    Dispatcher.BeginInvoke(new Action(() => _tray.OpenSettings()));
                });
                // 收到 --quit → 把自己优雅地收掉
                if (!anySelfTest) SingleInstance.BeginQuitListen(() =>
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // If the graceful path throws, the process is killed with code 0, so a
                        // --quit request never leaves it running.
                        try { _tray.QuitExternal(); }
                        catch (Exception ex) { Log.Error("优雅退出失败", ex); Environment.Exit(0); }
                    }));
                });
            }
            catch (Exception ex)
            {
                // This also covers failures in the pipe listeners above. Fatal exits the process,
                // so the return is only reached if Exit does not end it.
                Log.Error("启动失败", ex);
                Fatal("知派课表启动失败：\n\n" + Describe(ex) +
                      "\n\n如为首次使用，请确认已把压缩包完整解压到文件夹后再运行。" +
                      "\n\n当前运行目录：\n" + AppPaths.BaseDir);
                return;
            }

            // From here on, unhandled UI exceptions are logged and swallowed instead of ending the
            // process.
            _started = true;
            Log.Info("启动完成");

            // Only the first matching flag in this chain runs. For example, "--probe-week
            // --test-hide" runs RunProbeWeek and nothing else.
            if (selfTest)
            {
                SelfTest.Run(this, _main, shot);
                return;
            }

            if (selfTestSettings)
            {
                SelfTest.RunSettings(this, _tray, shot);
                return;
            }

            if (selfTestQr)
            {
                SelfTest.RunQrLogin(this, _tray, _main, shot);
                return;
            }

            if (selfTestInput)
            {
                SelfTest.RunInput(this, _tray, _main, shot);
                return;
            }

            if (selfTestLook)
            {
                SelfTest.RunLook(this, _tray, _main, shot);
                return;
            }

            if (probeToday)
            {
                SelfTest.RunProbeToday(_main);
                return;
            }

            if (probeWeek)
            {
                SelfTest.RunProbeWeek(_main);
                return;
            }

            if (testWeek)
            {
                SelfTest.RunTestWeek(_main);
                return;
            }

            if (probeGap)
            {
                SelfTest.RunProbeGap(_main);
                return;
            }

            if (probeOrder)
            {
                SelfTest.RunProbeOrder(_main);
                return;
            }

            if (strikeShot)
            {
                SelfTest.RunStrikeShot(_main);
                return;
            }

            if (probeScreen)
            {
                SelfTest.RunProbeScreen(this);
                return;
            }

            if (testScreen)
            {
                SelfTest.RunTestScreen(this);
                return;
            }

            if (probeClick)
            {
                SelfTest.RunProbeClick(_main);
                return;
            }

            if (testGuard)
            {
                SelfTest.RunTestGuard(_main);
                return;
            }

            if (testBrand)
            {
                SelfTest.RunTestBrand(this);
                return;
            }

            if (probeWindows)
            {
                SelfTest.RunProbeWindows(this);
                return;
            }

            if (probeLook)
            {
                SelfTest.RunProbeLook(this, _tray, shot);
                return;
            }

            if (testGlass)
            {
                SelfTest.RunTestGlass(this);
                return;
            }

            if (testHide)
            {
                SelfTest.RunTestHide(_main);
                return;
            }

            if (testReveal)
            {
                SelfTest.RunTestReveal(_main);
                return;
            }

            if (probeLoginAcct)
            {
                SelfTest.RunProbeLoginAcct(this, _tray, _main, shot);
                return;
            }
        }

        /// <summary>
        /// Runs on every normal shutdown path, including the --quit and second-instance exits with
        /// code 0. Fatal uses Environment.Exit, so it does not go through here.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            Log.Info("=== 退出，ExitCode=" + e.ApplicationExitCode + " ===");
            // A Dispose failure is swallowed so that shutdown and the exit log line still
            // complete.
            try { if (_tray != null) _tray.Dispose(); } catch { }
            base.OnExit(e);
        }

        /// <summary>
        /// 启动阶段的致命错误：弹一个用户看得见的提示再退，绝不留「点了没反应」的幽灵进程。
        /// </summary>
        private static void Fatal(string message)
        {
            // If the message box cannot be shown, the process still exits. There is no way back to
            // the caller.
            try
            {
                MessageBox.Show(message, "知派课表 - 启动失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch { }
            try { Log.Info("启动阶段致命错误，进程退出"); } catch { }
            // Exit code 1 lets a launcher tell a startup failure apart from the 0 used for --quit
            // and second-instance exits.
            Environment.Exit(1);
        }

        /// <summary>兜底所有未捕获异常：记日志；启动期内的 UI 线程异常弹窗后退出进程。</summary>
        private void HookExceptions()
        {
            DispatcherUnhandledException += (s, a) =>
            {
                Log.Error("UI 线程未处理异常", a.Exception);
                if (!_started)
                {
                    // Marked handled before Fatal, so WPF does not also crash with its own dialog.
                    // The user sees one message and then the process exits with 1.
                    a.Handled = true;
                    Fatal("知派课表启动失败：\n\n" + Describe(a.Exception) + "\n\n当前运行目录：\n" + AppPaths.BaseDir);
                    return;
                }
                // After startup, every UI-thread exception is logged and the process keeps
                // running.
                a.Handled = true;   // 运行后的异常只记日志，进程继续运行
            };
            // This handler can only log. The runtime still ends the process after an
            // AppDomain-level unhandled exception.
            AppDomain.CurrentDomain.UnhandledException += (s, a) =>
                Log.Error("AppDomain 未处理异常", a.ExceptionObject as Exception);
            TaskScheduler.UnobservedTaskException += (s, a) =>
            {
                Log.Error("未观察的任务异常", a.Exception);
                // Marks the exception observed after logging, so it does not escalate when the
                // faulted task is finalized.
                a.SetObserved();
            };
        }

        /// <summary>
        /// Builds the exception and its inner chain, up to five levels, for the message box. For
        /// example, a TargetInvocationException wrapping a FileNotFoundException gives
        /// "TargetInvocationException：… " and then a line "→ FileNotFoundException：…".
        /// </summary>
        private static string Describe(Exception ex)
        {
            if (ex == null) return "(无异常信息)";
            var sb = new System.Text.StringBuilder();
            int depth = 0;
            while (ex != null && depth < 5)
            {
                sb.Append(depth == 0 ? "" : "→ ");
                sb.Append(ex.GetType().Name).Append("：").Append(ex.Message).Append('\n');
                ex = ex.InnerException;
                depth++;
            }
            // Only the trailing newline from the last level is trimmed.
            return sb.ToString().TrimEnd('\n');
        }

        /// <summary>
        /// Match is exact apart from case, so "--SelfTest" matches "--selftest", while
        /// "--selftest=1" and "--selftest-qr" do not match each other. A null array yields false.
        /// </summary>
        private static bool HasArg(string[] args, string name)
        {
            if (args == null) return false;
            foreach (var a in args)
                if (string.Equals(a, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }

    /// <summary>
    /// 安装目录在 exe 旁边（不放 %AppData%），把 Edge 的 WebView2 缓存也留在程序目录里，
    /// 整个文件夹拷到别处 / U 盘仍然能开，登录态随文件夹走。
    /// </summary>
    internal static class AppPaths
    {
        /// <summary>当前加载的 exe 绝对路径（带文件名）。</summary>
        public static string ExePath { get; private set; }

        /// <summary>取自 <c>exe</c> 的目录（含 3 个 WebView2 程序集 + 本体），用于判定依赖是否随包解压。</summary>
        public static string BaseDir { get; private set; }

        /// <summary>
        /// These three, like ExePath and BaseDir, stay null until Init runs, so nothing may read
        /// them earlier.
        /// </summary>
        public static string ConfigPath { get; private set; }
        public static string UserDataDir { get; private set; }
        public static string LogDir { get; private set; }

        /// <summary>
        /// Only computes paths; no folder or file is created here.
        /// </summary>
        public static void Init()
        {
            try
            {
                // If GetEntryAssembly returns null, the resulting exception lands in the catch,
                // which uses the fallback name in the AppDomain base directory.
                ExePath = System.Reflection.Assembly.GetEntryAssembly().Location;
            }
            catch
            {
                ExePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SydaLor.exe");
            }
            // An empty Location gets the same fallback.
            if (string.IsNullOrEmpty(ExePath)) ExePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SydaLor.exe");

            BaseDir = System.IO.Path.GetDirectoryName(ExePath);
            // If GetDirectoryName yields null or empty (a root path), the AppDomain base directory
            // is used instead.
            if (string.IsNullOrEmpty(BaseDir)) BaseDir = AppDomain.CurrentDomain.BaseDirectory;

            // Config, WebView2 user data and logs all sit under BaseDir, so moving the folder
            // takes them along.
            ConfigPath = System.IO.Path.Combine(BaseDir, "config.json");
            UserDataDir = System.IO.Path.Combine(BaseDir, "UserData");
            LogDir = System.IO.Path.Combine(BaseDir, "logs");
        }

        /// <summary>
        /// 检查 WebView2 运行时依赖（与 exe 同目录没有 Microsoft.Web.WebView2.*.dll、且没有 runtimes\win-x64\
        /// native\WebView2Loader.dll 就是「压缩包预览窗口里双击」导致依赖没解压）。
        /// </summary>
        /// <param name="missing">缺失文件的友好名，缺失时非空。</param>
        /// <param name="isTempRun">是否从 %TEMP% 等临时目录启动。</param>
        /// <returns><c>true</c> 表示依赖齐全（或无法确定时保守放行）。</returns>
        public static bool DependenciesPresent(out string missing, out bool isTempRun)
        {
            // Both out values are assigned before the try, so callers get defined values even on
            // the exception path.
            missing = "";
            isTempRun = false;
            try
            {
                // Either substring marks a temp run. For example,
                // C:\Users\x\AppData\Local\Temp\abc matches both, and D:\Temp\app matches the
                // second only.
                isTempRun = BaseDir.IndexOf(@"\AppData\Local\Temp\", StringComparison.OrdinalIgnoreCase) >= 0
                            || BaseDir.IndexOf(@"\Temp\", StringComparison.OrdinalIgnoreCase) >= 0;
                var core = new[]
                {
                    "Microsoft.Web.WebView2.Wpf.dll",
                    "Microsoft.Web.WebView2.Core.dll",
                    "Microsoft.Web.WebView2.WinForms.dll",
                };
                // Stops at the first absent assembly, so only one name is reported even if several
                // are missing.
                foreach (var f in core)
                {
                    if (!System.IO.File.Exists(System.IO.Path.Combine(BaseDir, f)))
                    {
                        missing = f;
                        return false;
                    }
                }
                // Either the x64 or the x86 loader is enough. When both are absent, the x64 path
                // is what gets reported.
                if (!System.IO.File.Exists(System.IO.Path.Combine(BaseDir, @"runtimes\win-x64\native\WebView2Loader.dll"))
                    && !System.IO.File.Exists(System.IO.Path.Combine(BaseDir, @"runtimes\win-x86\native\WebView2Loader.dll")))
                {
                    missing = @"runtimes\win-x64\native\WebView2Loader.dll";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // 自检本身不能成为拦路虎：哪怕判定异常也放行，交给后面的正常启动流程兜底。
                Log.Error("依赖自检异常", ex);
                // Any I/O exception counts as "present", so startup continues and later failures
                // go to the try/catch in OnStartup.
                return true;
            }
        }

        /// <summary>缺失依赖时给用户看的明确指引。</summary>
        public static string MissingDependencyMessage(string missing)
        {
            // The message ends with BaseDir, so a temp-folder path is visible to the user.
            return "知派课表启动失败：缺少必需的程序组件。" +
                   "\n\n缺少文件：" + missing +
                   "\n\n最常见的原因是在【压缩包预览窗口里直接双击】运行的 ——" +
                   "\nWindows 只会把 exe 单独解压到临时目录，其他组件没有被解压出来。" +
                   "\n\n正确做法：" +
                   "\n  1. 右键 SydaLor-v1.0.0-portable.zip →「全部解压缩」" +
                   "\n  2. 打开解压出来的【文件夹】" +
                   "\n  3. 双击文件夹里的 SydaLor.exe" +
                   "\n\n当前运行目录：\n" + BaseDir;
        }
    }
}
