/*
 * Puts the app's controls in the notification area: an icon whose context menu toggles the desktop
 * card, opens the combined login and settings window, refreshes data, switches autostart and
 * exits. The constructor builds the menu before the icon, because the icon takes the menu, and
 * then starts a hidden message window that re-adds the icon when the taskbar is recreated.
 * Settings windows are tracked in one field that creation, login success and close events all
 * update, so the tray refers to one window at a time. Exit saves state, tears down the card and
 * shuts the WPF application down, with a forced exit as a backstop.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Forms;

namespace SydaLor
{
    /// <summary>
    /// 系统托盘：这是用户真正看得见的主控面板。
    /// 桌面卡片可能被任务栏/Progman 盖住，所以关键控制必须落在托盘菜单上。
    /// </summary>
    internal sealed class TrayService : IDisposable
    {
        private readonly MainWindow _main;
        private NotifyIcon _icon;
        private ContextMenuStrip _menu;
        private ToolStripMenuItem _miToggle, _miSettings, _miLook, _miRefresh, _miAutoStart, _miExitKeep, _miExitClean;
        /// <summary>
        /// Holds the current settings window or null. IsSettingsOpen reads it, and it is cleared by
        /// the window's Closed handler or by DismissSettingsForLogin.
        /// </summary>
        private SettingsWindow _settings;
        /// <summary>
        /// Dispose sets this once, and the taskbar callback checks it so that it never touches a
        /// disposed icon.
        /// </summary>
        private bool _disposed;
        // 监听任务栏重建（Explorer 重启）：TaskbarCreated 消息一到就立即重挂托盘图标。
        private TrayMessageWindow _msgWin;

        public TrayService(MainWindow main)
        {
            _main = main;
            // Order matters here: BuildIcon attaches _menu and RefreshMenu writes to the menu
            // items, so both need BuildMenu to have run first.
            BuildMenu();
            BuildIcon();
            RefreshMenu();
            WatchTaskbarCreated();
            Log.Info("托盘已创建");
        }

        private void BuildIcon()
        {
            _icon = new NotifyIcon();
            _icon.Text = "知派课表";
            _icon.Visible = true;
            try
            {
                // 用 exe 自身关联图标做托盘图标，避免显示系统默认图标。
                using (Icon ico = Icon.ExtractAssociatedIcon(AppPaths.ExePath))
                {
                    // The extracted icon is disposed when the using block ends, so a clone is kept
                    // for the tray.
                    _icon.Icon = (Icon)ico.Clone();
                }
            }
            catch (Exception ex)
            {
                Log.Error("读取 exe 图标失败，回退系统默认图标", ex);
                _icon.Icon = SystemIcons.Application;
            }

            _icon.ContextMenuStrip = _menu;
            // OpenSettings reuses a window that is already visible, so repeated calls from these
            // click handlers do not stack windows.
            _icon.DoubleClick += delegate(object s, EventArgs e)
            {
                Log.Info("托盘图标双击 → 打开设置");
                OpenSettings();
            };
            // 左键单击同样打开设置窗口。
            _icon.MouseClick += delegate(object s, MouseEventArgs e)
            {
                Log.Info("托盘图标点击： " + e.Button);
                if (e.Button == MouseButtons.Left) OpenSettings();
            };
            // MouseUp 时刷新菜单文案（如显示/隐藏状态）。
            _icon.MouseUp += delegate(object s, MouseEventArgs e) { RefreshMenu(); };
        }

        /// <summary>
        /// 监听 TaskbarCreated（Explorer 被重建）：一旦收到就立即重挂托盘图标。
        /// 用独立隐藏消息窗口（NativeWindow）承载。
        /// </summary>
        private void WatchTaskbarCreated()
        {
            try
            {
                _msgWin = new TrayMessageWindow();
                _msgWin.OnTaskbarCreated = delegate()
                {
                    try
                    {
                        if (_disposed || _icon == null) return;
                        Log.Info("收到 TaskbarCreated（任务栏重建）→ 重新挂托盘图标");
                        // Hiding and then showing again makes NotifyIcon add the icon anew to the
                        // newly started taskbar; without this the icon would not appear there.
                        _icon.Visible = false;
                        _icon.Visible = true;
                    }
                    catch (Exception ex)
                    {
                        Log.Error("重挂托盘图标失败", ex);
                    }
                };
                // Empty CreateParams give an invisible top-level window with no parent, which is
                // needed because TaskbarCreated is broadcast to top-level windows.
                _msgWin.CreateHandle(new CreateParams());
            }
            catch (Exception ex)
            {
                Log.Error("TaskbarCreated 监听创建失败", ex);
            }
        }

        /// <summary>收 TaskbarCreated 注册消息的隐藏窗口（WinForms 子类化）。</summary>
        private sealed class TrayMessageWindow : NativeWindow
        {
            /// <summary>
            /// RegisterWindowMessage returns the same id for the same string in every process, and
            /// 0 on failure, which WndProc treats as never matching.
            /// </summary>
            private readonly uint _taskId = NativeMethods.RegisterWindowMessage("TaskbarCreated");
            public Action OnTaskbarCreated;

            protected override void WndProc(ref Message m)
            {
                if (_taskId != 0 && m.Msg == (int)_taskId)
                {
                    var cb = OnTaskbarCreated;
                    if (cb != null) cb();
                }
                // Every message, TaskbarCreated included, still goes on to the default handling.
                base.WndProc(ref m);
            }
        }

        private void BuildMenu()
        {
            _menu = new ContextMenuStrip();

            _miToggle = new ToolStripMenuItem("显示 / 隐藏卡片");
            _miToggle.Font = new Font(System.Drawing.SystemFonts.MenuFont, System.Drawing.FontStyle.Bold);
            _miToggle.Click += delegate(object s, EventArgs e)
            {
                _main.ToggleCard();
                RefreshMenu();
            };

            _miSettings = new ToolStripMenuItem("打开登录 / 设置窗口");
            _miSettings.Click += delegate(object s, EventArgs e) { OpenSettings(); };

            _miLook = new ToolStripMenuItem("调整卡片外观…");
            _miLook.Click += delegate(object s, EventArgs e) { OpenSettings(false, true); };

            _miRefresh = new ToolStripMenuItem("刷新课表数据");
            // The balloon text depends only on whether RefreshCardDataAsync returned exactly
            // "clicked"; any other string reports a page reload. The handler is async void, so
            // errors must be caught here or they would escape to the UI thread.
            _miRefresh.Click += async delegate(object s, EventArgs e)
            {
                try
                {
                    string result = await _main.RefreshCardDataAsync();
                    _icon.BalloonTipTitle = "知派课表";
                    _icon.BalloonTipText = result == "clicked" ? "课表已刷新" : "已重载课表页面";
                    _icon.ShowBalloonTip(1500);
                }
                catch (Exception ex) { Log.Error("托盘刷新课表失败", ex); }
            };

            _miAutoStart = new ToolStripMenuItem("开机自启");
            _miAutoStart.CheckOnClick = true;
            _miAutoStart.Checked = AutoStart.IsEnabled();
            _miAutoStart.Click += delegate(object s, EventArgs e)
            {
                // CheckOnClick has already flipped Checked by the time Click runs, so want is the
                // newly requested state; the item then shows whatever AutoStart.Set returned
                // instead of the request.
                bool want = _miAutoStart.Checked;
                bool done = AutoStart.Set(want);
                _miAutoStart.Checked = done;
                Log.Info("托盘切换开机自启 → " + done);
            };

            _miExitKeep = new ToolStripMenuItem("退出（保留自启）");
            _miExitKeep.Click += delegate(object s, EventArgs e) { Exit(false); };
            _miExitClean = new ToolStripMenuItem("退出并清除自启");
            _miExitClean.Click += delegate(object s, EventArgs e) { Exit(true); };

            var miExit = new ToolStripMenuItem("退出");
            miExit.DropDownItems.Add(_miExitKeep);
            miExit.DropDownItems.Add(_miExitClean);

            _menu.Items.Add(_miToggle);
            _menu.Items.Add(_miSettings);
            _menu.Items.Add(_miLook);
            _menu.Items.Add(_miRefresh);
            _menu.Items.Add(new ToolStripSeparator());
            _menu.Items.Add(_miAutoStart);
            _menu.Items.Add(new ToolStripSeparator());
            _menu.Items.Add(miExit);
        }

        /// <summary>
        /// This runs on every icon MouseUp and after a toggle, so the labels follow the card's
        /// state and any autostart change made outside the menu.
        /// </summary>
        public void RefreshMenu()
        {
            try
            {
                bool visible = _main != null && _main.IsCardVisible;
                _miToggle.Text = visible ? "隐藏卡片" : "显示卡片";
                _miAutoStart.Checked = AutoStart.IsEnabled();
            }
            catch (Exception ex) { Log.Error("RefreshMenu 异常", ex); }
        }

        /// <summary>
        /// 打开设置/扫码小窗。窗口是「登录向导 + 设置」混合体。
        /// </summary>
        /// <param name="suppressAutoQr">true=不自动跳转扫码登录</param>
        public void OpenSettings() { OpenSettings(false, false); }
        public void OpenSettings(bool suppressAutoQr) { OpenSettings(suppressAutoQr, false); }
        public void OpenSettings(bool suppressAutoQr, bool lookPanel)
        {
            try
            {
                // 未登录时先把卡片收起，避免登录窗与卡片同屏出现。
                try { if (_main != null && _main.IsAnonymous) _main.HideForLogin(); }
                catch (Exception ex) { Log.Error("打开登录窗前收起卡片失败", ex); }
                // 残留的隐藏旧登录窗不能复用：先关闭再重建。
                if (_settings != null && _settings.IsLoaded && !_settings.IsVisible)
                {
                    Log.Warn("发现隐藏态的旧登录窗残留 → 先关闭再重建，避免同屏两个登录窗");
                    var old = _settings;
                    // Clearing the field before Close makes this window's Closed handler see a
                    // mismatch, so it leaves the field alone.
                    _settings = null;
                    try { old.Close(); } catch (Exception ex) { Log.Error("关闭残留登录窗失败", ex); }
                }
                if (_settings == null)
                {
                    _settings = new SettingsWindow();
                    _settings.Card = _main;
                    _settings.AuthChanged += delegate()
                    {
                        try
                        {
                            Log.Info("登录态已变化，重载桌面卡片");
                            _main.ReloadNow();
                        }
                        catch (Exception ex) { Log.Error("重载卡片失败", ex); }
                    };
                    _settings.LoginSucceeded += delegate() { DismissSettingsForLogin(); };
                    // A close clears the field only while it still holds the window that closed,
                    // so an old window closing late cannot forget a newer one.
                    var created = _settings;
                    _settings.Closed += delegate(object s, EventArgs e) { if (_settings == created) _settings = null; };
                }

                // SuppressAutoQr is only ever set to true here, so a reused window keeps
                // suppression once any caller has asked for it.
                if (suppressAutoQr) _settings.SuppressAutoQr = true;
                // 已登录时直接进外观面板；匿名、自测或不自动扫码时保留原来的页面。
                if (!lookPanel && !suppressAutoQr && !SelfTest.Active && !_main.IsAnonymous)
                {
                    Log.Info("已登录 → 设置窗直接进外观面板（不再显示组件页）");
                    lookPanel = true;
                }
                if (_settings.WindowState == WindowState.Minimized) _settings.WindowState = WindowState.Normal;
                _settings.Show();
                _settings.Activate();
                // Toggling Topmost on and off raises the window above the others without leaving
                // it pinned on top.
                _settings.Topmost = true;
                _settings.Topmost = false;
                if (lookPanel)
                    _settings.ShowLookPanelForTest();
                Log.Info("登录/设置窗口已打开（不自动跳扫码=" + suppressAutoQr + " 外观面板=" + lookPanel + "）");
            }
            catch (Exception ex) { Log.Error("打开设置小窗失败", ex); }
        }

        /// <summary>
        /// 设置窗当前是否由托盘打开。
        /// </summary>
        public bool IsSettingsOpen { get { return _settings != null; } }

        /// <summary>
        /// Clearing the field first makes IsSettingsOpen false at once and lets a later
        /// OpenSettings build a new window, while the late Closed event of this window no longer
        /// matches and changes nothing.
        /// </summary>
        public void DismissSettingsForLogin()
        {
            SettingsWindow w = _settings;
            if (w == null) return;
            _settings = null;
            // 先立刻隐藏，再异步关闭，避免登录窗与桌面卡片同屏闪现。
            try
            {
                Log.Info("登录成功 → 立即隐藏登录窗（先抹掉再关闭，避免与卡片同屏闪现两个窗口）");
                w.Hide();
            }
            catch (Exception ex) { Log.Error("隐藏登录窗失败", ex); }
            try
            {
                // Background priority runs the close after pending higher-priority dispatcher
                // work, such as rendering the hide.
                w.Dispatcher.BeginInvoke(new Action(delegate()
                {
                    try { w.Close(); }
                    catch (Exception ex) { Log.Error("关闭登录窗失败", ex); }
                }), System.Windows.Threading.DispatcherPriority.Background, null);
            }
            catch (Exception ex) { Log.Error("调度关闭登录窗失败", ex); }
        }

        public void CloseSettings()
        {
            try
            {
                var w = _settings;
                if (w == null) return;
                Log.Info("登录成功 → 关闭设置窗口（桌面只保留卡片）");
                // The field is cleared by the Closed handler set up in OpenSettings, not here.
                w.Close();
            }
            catch (Exception ex) { Log.Error("关闭设置窗口失败", ex); }
        }

        /// <summary>
        /// 仅当登录窗仍停留在登录页时自动收起；处于外观面板或其他页面时保持打开。
        /// </summary>
        public async void CloseSettingsIfLoginPane()
        {
            try
            {
                // The window is copied to a local so the checks and Close act on one window even
                // if the field changes during the await. Callers of this async void method cannot
                // await it or catch its errors, so every failure is logged here.
                var w = _settings;
                if (w == null) return;
                if (w.IsLookMode)
                {
                    Log.Info("登录成功：当前在外观面板，保持窗口打开");
                    return;
                }
                if (!(await w.IsShowingLoginPaneAsync()))
                {
                    Log.Info("登录成功：窗口不停在登录页，保持打开");
                    return;
                }
                Log.Info("登录成功 → 自动收起登录窗口");
                w.Close();
            }
            catch (Exception ex)
            {
                Log.Error("自动收起登录窗失败", ex);
            }
        }

        public void Balloon(string title, string text)
        {
            try
            {
                if (_icon == null) return;
                _icon.BalloonTipTitle = title;
                _icon.BalloonTipText = text;
                _icon.BalloonTipIcon = ToolTipIcon.Info;
                _icon.ShowBalloonTip(6000);
            }
            catch (Exception ex)
            {
                Log.Error("显示气泡提示失败", ex);
            }
        }

        /// <summary>外部退出请求：走与托盘「退出（保留自启）」相同的流程。</summary>
        public void QuitExternal()
        {
            Log.Info("收到外部退出请求（--quit）→ 优雅退出");
            Exit(false);
        }

        /// <summary>退出：按需清除自启、保存配置、销毁卡片后关闭应用；超时仍未退出则强制结束进程。</summary>
        private void Exit(bool cleanAutoStart)
        {
            try
            {
                Log.Info("托盘请求退出，清除自启=" + cleanAutoStart);
                // Autostart is removed and the config saved before any teardown, so both are
                // written even if shutdown stalls.
                if (cleanAutoStart) AutoStart.Disable();
                Config.Save();
                try
                {
                    if (_main != null) _main.ForceTearDownWindow();
                }
                catch (Exception ex) { Log.Error("退出前销毁卡片窗口失败", ex); }
                // Hiding the icon first avoids leaving a stale icon in the tray after the process
                // is gone.
                if (_icon != null) _icon.Visible = false;
                System.Windows.Application.Current.Shutdown(0);
                // Shutdown only queues the WPF exit. The watchdog forces Environment.Exit after
                // 1500 ms if the process is still alive, and as a background thread it does not
                // itself keep the process running.
                var watchdog = new Thread(delegate()
                {
                    Thread.Sleep(1500);
                    Log.Warn("Shutdown 后进程仍在运行 → 强制退出，避免桌面残留白色窗口");
                    Environment.Exit(0);
                });
                watchdog.IsBackground = true;
                watchdog.Start();
            }
            catch (Exception ex)
            {
                Log.Error("退出流程异常", ex);
                // If the normal path throws, the process ends at once instead of staying half torn
                // down.
                Environment.Exit(0);
            }
        }

        public void Dispose()
        {
            // Repeat calls return early, and the settings window is not closed here.
            if (_disposed) return;
            _disposed = true;
            try
            {
                if (_icon != null)
                {
                    _icon.Visible = false;
                    _icon.Dispose();
                    _icon = null;
                }
                if (_menu != null)
                {
                    _menu.Dispose();
                    _menu = null;
                }
                if (_msgWin != null)
                {
                    // Destroying the handle stops TaskbarCreated from reaching the callback.
                    _msgWin.DestroyHandle();
                    _msgWin = null;
                }
            }
            catch { }
        }
    }
}
