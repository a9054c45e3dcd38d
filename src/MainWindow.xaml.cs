using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace SydaLor
{
    /// <summary>
    /// 桌面卡片：挂在壁纸之上、桌面图标之下，用 WebView2 显示课表页。
    /// Sizes and places are DIP in the config and physical pixels on the window, which is a child
    /// of the desktop layer once mounted. Shown and hidden through ShowWindow on the handle, so
    /// the card never takes focus.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>The page zoom is not lowered below this; past it the card scrolls.</summary>
        private const double MinZoom = 0.6;
        private const double SkinBlurPx = 14;

        private IntPtr _hwnd;
        private CoreWebView2 _core;
        private bool _initStarted;
        private bool _mounted;
        private bool _fallbackTopmost;
        private bool _tornDown;

        /// <summary>Sticky: set by HideForLogin, cleared only by a reveal.</summary>
        private bool _hiddenForLogin;
        private bool _hiddenByUser;

        private bool _anonymous = true;
        private bool _authReported;
        private int _cardCssH = -1;
        private double _pageZoom = 1.0;
        private double _overflowMax = -1;
        private string _appliedView = "";

        private bool _renderProbing;
        private bool? _skinDark;
        private bool _skinBusy, _skinAgain;

        private DispatcherTimer _zTimer, _retryTimer, _skinTimer;

        private IntPtr _hook;
        private NativeMethods.LowLevelMouseProc _hookProc;
        private bool _swallowing;

        public event Action LoginRequired;
        public event Action LoggedIn;

        public MainWindow()
        {
            InitializeComponent();
            var c = Config.Current;
            c.Normalize();
            Width = c.Width;
            Height = c.Height;
            // WPF's own first placement, in DIP on the primary work area; PlaceCard replaces it
            // with the physical one once the handle exists.
            var wa = SystemParameters.WorkArea;
            Left = c.X >= 0 && c.Y >= 0 ? c.X : wa.Right - c.Width - c.ScreenMargin;
            Top = c.X >= 0 && c.Y >= 0 ? c.Y : wa.Bottom - c.Height - c.ScreenMargin;
            _appliedView = c.CardView;

            SourceInitialized += OnSourceInitialized;
            Loaded += OnLoaded;
        }

        // ------------------------------------------------------------------ 状态

        public bool IsMounted { get { return _mounted; } }
        public bool IsFallbackTopmost { get { return _fallbackTopmost; } }
        public bool IsWebViewReady { get { return _core != null; } }
        public bool IsAnonymous { get { return _anonymous; } }
        public string LastError { get; private set; } = "";
        public string LastViewResult { get; private set; } = "";
        public double PageZoom { get { return _pageZoom; } }
        public bool IsRenderVerified { get; private set; }
        public bool IsRenderOk { get; private set; }
        public double RenderDiffPercent { get; private set; }

        /// <summary>The real state of the window, not a flag.</summary>
        public bool IsCardVisible { get { return _hwnd != IntPtr.Zero && NativeMethods.IsWindowVisible(_hwnd); } }

        public bool ClickRelayActive { get { return _hook != IntPtr.Zero && _mounted && !_fallbackTopmost; } }

        // ------------------------------------------------------------------ 挂载

        private void OnSourceInitialized(object sender, EventArgs e)
        {
            _hwnd = new WindowInteropHelper(this).Handle;
            _mounted = WorkerW.TryMount(_hwnd);
            Log.Info("卡片挂载" + (_mounted ? "成功" : "失败") + "：策略=" + WorkerW.Strategy + " " + WorkerW.Detail);
            if (!_mounted)
            {
                EnterFallback("壁纸层挂载失败");
                return;
            }
            PlaceCard();
            InstallHook();
            _zTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            _zTimer.Tick += (s, a) =>
            {
                var r = EnsureCardBelowIcons(false);
                if (!r.StartsWith("ok")) Log.Info("Z 序守护：" + r);
            };
            _zTimer.Start();
        }

        /// <summary>Unmounts the card and keeps it where it was as a top-most top-level window.</summary>
        private void EnterFallback(string reason)
        {
            try
            {
                NativeMethods.GetWindowRect(_hwnd, out var r);
                if (_mounted) WorkerW.Unmount(_hwnd);
                _mounted = false;
                _fallbackTopmost = true;
                RemoveHook();
                if (_zTimer != null) _zTimer.Stop();
                NativeMethods.SetWindowPos(_hwnd, NativeMethods.HWND_TOPMOST, r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top,
                    NativeMethods.SWP_NOACTIVATE);
                EnforceHidden();
                Log.Warn(reason + " → 卡片降级为置顶顶层窗口（位置不变）");
            }
            catch (Exception ex) { Log.Error("卡片降级失败", ex); }
        }

        // ------------------------------------------------------------------ 定位

        private double Scale()
        {
            double s = _hwnd != IntPtr.Zero ? NativeMethods.GetWindowDpiScale(_hwnd) : 0;
            if (s <= 0) s = VisualTreeHelper.GetDpi(this).DpiScaleX;
            return s > 0 ? s : 1.0;
        }

        /// <summary>The work area of the card's screen, in physical pixels.</summary>
        private System.Drawing.Rectangle WorkAreaPhys()
        {
            try
            {
                var s = _hwnd != IntPtr.Zero ? System.Windows.Forms.Screen.FromHandle(_hwnd) : System.Windows.Forms.Screen.PrimaryScreen;
                return s.WorkingArea;
            }
            catch { return ScreenUtil.Primary; }
        }

        /// <summary>Places the card from the config at its current WPF size.</summary>
        private void PlaceCard()
        {
            var c = Config.Current;
            double x = c.X, y = c.Y;
            if (x < 0 || y < 0)
            {
                double s = Scale();
                var wa = WorkAreaPhys();
                x = wa.Right / s - Width - c.ScreenMargin;
                y = wa.Bottom / s - Height - c.ScreenMargin;
            }
            PlaceDip(x, y, Width, Height);
        }

        /// <summary>
        /// The one placing routine: a screen place in DIP becomes physical pixels in the parent's
        /// client coordinates (the desktop layer spans the virtual screen, which can start at
        /// negative coordinates). Never activates and never shows the window.
        /// </summary>
        private void PlaceDip(double xDip, double yDip, double wDip, double hDip)
        {
            if (_hwnd == IntPtr.Zero) return;
            double s = Scale();
            var origin = new NativeMethods.POINT();
            NativeMethods.ClientToScreen(NativeMethods.GetAncestor(_hwnd, NativeMethods.GA_PARENT), ref origin);
            int x = (int)Math.Round(xDip * s) - origin.X, y = (int)Math.Round(yDip * s) - origin.Y;
            NativeMethods.SetWindowPos(_hwnd, IntPtr.Zero, x, y, (int)Math.Round(wDip * s), (int)Math.Round(hDip * s),
                NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE);
            EnforceHidden();
        }

        private void SetHeightDip(double h)
        {
            bool changed = Math.Abs(Height - h) >= 0.5;
            if (changed) Height = h;
            PlaceCard();
            // The skin is stretched over the viewport: a new size needs a new capture.
            if (changed) ScheduleApplySkin();
        }

        /// <summary>A card hidden for login (or by the user) stays hidden whatever moved it.</summary>
        private void EnforceHidden()
        {
            if ((_hiddenForLogin || _hiddenByUser) && IsCardVisible) NativeMethods.ShowWindow(_hwnd, NativeMethods.SW_HIDE);
        }

        // ------------------------------------------------------------------ WebView2

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_initStarted) return;
            _initStarted = true;
            PlaceCard();
            try
            {
                var env = await WebViewHost.GetEnvironmentAsync();
                WebViewHost.CaptureRuntimeVersion(env);
                Web.DefaultBackgroundColor = System.Drawing.Color.Transparent;
                await Web.EnsureCoreWebView2Async(env);
                _core = Web.CoreWebView2;
                _core.WebMessageReceived += OnWebMessageReceived;
                _core.NavigationCompleted += OnNavigationCompleted;
                var c = Config.Current;
                await _core.AddScriptToExecuteOnDocumentCreatedAsync(AuthBridge.GuideSuppressScript());
                await _core.AddScriptToExecuteOnDocumentCreatedAsync(AuthBridge.CardLayoutScript(c.CornerRadius, c.CardPadding));
                await _core.AddScriptToExecuteOnDocumentCreatedAsync(AuthBridge.AuthWatchScript());
                await _core.AddScriptToExecuteOnDocumentCreatedAsync(AuthBridge.ViewSwitchBarScript());
                await _core.AddScriptToExecuteOnDocumentCreatedAsync(AuthBridge.WeekModuleScript());
                _core.Navigate(c.Url);
                Log.Info("卡片 WebView2 就绪，加载 " + c.Url);
            }
            catch (Exception ex)
            {
                LastError = "WebView2 初始化失败：" + ex.Message;
                Log.Error("卡片 WebView2 初始化失败", ex);
            }
        }

        private async void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            try
            {
                if (!e.IsSuccess)
                {
                    LastError = "页面加载失败：" + e.WebErrorStatus;
                    int sec = Config.Current.AutoRetrySeconds;
                    Log.Warn("卡片" + LastError + "，" + sec + " 秒后重试");
                    if (_retryTimer == null)
                    {
                        _retryTimer = new DispatcherTimer();
                        _retryTimer.Tick += (s, a) => { _retryTimer.Stop(); ReloadNow(); };
                    }
                    _retryTimer.Interval = TimeSpan.FromSeconds(sec);
                    _retryTimer.Start();
                    return;
                }
                LastError = "";
                if (_retryTimer != null) _retryTimer.Stop();
                Log.Info("卡片页面加载成功：" + _core.Source);
                Web.ZoomFactor = _pageZoom;
                var c = Config.Current;
                await ExecuteScriptAsync(AuthBridge.CardLayoutScript(c.CornerRadius, c.CardPadding));
                _overflowMax = -1;
                await ApplyViewAsync();
                ScheduleApplySkin();
                if (!IsRenderVerified && (SelfTest.Active || IsCardVisible)) StartRenderProbe();
            }
            catch (Exception ex) { Log.Error("卡片 NavigationCompleted 处理失败", ex); }
        }

        private async void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                var msg = e.TryGetWebMessageAsString() ?? "";
                if (msg.StartsWith("zp-auth|", StringComparison.Ordinal)) OnAuthReport(msg);
                else if (msg.StartsWith("zp-view|", StringComparison.Ordinal))
                {
                    var view = msg.Substring(8) == "today" ? "today" : "week";
                    Log.Info("卡片切换条 → " + view);
                    Config.Current.CardView = view;
                    Config.Save();
                    await ApplyViewAsync();
                    SettingsWindow.RaiseCardViewChanged(view);
                }
            }
            catch (Exception ex) { Log.Error("卡片 WebMessageReceived 处理失败", ex); }
        }

        /// <summary>'zp-auth|&lt;tokenLen&gt;|&lt;pane&gt;|h=&lt;cardH&gt;|vh=&lt;innerHeight&gt;'.</summary>
        private void OnAuthReport(string msg)
        {
            var parts = msg.Split('|');
            int tokenLen = 0, h = -1;
            if (parts.Length > 1) int.TryParse(parts[1], out tokenLen);
            bool pane = parts.Length > 2 && parts[2] == "1";
            if (parts.Length > 3 && parts[3].StartsWith("h=")) int.TryParse(parts[3].Substring(2), out h);
            bool logged = tokenLen > 0 && !pane;

            if (!logged && (!_authReported || !_anonymous))
            {
                _anonymous = true;
                _authReported = true;
                Log.Info("卡片鉴权：未登录（token 长度 " + tokenLen + " 登录表单=" + pane + "）");
                if (Config.Current.LastLoggedIn) { Config.Current.LastLoggedIn = false; Config.Save(); }
                LoginRequired?.Invoke();
            }
            else if (logged && _anonymous)
            {
                _anonymous = false;
                _authReported = true;
                Log.Info("卡片鉴权：已登录（token 长度 " + tokenLen + "）");
                Config.Current.LastLoggedIn = true;
                Config.Save();
                if (_hiddenForLogin)
                {
                    _hiddenForLogin = false;
                    if (Config.Current.CardVisible) Reveal("登录成功");
                    else Log.Info("用户已隐藏卡片，登录后保持隐藏");
                }
                LoggedIn?.Invoke();
            }
            if (h > 0 && h != _cardCssH)
            {
                _cardCssH = h;
                FitHeight();
            }
        }

        public async Task<string> ExecuteScriptAsync(string js)
        {
            try
            {
                if (_core != null) return AuthBridge.UnwrapJson(await _core.ExecuteScriptAsync(js));
            }
            catch (Exception ex) { Log.Error("卡片脚本执行失败", ex); }
            return "";
        }

        public void ReloadNow()
        {
            try
            {
                var url = Config.Current.Url;
                Log.Info("卡片重新加载 " + url);
                // Before the core exists, OnLoaded navigates to Config.Url with the shared environment.
                if (_core != null) _core.Navigate(url);
            }
            catch (Exception ex) { Log.Error("卡片重新加载失败", ex); }
        }

        /// <summary>Clicks the page's own refresh control ("clicked"); reloads the page where there is none.</summary>
        public async Task<string> RefreshCardDataAsync()
        {
            var r = await ExecuteScriptAsync("(function(){try{var b=document.querySelector('.refresh-btn');"
                + "if(!b){return 'no-btn';}b.click();return 'clicked';}catch(e){return 'err|'+e.message;}})()");
            Log.Info("刷新课表数据：" + r);
            if (r == "clicked") return r;
            ReloadNow();
            return "reloaded";
        }

        // ------------------------------------------------------------------ 视图与高度

        public async Task ApplyViewAsync()
        {
            var view = Config.Current.CardView;
            _appliedView = view;
            LastViewResult = await ExecuteScriptAsync(AuthBridge.ViewScript(view));
            Log.Info("卡片视图 → " + view + "：" + LastViewResult);
            if (view == "week")
            {
                // The page renders the clicked segment a moment later.
                if (LastViewResult.StartsWith("clicked")) await Task.Delay(400);
                await ApplyWeekGridAsync();
            }
            FitHeight();
        }

        public async Task ApplyWeekGridAsync()
        {
            await ExecuteScriptAsync(AuthBridge.WeekModuleScript());
            Log.Info("周网格重建：" + await ExecuteScriptAsync(AuthBridge.WeekGridScript()));
        }

        public void ApplyAppearanceFromConfig()
        {
            try
            {
                var c = Config.Current;
                c.Normalize();
                Width = c.Width;
                if (_core != null) _ = ExecuteScriptAsync(AuthBridge.CardLayoutScript(c.CornerRadius, c.CardPadding));
                FitHeight();
                ScheduleApplySkin();
                if (c.CardView != _appliedView) _ = ApplyViewAsync();
                Log.Info("卡片外观已应用：" + c.Width + "x" + Height.ToString("F0") + " 模式=" + c.FitMode + " 缩放=" + _pageZoom.ToString("F2"));
            }
            catch (Exception ex) { Log.Error("应用卡片外观失败", ex); }
        }

        /// <summary>
        /// Fixed: zoom 1 and the card scrolls inside Config.Height. Auto: the window follows the
        /// card (h= × zoom); taller than the work area less twice the margin lowers the zoom, and
        /// past MinZoom the height is capped and the card scrolls.
        /// </summary>
        private void FitHeight()
        {
            var c = Config.Current;
            double pad = c.CardPadding;
            if (c.FitMode == "fixed")
            {
                SetZoom(1.0);
                SetOverflow(c.Height - 2 * pad);
                SetHeightDip(c.Height);
                return;
            }
            if (_cardCssH <= 0) { PlaceCard(); return; }
            double avail = WorkAreaPhys().Height / Scale() - 2 * c.ScreenMargin;
            double visual = (_cardCssH + 2 * pad) * _pageZoom;
            if (visual > avail + 1 || (_pageZoom < 1 && visual < avail - 24))
                SetZoom(Math.Max(MinZoom, Math.Min(1.0, _pageZoom * avail / visual)));
            double h = (_cardCssH + 2 * pad) * _pageZoom;
            if (h > avail)
            {
                h = avail;
                SetOverflow(avail / _pageZoom - 2 * pad);
            }
            else SetOverflow(-1);
            SetHeightDip(Math.Ceiling(h));
        }

        private void SetZoom(double z)
        {
            if (Math.Abs(z - _pageZoom) < 0.01) return;
            Log.Info("卡片页面缩放 " + _pageZoom.ToString("F2") + " → " + z.ToString("F2"));
            _pageZoom = z;
            if (_core != null) Web.ZoomFactor = z;
        }

        /// <summary>Caps the card at maxCss CSS px and lets it scroll; a negative value lifts the cap.</summary>
        private void SetOverflow(double maxCss)
        {
            if (_core == null || Math.Abs(maxCss - _overflowMax) < 1) return;
            _overflowMax = maxCss;
            _ = ExecuteScriptAsync(maxCss > 0 ? AuthBridge.CardOverflowScript(maxCss)
                : "(function(){var c=document.querySelector('.widget-card');if(c){c.style.removeProperty('max-height');c.style.removeProperty('overflow-y');}return 'overflow-off';})()");
        }

        // ------------------------------------------------------------------ 显示 / 隐藏

        public void HideForLogin()
        {
            _hiddenForLogin = true;
            if (_hwnd != IntPtr.Zero) NativeMethods.ShowWindow(_hwnd, NativeMethods.SW_HIDE);
            Log.Info("卡片收起（未登录）");
        }

        public void HideCard()
        {
            _hiddenByUser = true;
            if (_hwnd != IntPtr.Zero) NativeMethods.ShowWindow(_hwnd, NativeMethods.SW_HIDE);
            Log.Info("卡片已隐藏（用户选择）");
        }

        public void ShowCard()
        {
            _hiddenForLogin = false;
            Reveal("ShowCard");
        }

        public void ToggleCard()
        {
            bool show = !IsCardVisible;
            if (show)
            {
                _hiddenForLogin = false;
                Reveal("托盘显示");
            }
            else HideCard();
            Config.Current.CardVisible = show;
            Config.Save();
        }

        /// <summary>Every real reveal: show without activating, then resync the card.</summary>
        private void Reveal(string reason)
        {
            TestReveal();
            TestResyncCard(reason);
            if (!IsRenderVerified && _core != null) StartRenderProbe();
        }

        public void TestHideForLogin() { HideForLogin(); }

        /// <summary>Shows the window only, without the resync.</summary>
        public void TestReveal()
        {
            _hiddenForLogin = false;
            _hiddenByUser = false;
            if (_hwnd != IntPtr.Zero) NativeMethods.ShowWindow(_hwnd, NativeMethods.SW_SHOWNA);
        }

        /// <summary>
        /// After a reveal: place the card again, make WebView2 take the window's size, apply zoom,
        /// layout and view bar, restore the Z order, the skin, and reload a page without content.
        /// </summary>
        public async void TestResyncCard(string reason)
        {
            try
            {
                Log.Info("卡片重同步：" + reason);
                PlaceCard();
                // A one-DIP nudge makes the WebView2 host take its bounds from the window again.
                Web.Width = Math.Max(1, Web.ActualWidth - 1);
                Web.UpdateLayout();
                Web.Width = double.NaN;
                Web.UpdateLayout();
                Web.UpdateWindowPos();
                if (_core == null) return;
                Web.ZoomFactor = _pageZoom;
                var c = Config.Current;
                await ExecuteScriptAsync(AuthBridge.CardLayoutScript(c.CornerRadius, c.CardPadding));
                await ExecuteScriptAsync(AuthBridge.ViewSwitchBarScript());
                await ExecuteScriptAsync("(function(){try{if(window.__zp_vb_place){window.__zp_vb_place();}return 'placed';}catch(e){return 'err';}})()");
                EnsureCardBelowIcons(true);
                ScheduleApplySkin();
                var probe = await ExecuteScriptAsync(AuthBridge.ContentProbeScript());
                if (!AuthBridge.ContentProbeHasContent(probe))
                {
                    Log.Warn("重同步后页面无内容（" + probe + "）→ 重新加载");
                    ReloadNow();
                }
            }
            catch (Exception ex) { Log.Error("卡片重同步失败", ex); }
        }

        /// <summary>Once per run, after a short settle: the render proof, and the fallback when it fails.</summary>
        private async void StartRenderProbe()
        {
            if (_renderProbing || IsRenderVerified) return;
            _renderProbing = true;
            try
            {
                await Task.Delay(1500);
                // A skin capture hides the card for a moment; the probe waits for it.
                for (int i = 0; i < 20 && _skinBusy; i++) await Task.Delay(200);
                if (!IsCardVisible) return;   // 下次显示时再测
                // A card covered by another application's window would measure ~0 %: judge only a card that can be seen.
                string guard = TryGetCardCenterScreen(out int cx, out int cy) ? RelayGuardAt(cx, cy) : "desktop";
                if (guard != "desktop") { Log.Info("渲染探针：卡片被别的应用遮挡（" + guard + "），下次显示时再测"); return; }
                RenderDiffPercent = RenderProbe.Measure(_hwnd, out bool ok);
                IsRenderOk = ok;
                IsRenderVerified = true;
                EnforceHidden();
                Log.Info("渲染探针：差异率 " + RenderDiffPercent.ToString("F2") + "% → " + (ok ? "已渲染" : "未渲染"));
                if (!ok && _mounted) EnterFallback("挂载后判定未渲染");
            }
            catch (Exception ex) { Log.Error("渲染探针失败", ex); }
            finally { _renderProbing = false; }
        }

        public void ForceTearDownWindow()
        {
            if (_tornDown) return;
            _tornDown = true;
            Log.Info("销毁卡片窗口");
            foreach (var t in new[] { _zTimer, _retryTimer, _skinTimer }) if (t != null) t.Stop();
            RemoveHook();
            try
            {
                if (_mounted) WorkerW.Unmount(_hwnd);
                _mounted = false;
                if (_core != null) _core.WebMessageReceived -= OnWebMessageReceived;
                _core = null;
                Web.Dispose();
            }
            catch (Exception ex) { Log.Error("释放卡片 WebView2 失败", ex); }
            Close();
        }

        // ------------------------------------------------------------------ Z 序

        /// <summary>Checks that the card sits below the icon view and above the wallpaper WorkerW; puts it back when not, or when forced.</summary>
        public string EnsureCardBelowIcons(bool force)
        {
            if (!_mounted || _hwnd == IntPtr.Zero) return "not-mounted";
            IntPtr defView = WorkerW.LastDefView, wall = IntPtr.Zero;
            int iCard = -1, iDef = -1, iWall = -1, i = 0;
            for (IntPtr h = NativeMethods.GetTopWindow(WorkerW.Handle); h != IntPtr.Zero; h = NativeMethods.GetWindow(h, NativeMethods.GW_HWNDNEXT), i++)
            {
                if (h == _hwnd) iCard = i;
                else if (h == defView) iDef = i;
                else if (iWall < 0 && NativeMethods.ClassOf(h) == "WorkerW") { iWall = i; wall = h; }
            }
            string where = "card=" + iCard + " defView=" + iDef + " wall=" + iWall;
            bool ok = iCard >= 0 && (iDef < 0 || iCard > iDef) && (iWall < 0 || iCard < iWall);
            if (ok && !force) return "ok|" + where;
            var flags = NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE;
            bool r1 = NativeMethods.SetWindowPos(_hwnd, defView != IntPtr.Zero ? defView : NativeMethods.HWND_TOP, 0, 0, 0, 0, flags);
            bool r2 = wall == IntPtr.Zero || NativeMethods.SetWindowPos(wall, NativeMethods.HWND_BOTTOM, 0, 0, 0, 0, flags);
            return "fixed|" + (ok ? "forced " : "") + where + " afterDefView=" + r1 + " wallToBottom=" + r2;
        }

        public string DesktopZOrderDump()
        {
            if (!_mounted) return "not-mounted";
            var sb = new StringBuilder();
            int i = 0;
            for (IntPtr h = NativeMethods.GetTopWindow(WorkerW.Handle); h != IntPtr.Zero; h = NativeMethods.GetWindow(h, NativeMethods.GW_HWNDNEXT), i++)
            {
                NativeMethods.GetWindowRect(h, out var r);
                string cls = NativeMethods.ClassOf(h);
                string mark = h == _hwnd ? "  ← 卡片" : h == WorkerW.LastDefView ? "  ← 桌面图标" : cls == "WorkerW" ? "  ← 壁纸层" : "";
                sb.AppendLine("  [" + i + "] 0x" + h.ToInt64().ToString("X") + " " + cls + " (" + r.Left + "," + r.Top + ")-(" + r.Right + "," + r.Bottom + ") visible="
                              + NativeMethods.IsWindowVisible(h) + mark);
            }
            return sb.ToString().TrimEnd();
        }

        public string PositionDump()
        {
            NativeMethods.GetWindowRect(_hwnd, out var r);
            double s = Scale();
            var wa = WorkAreaPhys();
            int m = (int)Math.Round(Config.Current.ScreenMargin * s);
            int tx = wa.Right - m - (r.Right - r.Left), ty = wa.Bottom - m - (r.Bottom - r.Top);
            return "物理=(" + r.Left + "," + r.Top + ")-(" + r.Right + "," + r.Bottom + ") DIP=" + (r.Left / s).ToString("F0") + "," + (r.Top / s).ToString("F0")
                   + " " + ((r.Right - r.Left) / s).ToString("F0") + "x" + ((r.Bottom - r.Top) / s).ToString("F0") + " 缩放=" + s.ToString("F2")
                   + " 工作区=(" + wa.Left + "," + wa.Top + ")-(" + wa.Right + "," + wa.Bottom + ") 右下角目标=(" + tx + "," + ty + ") 留白=" + m
                   + " 偏差=(" + (r.Left - tx) + "," + (r.Top - ty) + ")";
        }

        // ------------------------------------------------------------------ 点击接力

        private void InstallHook()
        {
            _hookProc = OnMouseHook;
            _hook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_MOUSE_LL, _hookProc, NativeMethods.GetModuleHandle(null), 0);
            if (_hook == IntPtr.Zero) Log.Warn("点击接力钩子安装失败 err=" + Marshal.GetLastWin32Error());
            else Log.Info("点击接力钩子已安装");
        }

        private void RemoveHook()
        {
            if (_hook == IntPtr.Zero) return;
            NativeMethods.UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
            Log.Info("点击接力钩子已移除");
        }

        /// <summary>Takes a left press on the card where the guard says "desktop"; the up hands the click to the page.</summary>
        private IntPtr OnMouseHook(int nCode, IntPtr wParam, IntPtr lParam)
        {
            try
            {
                int msg = wParam.ToInt32();
                if (nCode >= 0 && (msg == NativeMethods.WM_LBUTTONDOWN || msg == NativeMethods.WM_LBUTTONUP))
                {
                    var info = (NativeMethods.MSLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(NativeMethods.MSLLHOOKSTRUCT));
                    if (msg == NativeMethods.WM_LBUTTONDOWN && HitTestCardEx(info.pt.X, info.pt.Y) == "hit")
                    {
                        _swallowing = true;
                        return new IntPtr(1);
                    }
                    if (msg == NativeMethods.WM_LBUTTONUP && _swallowing)
                    {
                        _swallowing = false;
                        var pt = info.pt;
                        Dispatcher.BeginInvoke(new Action(() => RelayClick(pt.X, pt.Y)));
                        return new IntPtr(1);
                    }
                }
            }
            catch (Exception ex) { Log.Error("点击接力钩子异常", ex); }
            return NativeMethods.CallNextHookEx(_hook, nCode, wParam, lParam);
        }

        private async void RelayClick(int x, int y)
        {
            if (!TryScreenToCss(x, y, out double cx, out double cy)) return;
            Log.Info("点击接力 (" + x + "," + y + ") → CSS(" + cx.ToString("F0") + "," + cy.ToString("F0") + ")："
                     + await ExecuteScriptAsync(AuthBridge.SyntheticClickScript(cx, cy)));
        }

        private enum HitKind { Card, Desktop, Other }

        /// <summary>The one classification of the window under a physical point that the guard and the hit tests share.</summary>
        private HitKind Classify(int x, int y, out IntPtr w, out string cls, out uint pid)
        {
            w = NativeMethods.WindowFromPhysicalPoint(new NativeMethods.POINT { X = x, Y = y });
            cls = NativeMethods.ClassOf(w);
            NativeMethods.GetWindowThreadProcessId(w, out pid);
            if (w == IntPtr.Zero) return HitKind.Desktop;
            if (_hwnd != IntPtr.Zero && (w == _hwnd || NativeMethods.IsChild(_hwnd, w))) return HitKind.Card;
            string root = NativeMethods.ClassOf(NativeMethods.GetAncestor(w, NativeMethods.GA_ROOT));
            return root == "Progman" || root == "WorkerW" ? HitKind.Desktop : HitKind.Other;
        }

        public string RelayGuardAt(int x, int y)
        {
            return Classify(x, y, out _, out string cls, out uint pid) == HitKind.Other ? "above:" + cls + "#" + pid : "desktop";
        }

        public string HitTestCardEx(int x, int y)
        {
            if (!IsCardVisible) return "hidden";
            if (!NativeMethods.GetWindowRect(_hwnd, out var r)) return "no-rect";
            if (x < r.Left || x >= r.Right || y < r.Top || y >= r.Bottom) return "outside";
            var guard = RelayGuardAt(x, y);
            if (guard != "desktop") return guard;
            return ClickRelayActive ? "hit" : "no-relay";
        }

        public string HitDiagAt(int x, int y)
        {
            var kind = Classify(x, y, out IntPtr w, out string cls, out uint pid);
            string label = kind == HitKind.Card ? "[卡片]" : kind == HitKind.Desktop ? "[桌面层]" : "[别的应用]";
            string zscan = "desktop";
            IntPtr self = _hwnd;
            NativeMethods.EnumWindows((top, lp) =>
            {
                if (top == self || !NativeMethods.IsWindowVisible(top)) return true;
                string c = NativeMethods.ClassOf(top);
                if (c == "Progman" || c == "WorkerW") return true;
                if (!NativeMethods.GetWindowRect(top, out var tr) || x < tr.Left || x >= tr.Right || y < tr.Top || y >= tr.Bottom) return true;
                NativeMethods.GetWindowThreadProcessId(top, out uint tp);
                zscan = c + "#" + tp;
                return false;
            }, IntPtr.Zero);
            string css = TryScreenToCss(x, y, out double cx, out double cy) ? cx.ToString("F0") + "," + cy.ToString("F0") : "?";
            return "verdict=" + HitTestCardEx(x, y) + " wfp=0x" + w.ToInt64().ToString("X") + "(" + cls + "#" + pid + ")" + label
                   + " zscan=" + zscan + " css=(" + css + ")";
        }

        public bool TryGetCardCenterScreen(out int x, out int y)
        {
            x = y = 0;
            if (!IsCardVisible || !NativeMethods.GetWindowRect(_hwnd, out var r) || r.Right <= r.Left) return false;
            x = (r.Left + r.Right) / 2;
            y = (r.Top + r.Bottom) / 2;
            return true;
        }

        /// <summary>A page CSS point to a physical screen point: origin + CSS × zoom × scale.</summary>
        public bool TryCssToScreen(double cssX, double cssY, out int x, out int y)
        {
            x = y = 0;
            if (_hwnd == IntPtr.Zero || !NativeMethods.GetWindowRect(_hwnd, out var r)) return false;
            double k = _pageZoom * Scale();
            x = r.Left + (int)Math.Round(cssX * k);
            y = r.Top + (int)Math.Round(cssY * k);
            return true;
        }

        private bool TryScreenToCss(int x, int y, out double cssX, out double cssY)
        {
            cssX = cssY = 0;
            if (_hwnd == IntPtr.Zero || !NativeMethods.GetWindowRect(_hwnd, out var r)) return false;
            double k = _pageZoom * Scale();
            cssX = (x - r.Left) / k;
            cssY = (y - r.Top) / k;
            return true;
        }

        // ------------------------------------------------------------------ 卡面（壁纸垫底）

        /// <summary>A capture is used only when it has the window's size within 2 % each way.</summary>
        internal static bool SnapFitsWindow(WallSnapshot.Result snap, System.Drawing.Rectangle windowRect)
        {
            if (snap == null || snap.Width <= 0 || snap.Height <= 0 || windowRect.Width <= 0 || windowRect.Height <= 0) return false;
            return Math.Abs(snap.Width - windowRect.Width) <= windowRect.Width * 0.02
                   && Math.Abs(snap.Height - windowRect.Height) <= windowRect.Height * 0.02;
        }

        /// <summary>Samples until two samples in a row agree; at the timeout returns the last sample.</summary>
        public static async Task<int> WaitUntilStableAsync(Func<int> sample, int timeoutMs)
        {
            var sw = Stopwatch.StartNew();
            int last = sample();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                await Task.Delay(40);
                int cur = sample();
                if (cur == last) return cur;
                last = cur;
            }
            return last;
        }

        /// <summary>Debounced: several changes in a row give one capture.</summary>
        public void ScheduleApplySkin()
        {
            if (_skinTimer == null)
            {
                _skinTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
                _skinTimer.Tick += (s, a) => { _skinTimer.Stop(); ApplySkinAsync(); };
            }
            _skinTimer.Stop();
            _skinTimer.Start();
        }

        private System.Drawing.Rectangle CardRectPhys()
        {
            NativeMethods.GetWindowRect(_hwnd, out var r);
            return System.Drawing.Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
        }

        private async void ApplySkinAsync()
        {
            if (_core == null || _tornDown) return;
            if (_skinBusy) { _skinAgain = true; return; }
            // WallSnapshot shows the window again when it restores it; a hidden card waits for
            // the reveal resync.
            if (!IsCardVisible) { Log.Info("卡片隐藏中，暂不抓取壁纸"); return; }
            _skinBusy = true;
            try
            {
                await WaitUntilStableAsync(() => CardRectPhys().GetHashCode(), 1500);
                WallSnapshot.Result snap = null;
                for (int i = 0; i < 3 && IsCardVisible; i++)
                {
                    var s = await WallSnapshot.CaptureBehindAsync(_hwnd);
                    EnforceHidden();
                    Log.Info("壁纸抓取：" + s.Diag);
                    if (s.DataUrl != null && SnapFitsWindow(s, CardRectPhys())) { snap = s; break; }
                    Log.Warn("壁纸抓取与窗口尺寸不符，重抓（第 " + (i + 1) + " 次）");
                }
                var c = Config.Current;
                bool glass = string.Equals(c.Skin, "glass", StringComparison.OrdinalIgnoreCase);
                bool dark = AuthBridge.IsDarkCard(snap != null ? snap.Lum : -1, c.Opacity, glass, _skinDark);
                _skinDark = dark;
                var res = await ExecuteScriptAsync(AuthBridge.CardSkinScript(snap?.DataUrl, c.Opacity, glass, SkinBlurPx, dark,
                    glass ? snap?.BlurDataUrl : null));
                Log.Info("卡面样式已应用：" + res);
            }
            catch (Exception ex) { Log.Error("卡面样式应用失败", ex); }
            finally
            {
                _skinBusy = false;
                if (_skinAgain) { _skinAgain = false; ScheduleApplySkin(); }
            }
        }

        // ------------------------------------------------------------------ 测试钩子

        public IntPtr TestHwnd { get { return _hwnd; } }
        public double TestZoom { get { return PageZoom; } }

        public void TestMoveAndSize(double x, double y, double w, double h)
        {
            Width = w;
            Height = h;
            PlaceDip(x, y, w, h);
        }

        public void TestSetHeight(double h)
        {
            Height = h;
            EnforceHidden();
        }

        public void TestSizeDip(out double w, out double h)
        {
            NativeMethods.GetWindowRect(_hwnd, out var r);
            double s = Scale();
            w = (r.Right - r.Left) / s;
            h = (r.Bottom - r.Top) / s;
        }
    }
}
