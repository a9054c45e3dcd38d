/*
 * Hosts a WebView2 login page and a local appearance panel in one window, and the caption buttons
 * switch between them. On load it creates the WebView2 core, registers page scripts, loads the
 * configured URL and polls a bridge script every 1.5 seconds. Changes in token length raise
 * AuthChanged, and a fresh bridge result raises LoginSucceeded. The appearance panel fills its
 * controls from Config.Current; user edits are debounced, written back, saved and pushed to the
 * Card window. A static event lets the card push its view choice back into the radio buttons while
 * this window is open.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace SydaLor
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Guards OnLoaded so the WebView2 setup runs once, even if Loaded is raised again.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// True while code, rather than the user, sets the appearance controls. OnLookChanged then
        /// returns early, so filling the controls does not queue a save back to the config.
        /// </summary>
        private bool _loading;          
        /// <summary>
        /// True while the appearance panel is shown. It blocks the automatic jump to the QR page
        /// and the LoginSucceeded event, and FitLookWindowHeight only works when it is set.
        /// </summary>
        private bool _lookMode;         
        private CoreWebView2 _core;
        /// <summary>
        /// Created in OnLoaded. It calls RunBridgeAsync every 1.5 seconds, then re-runs the login
        /// text script.
        /// </summary>
        private DispatcherTimer _bridgeTimer;
        /// <summary>
        /// Created lazily by QueueApply and used as a restartable 200 ms debounce before ApplyLook.
        /// </summary>
        private DispatcherTimer _applyTimer;
        /// <summary>
        /// Kept in a field so OnClosed can remove this exact delegate from the static event.
        /// </summary>
        private Action<string> _onCardViewChanged;

        public event Action AuthChanged;

        public event Action LoginSucceeded;

        /// <summary>
        /// Set the first time NavigationCompleted redirects an anonymous session to the login URL,
        /// so the redirect happens at most once per window.
        /// </summary>
        private bool _autoQrDone;

        public SettingsWindow()
        {
            InitializeComponent();

            TxtSubTitle.Text = "登录";
            Title = "知派课表 · 登录";

            Loaded += OnLoaded;
            Closed += OnClosed;
            PreviewKeyDown += OnPreviewKeyDown;

            BtnClose.Click += (s, e) => Close();
            BtnQrLogin.Click += (s, e) => QrLogin();
            BtnLook.Click += (s, e) => ShowLookPanel();

            SlWidth.ValueChanged += (s, e) => OnLookChanged();
            SlHeight.ValueChanged += (s, e) => OnLookChanged();
            SlOpacity.ValueChanged += (s, e) => OnLookChanged();
            SlCorner.ValueChanged += (s, e) => OnLookChanged();
            CkAutoHeight.Checked += (s, e) => OnLookChanged();
            CkAutoHeight.Unchecked += (s, e) => OnLookChanged();
            RbToday.Checked += (s, e) => OnLookChanged();
            RbWeek.Checked += (s, e) => OnLookChanged();
            RbStandard.Checked += (s, e) => OnLookChanged();
            RbGlass.Checked += (s, e) => OnLookChanged();

            // Runs when the card changes its view. It checks Week for anything except "today",
            // case-insensitively. Because _loading is set, the Checked events it fires do not
            // queue an apply that would save the same value back.
            _onCardViewChanged = v =>
            {
                try
                {
                    _loading = true;
                    var week = !string.Equals(v, "today", StringComparison.OrdinalIgnoreCase);
                    RbWeek.IsChecked = week;
                    RbToday.IsChecked = !week;
                }
                finally { _loading = false; }
            };
            NotifyCardViewChanged += _onCardViewChanged;

            BtnApplyPos.Click += (s, e) => ApplyPositionFromBoxes();
            BtnBottomRight.Click += (s, e) => MoveToBottomRight();
        }

        private const double LoginWidth = 420;
        private const double LoginHeight = 600;       
        private const double LookWidth = 470;         
        private const double LookFallbackHeight = 600;
        private const double TitleBarHeight = 44;

        /// <summary>
        /// Vertical padding around the look content. FitLookWindowHeight and LookSizeMetrics both
        /// add or subtract it together with TitleBarHeight, so the two agree.
        /// </summary>
        private const double LookPaddingV = 36;

        /// <summary>
        /// The desktop card window. It may be null, and every use checks for that first.
        /// </summary>
        public MainWindow Card { get; set; }

        /// <summary>
        /// Static, so the card can raise a view change through RaiseCardViewChanged without holding
        /// a reference to this window. The subscription added in the constructor is removed again
        /// in OnClosed.
        /// </summary>
        private static Action<string> _viewChanged;

        public static event Action<string> NotifyCardViewChanged
        {
            add => _viewChanged += value;
            remove => _viewChanged -= value;
        }

        /// <summary>
        /// Reads the delegate into a local first, so a handler removed during the call cannot cause
        /// a null invoke.
        /// </summary>
        public static void RaiseCardViewChanged(string view)
        {
            var a = _viewChanged;
            if (a != null) a(view);
        }

        /// <summary>
        /// Picks the fixed size for the mode and raises it to MinWidth/MinHeight if smaller. Within
        /// 0.5 DIP of the current size it neither resizes nor logs. In look mode the height is only
        /// a fallback that FitLookWindowHeight replaces later.
        /// </summary>
        private void ApplyModeSize(bool look)
        {
            double w = look ? LookWidth : LoginWidth;
            double h = look ? LookFallbackHeight : LoginHeight;
            if (w < MinWidth) w = MinWidth;
            if (h < MinHeight) h = MinHeight;

            if (Math.Abs(Width - w) < 0.5 && Math.Abs(Height - h) < 0.5) return;
            Width = w;
            Height = h;
            Log.Info("登录/设置窗尺寸 → " + (int)w + "x" + (int)h +
                     "（" + (look ? "外观面板 · 待按内容贴合" : "扫码登录") + "）");
        }

        /// <summary>
        /// Resizes the window height to fit the look content. The content width is the window width
        /// minus 42, with a floor of 200; for example, 470 gives 428. It measures at that width
        /// with unlimited height. The target is 44 + 36 + desired height, raised to MinHeight and
        /// capped at 92% of the work area. For example, content of 500 gives 580; on a 1040-high
        /// work area the cap is 956.8, and Ceiling rounds up.
        /// </summary>
        private void FitLookWindowHeight()
        {
            try
            {
                if (!_lookMode) return;

                double panelW = Math.Max(200, (ActualWidth > 0 ? ActualWidth : LookWidth) - 40 - 2);
                LookContent.Measure(new Size(panelW, double.PositiveInfinity));
                double contentDesired = LookContent.DesiredSize.Height;
                // Marks the panel for a new measure, so the next layout pass measures it again
                // with its real constraints instead of keeping the unlimited-height result.
                LookContent.InvalidateMeasure();

                double want = TitleBarHeight + LookPaddingV + contentDesired;

                double minH = MinHeight;
                if (want < minH) want = minH;

                var domain = System.Windows.SystemParameters.WorkArea;
                double capH = domain.Height * 0.92;
                if (want > capH) want = capH;
                want = Math.Ceiling(want);

                double before = Height;
                if (Math.Abs(before - want) < 0.5) return;
                Height = want;
                Log.Info(string.Format("外观面板高度按内容贴合：{0:F0} → {1:F0}（内容实测 {2:F0}）",
                                       before, want, contentDesired));
            }
            catch (Exception ex) { Log.Error("外观面板高度贴合失败（保持当前高度）", ex); }
        }

        /// <summary>
        /// Reports the same measurement as FitLookWindowHeight without resizing. availH is the
        /// window height minus title bar and padding, and blank is availH minus the measured
        /// content. For example, height 600 with content 480 gives availH 520 and blank 40. A
        /// negative blank means the content is taller than the space.
        /// </summary>
        public void LookSizeMetrics(out double winW, out double winH,
                                    out double contentH, out double availH,
                                    out double blank, out double workAreaH)
        {
            winW = Width; winH = Height;
            workAreaH = System.Windows.SystemParameters.WorkArea.Height;
            contentH = 0;
            availH = Math.Max(0, Height - TitleBarHeight - LookPaddingV);
            blank = 0;
            try
            {
                double panelW = Math.Max(200, (ActualWidth > 0 ? ActualWidth : LookWidth) - 40 - 2);
                LookContent.Measure(new Size(panelW, double.PositiveInfinity));
                contentH = LookContent.DesiredSize.Height;
                LookContent.InvalidateMeasure();
                blank = availH - contentH;
            }
            catch (Exception ex) { Log.Error("外观面板尺寸取证失败", ex); }
        }
        /// <summary>
        /// Formats the metrics as one line. availH is printed as the content-area height and
        /// contentH as the measured height. Any failure comes back as text instead of an exception.
        /// </summary>
        public string LookSizeReport()
        {
            try
            {
                double w, h, c, a, b, wa;
                LookSizeMetrics(out w, out h, out c, out a, out b, out wa);
                return string.Format("窗口 {0:F0}x{1:F0} DIP | 内容区高 {2:F0} | 内容实测 {3:F0} | 下方空白 {4:F0} | 工作区高 {5:F0}",
                                     w, h, a, c, b, wa);
            }
            catch (Exception ex) { return "尺寸取证异常：" + ex.Message; }
        }

        /// <summary>
        /// When true, OnNavigationCompleted does not redirect an anonymous session to the QR login
        /// page.
        /// </summary>
        public bool SuppressAutoQr { get; set; }

        /// <summary>
        /// Last token length reported by the bridge. -1 means none has been seen yet, so the first
        /// reading is stored without raising AuthChanged.
        /// </summary>
        private int _lastPersistLen = -1;

        /// <summary>「扫码登录」：切回登录视图（WebView），用户用微信扫小程序码。</summary>
        private void QrLogin()
        {
            ShowWebPanel();
            Log.Info("切到扫码登录页（请用微信扫一扫扫描小程序码）");
            Navigate(AuthBridge.LoginUrl());
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Log.Info("Esc 关闭登录窗口");
                Close();
            }
        }

        /// <summary>
        /// Hides the look panel, shows the WebView, and swaps which caption button uses the active
        /// style. Clearing _lookMode here lets the bridge raise LoginSucceeded again.
        /// </summary>
        private void ShowWebPanel()
        {
            _lookMode = false;
            ApplyModeSize(false);
            LookPanel.Visibility = Visibility.Collapsed;
            Web.Visibility = Visibility.Visible;
            BtnLook.Style = (Style)FindResource("CaptionButton");
            BtnQrLogin.Style = (Style)FindResource("CaptionActiveButton");
            TxtSubTitle.Text = "登录";
            Title = "知派课表 · 登录";
        }

        /// <summary>「外观」：改成外观/尺寸/透明度面板（遮住 WebView，直接调卡片）。</summary>
        private void ShowLookPanel()
        {
            // Set before ApplyModeSize and before the deferred fit, because FitLookWindowHeight
            // returns early unless it is true.
            _lookMode = true;
            ApplyModeSize(true);
            LoadLookFromConfig();
            LookPanel.Visibility = Visibility.Visible;
            Web.Visibility = Visibility.Collapsed;
            BtnQrLogin.Style = (Style)FindResource("CaptionButton");
            BtnLook.Style = (Style)FindResource("CaptionActiveButton");
            TxtSubTitle.Text = "设置";
            Title = "知派课表 · 设置";
            // Deferred to Loaded priority, so the measurement runs after the panel is visible and
            // layout has used the new width.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(FitLookWindowHeight));
            Log.Info("登录/设置窗切到「外观」面板（外观改动即时生效，自动记住）");
        }

        /// <summary>
        /// Copies the normalized config into the controls, clamped to each control's range. Opacity
        /// is stored as 0 to 1 and shown as a percentage. Auto height disables the height slider.
        /// If either coordinate is negative, both boxes show 0. All of this runs under _loading so
        /// no apply is queued.
        /// </summary>
        private void LoadLookFromConfig()
        {
            try
            {
                _loading = true;
                var c = Config.Current;
                c.Normalize();
                SlWidth.Value = Clamp(c.Width, SlWidth.Minimum, SlWidth.Maximum);
                SlHeight.Value = Clamp(c.Height, SlHeight.Minimum, SlHeight.Maximum);
                CkAutoHeight.IsChecked = (c.FitMode != "fixed");
                SlHeight.IsEnabled = c.FitMode == "fixed";
                SlOpacity.Value = Clamp(c.Opacity * 100.0, SlOpacity.Minimum, SlOpacity.Maximum);
                SlCorner.Value = Clamp(c.CornerRadius, SlCorner.Minimum, SlCorner.Maximum);
                RbWeek.IsChecked = !string.Equals(c.CardView, "today", StringComparison.OrdinalIgnoreCase);
                RbToday.IsChecked = string.Equals(c.CardView, "today", StringComparison.OrdinalIgnoreCase);

                bool glass = "glass".Equals(c.Skin, StringComparison.OrdinalIgnoreCase);
                RbGlass.IsChecked = glass;
                RbStandard.IsChecked = !glass;
                double px = c.X, py = c.Y;
                if (px < 0 || py < 0) { px = 0; py = 0; }   
                TxtX.Text = Math.Round(px).ToString("0");
                TxtY.Text = Math.Round(py).ToString("0");
                UpdateLabels();
            }
            catch (Exception ex) { Log.Error("读取外观配置失败", ex); }
            finally { _loading = false; }
        }

        /// <summary>
        /// Shared handler for every slider, checkbox and radio change. It keeps the height slider
        /// enabled only when auto height is off, refreshes the labels and schedules a debounced
        /// apply.
        /// </summary>
        private void OnLookChanged()
        {
            if (_loading) return;
            SlHeight.IsEnabled = !(CkAutoHeight.IsChecked == true);
            UpdateLabels();
            QueueApply();
        }

        private void QueueApply()
        {
            if (_applyTimer == null)
            {
                _applyTimer = new DispatcherTimer();
                _applyTimer.Interval = TimeSpan.FromMilliseconds(200);
                _applyTimer.Tick += (s, e) => { _applyTimer.Stop(); ApplyLook(); };
            }
            // Stopping and then starting the timer restarts the 200 ms wait. Dragging a slider
            // therefore produces one apply, 200 ms after the last change.
            _applyTimer.Stop();
            _applyTimer.Start();
        }

        /// <summary>
        /// Writes the control values into Config.Current, normalizes and saves them, then asks the
        /// card to reapply its appearance. Week is stored only when its radio button is checked,
        /// and glass only when Glass is checked.
        /// </summary>
        private void ApplyLook()
        {
            try
            {
                var c = Config.Current;
                c.Width = SlWidth.Value;
                c.FitMode = CkAutoHeight.IsChecked == true ? "auto" : "fixed";
                c.Height = SlHeight.Value;
                c.Opacity = SlOpacity.Value / 100.0;
                c.CornerRadius = SlCorner.Value;
                c.CardView = RbWeek.IsChecked == true ? "week" : "today";
                c.Skin = RbGlass.IsChecked == true ? "glass" : "standard";
                c.Normalize();
                Config.Save();
                if (Card != null) Card.ApplyAppearanceFromConfig();
                UpdateLabels();
                Log.Info("外观面板应用：宽=" + c.Width + " 高=" + c.Height +
                         " 模式=" + c.FitMode + " 透明=" + c.Opacity.ToString("F2") +
                         " 圆角=" + c.CornerRadius + " 视图=" + c.CardView + " 样式=" + c.Skin);
            }
            catch (Exception ex) { Log.Error("应用外观失败", ex); }
        }

        /// <summary>前端手动输入坐标 → 立刻把桌面卡片移到该位置（并记住）。</summary>
        private void ApplyPositionFromBoxes()
        {
            // Both boxes must parse as numbers under the current culture. Otherwise a message box
            // is shown and the config is left unchanged.
            try
            {
                double x, y;
                if (!double.TryParse(TxtX.Text.Trim(), out x) ||
                    !double.TryParse(TxtY.Text.Trim(), out y))
                {
                    MessageBox.Show("位置请填数字（单位：像素，按 100% 缩放计）。",
                                    "知派课表 - 外观", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                Config.Current.X = x;
                Config.Current.Y = y;
                Config.Save();
                if (Card != null) Card.ApplyAppearanceFromConfig();
                Log.Info("卡片位置 → X=" + x.ToString("F0") + " Y=" + y.ToString("F0"));
            }
            catch (Exception ex) { Log.Error("应用位置失败", ex); }
        }

        /// <summary>
        /// Places the card at the work area's bottom-right corner, minus the configured margin,
        /// with a floor of 0. For example, a right edge of 1920, a width of 360 and a margin of 16
        /// give X = 1544. The height comes from the live card when there is one, otherwise from the
        /// config. The result is saved and copied into the text boxes.
        /// </summary>
        private void MoveToBottomRight()
        {
            try
            {
                var wa = System.Windows.SystemParameters.WorkArea;   
                double w = Config.Current.Width;
                double h = (Card != null ? Card.Height : Config.Current.Height);
                double m = Config.Current.ScreenMargin;
                double x = Math.Max(0, wa.Right - w - m);
                double y = Math.Max(0, wa.Bottom - h - m);
                Config.Current.X = x;
                Config.Current.Y = y;
                Config.Save();
                TxtX.Text = Math.Round(x).ToString("0");
                TxtY.Text = Math.Round(y).ToString("0");
                if (Card != null) Card.ApplyAppearanceFromConfig();
                Log.Info("卡片贴到右下角 X=" + x.ToString("F0") + " Y=" + y.ToString("F0") +
                         "（工作区 " + wa.Right.ToString("F0") + "x" + wa.Bottom.ToString("F0") + "）");
            }
            catch (Exception ex) { Log.Error("贴到右下角失败", ex); }
        }

        /// <summary>
        /// Shows slider values truncated to whole numbers.
        /// </summary>
        private void UpdateLabels()
        {
            TxtWidth.Text = ((int)SlWidth.Value) + " px";
            TxtHeight.Text = ((int)SlHeight.Value) + " px";
            TxtOpacity.Text = ((int)SlOpacity.Value) + " %";
            TxtCorner.Text = ((int)SlCorner.Value) + " px";
        }

        private static double Clamp(double v, double min, double max)
        {
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }

        /// <summary>
        /// Async void handler, so the outer try/catch is what stops setup errors from escaping; on
        /// failure it logs and shows a message box. The document-created scripts are registered
        /// before Source is set, so they also run on the first page.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_initialized) return;
            _initialized = true;

            try
            {
                var env = await WebViewHost.GetEnvironmentAsync();
                WebViewHost.CaptureRuntimeVersion(env);
                await Web.EnsureCoreWebView2Async(env);
                _core = Web.CoreWebView2;
                _core.NewWindowRequested += OnNewWindowRequested;
                _core.WebMessageReceived += OnWebMessageReceived;
                Web.NavigationCompleted += OnNavigationCompleted;

                await _core.AddScriptToExecuteOnDocumentCreatedAsync(AuthBridge.EscCloseHookScript());
                Log.Info("登录窗已注入 Esc 关窗钩子");

                var guideRes = AuthBridge.UnwrapJson(
                    await _core.AddScriptToExecuteOnDocumentCreatedAsync(AuthBridge.GuideSuppressScript()));
                Log.Info("登录窗已挂载引导抑制脚本：" + guideRes);

                var cssRes = AuthBridge.UnwrapJson(
                    await _core.AddScriptToExecuteOnDocumentCreatedAsync(AuthBridge.LoginCompactCssScript()));
                Log.Info("登录窗已挂载登录页紧凑化脚本：" + cssRes);

                var fixRes = AuthBridge.UnwrapJson(
                    await _core.AddScriptToExecuteOnDocumentCreatedAsync(AuthBridge.LoginTextFixScript()));
                Log.Info("登录窗已挂载登录页文案统一脚本：" + fixRes);

                Web.Source = new Uri(Config.Current.Url);
                Log.Info("设置窗 WebView2 就绪，加载 " + Config.Current.Url);

                _bridgeTimer = new DispatcherTimer();
                _bridgeTimer.Interval = TimeSpan.FromMilliseconds(1500);
                // Each step has its own try/catch, so a failed bridge run does not skip re-running
                // the text script.
                _bridgeTimer.Tick += async (s, ev) =>
                {
                    try
                    {
                        await RunBridgeAsync();
                    }
                    catch (Exception ex)
                    {
                        Log.Error("桥接定时任务异常", ex);
                    }
                    try
                    {
                        await _core.ExecuteScriptAsync(AuthBridge.LoginTextFixScript());
                    }
                    catch (Exception ex)
                    {
                        Log.Error("登录页文案自愈异常", ex);
                    }
                };
                _bridgeTimer.Start();
            }
            catch (Exception ex)
            {
                Log.Error("设置窗 WebView2 初始化失败", ex);
                MessageBox.Show(
                    "WebView2 初始化失败：" + ex.Message +
                    "\n\n如缺少运行时，请安装：\n" +
                    "https://go.microsoft.com/fwlink/p/?LinkId=2124703",
                    "知派课表 - 设置", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Removes the handler from the static event, which would otherwise keep this closed window
        /// reachable and keep updating its controls. It also stops both timers and detaches the
        /// core's handlers.
        /// </summary>
        private void OnClosed(object sender, EventArgs e)
        {
            try
            {
                NotifyCardViewChanged -= _onCardViewChanged;
                if (_bridgeTimer != null) { _bridgeTimer.Stop(); _bridgeTimer = null; }
                if (_applyTimer != null) { _applyTimer.Stop(); _applyTimer = null; }
                if (_core != null)
                {
                    _core.NewWindowRequested -= OnNewWindowRequested;
                    _core.WebMessageReceived -= OnWebMessageReceived;
                    _core = null;
                }
                Log.Info("登录窗口已关闭（卡片继续运行）");
            }
            catch (Exception ex) { Log.Error("设置窗关闭清理异常", ex); }
        }

        /// <summary>
        /// Only the exact string message "zp-close" closes the window. Any other message is
        /// ignored, and failures to read the message end up in the catch.
        /// </summary>
        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                var msg = e.TryGetWebMessageAsString();
                if (msg == "zp-close")
                {
                    Log.Info("页面回传 " + msg + " → 关闭登录窗口");
                    Close();
                }
            }
            catch (Exception ex) { Log.Error("WebMessageReceived 处理失败", ex); }
        }

        /// <summary>
        /// Runs the bridge once after each successful navigation and logs the login state it
        /// reports. An anonymous result outside look mode leads to one redirect to the login URL,
        /// unless SuppressAutoQr is set.
        /// </summary>
        private async void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            try
            {
                Log.Info("设置窗页面加载 " + (e.IsSuccess ? "成功" : "失败") + "：" + CurrentUrl);
                if (!e.IsSuccess) return;

                var state = AuthBridge.ActionOf(await RunBridgeAsync());

                if (state == "anonymous")
                    Log.Info("设置窗登录态：未登录（用微信扫码，或切到「账号登录」输入用户名密码）");
                else if (state == "bridged" || state == "logged" || state == "same")
                    Log.Info("设置窗登录态：已登录，桌面卡片会自动同步");

                if (!_autoQrDone && !SuppressAutoQr && state == "anonymous" && !_lookMode)
                {
                    // Set before navigating, so the NavigationCompleted raised by the login page
                    // itself cannot redirect again.
                    _autoQrDone = true;   
                    Log.Info("设置窗未检测到登录态，自动跳转扫码登录页");
                    Navigate(AuthBridge.LoginUrl());
                }
            }
            catch (Exception ex) { Log.Error("设置窗 NavigationCompleted 处理失败", ex); }
        }

        /// <summary>
        /// Marking the event handled stops WebView2 from opening a popup window. Hosts ending in
        /// the portal suffix load in this view, and other http/https links go to Process.Start. Any
        /// other scheme is dropped.
        /// </summary>
        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            try
            {
                e.Handled = true;
                var uriStr = e.Uri;
                var u = new Uri(uriStr);
                if (u.Host.EndsWith("timetable-portal.example", StringComparison.OrdinalIgnoreCase))
                    Navigate(uriStr);
                else if (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)
                    System.Diagnostics.Process.Start(uriStr);
            }
            catch (Exception ex) { Log.Error("NewWindowRequested 处理失败", ex); }
        }

        /// <summary>
        /// Runs the bridge script and returns its unwrapped result, or "no-core" before WebView2 is
        /// ready. It raises AuthChanged when a known token length changes to a different
        /// non-negative length, for example 0 to 180. Negative lengths are neither compared nor
        /// stored.
        /// </summary>
        private async Task<string> RunBridgeAsync()
        {
            if (_core == null) return "no-core";
            var raw = AuthBridge.UnwrapJson(
                await _core.ExecuteScriptAsync(AuthBridge.BridgeScript()));
            var action = AuthBridge.ActionOf(raw);
            var tokenLen = AuthBridge.PersistLenOf(raw);
            if (action == "bridged")
                Log.Info("扫码登录态已桥接 → localStorage.lp_widget_token（token 长度 " + tokenLen + "）");

            if (_lastPersistLen >= 0 && tokenLen >= 0 && tokenLen != _lastPersistLen)
            {
                Log.Info("登录态变化：localStorage token 长度 " + _lastPersistLen + " → " + tokenLen + "，通知卡片重载");
                var a = AuthChanged;
                if (a != null) a();
            }
            if (tokenLen >= 0) _lastPersistLen = tokenLen;

            // Raised on every "bridged" result outside look mode, including those from timer
            // ticks, not only the first one.
            if (action == "bridged" && !_lookMode)
            {
                Log.Info("扫码登录刚成功（bridged）→ 请求壳层收起登录窗");
                var ls = LoginSucceeded;
                if (ls != null) ls();
            }
            return raw;
        }

        public bool IsWebViewReady { get { return _core != null; } }

        public bool IsLookMode { get { return _lookMode; } }

        /// <summary>
        /// Empty while the core is missing or if reading Source throws.
        /// </summary>
        public string CurrentUrl
        {
            get
            {
                try
                {
                    return _core == null ? "" : _core.Source;
                }
                catch
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// True only when the probe script returns exactly "login-pane". A missing core or any
        /// exception gives false.
        /// </summary>
        public async Task<bool> IsShowingLoginPaneAsync()
        {
            try
            {
                if (_core == null) return false;
                var raw = AuthBridge.UnwrapJson(
                    await _core.ExecuteScriptAsync(AuthBridge.LoginPaneProbeScript()));
                return raw == "login-pane";
            }
            catch { return false; }
        }

        /// <summary>
        /// Before the core exists, setting Web.Source queues the URL so WebView2 loads it once
        /// initialized.
        /// </summary>
        public void Navigate(string url)
        {
            try
            {
                Log.Info("设置窗导航 → " + url);
                if (_core != null) _core.Navigate(url);
                else Web.Source = new Uri(url);
            }
            catch (Exception ex) { Log.Error("设置窗导航失败：" + url, ex); }
        }

        /// <summary>
        /// Returns the unwrapped script result, or "" when the core is missing or the call fails.
        /// Callers therefore cannot tell an empty result from a failure.
        /// </summary>
        public async Task<string> ExecuteScriptAsync(string js)
        {
            try
            {
                if (_core != null) return AuthBridge.UnwrapJson(await _core.ExecuteScriptAsync(js));
            }
            catch (Exception ex) { Log.Error("设置窗脚本执行失败", ex); }
            return "";
        }

        public async Task<string> BridgeOnceAsync()
        {
            return await RunBridgeAsync();
        }

        public void ShowLookPanelForTest()
        {
            ShowLookPanel();
        }

        /// <summary>
        /// Sets the controls under _loading, the same way LoadLookFromConfig does, then calls
        /// ApplyLook directly. This skips the 200 ms debounce, so the change is saved before the
        /// method returns.
        /// </summary>
        public void SetLookForTest(double width, double height, bool autoHeight,
                                   double opacityPercent, double corner, string view)
        {
            _loading = true;
            try
            {
                SlWidth.Value = Clamp(width, SlWidth.Minimum, SlWidth.Maximum);
                SlHeight.Value = Clamp(height, SlHeight.Minimum, SlHeight.Maximum);
                CkAutoHeight.IsChecked = autoHeight;
                SlHeight.IsEnabled = !autoHeight;
                SlOpacity.Value = Clamp(opacityPercent, SlOpacity.Minimum, SlOpacity.Maximum);
                SlCorner.Value = Clamp(corner, SlCorner.Minimum, SlCorner.Maximum);
                var week = !string.Equals(view, "today", StringComparison.OrdinalIgnoreCase);
                RbWeek.IsChecked = week;
                RbToday.IsChecked = !week;
            }
            finally
            {
                _loading = false;
            }
            ApplyLook();
        }
    }
}
