/*
 * Reparents an already created window into the desktop's wallpaper layer below the icons. TryMount
 * first judges the desktop layout from the live window tree and logs a snapshot. It then
 * broadcasts 0x052C to Progman, which happens at most once per process. Next it builds an ordered
 * list of candidate parents and tries each in turn. TryMountPlan hides the child, optionally adds
 * WS_EX_LAYERED, reparents it, checks the parent it actually got, rolls back on mismatch and fixes
 * Z order. The static properties hold the last result for later probes and for Unmount, which only
 * acts once a successful mount has set Handle.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;

namespace SydaLor
{
    /// <summary>
    /// 把窗口摆到"壁纸底下"。
    ///
    /// 先摸清这台机器上桌面到底长什么样，再针对性挂载。
    ///
    /// 24H2+（RaisedDesktop）：
    ///   Progman 带 NOREDIRECTIONBITMAP(0x200000)，或 DefView 直接是 Progman 的子窗口。
    ///   → 挂载点 = Progman（DefView 所在层），或 Progman 下的 WorkerW 子窗口。
    ///
    /// 23H2-：DefView 被甩给后继的空 WorkerW。
    ///   → 挂载点 = 那个空 WorkerW；若找不到，再退到"全屏 WorkerW"。
    ///
    /// 除 Progman 直挂兜底外，所有方案都会给窗口加 LAYERED。
    /// </summary>
    internal static class WorkerW
    {
        /// <summary>
        /// EnsureLayered ORs this into the extended style together with WS_EX_LAYERED.
        /// </summary>
        private const int WS_EX_NOACTIVATE = 0x08000000;

        /// <summary>
        /// Set to the winning plan's Note on success; it stays "none" until then and is not reset
        /// by later failures or by Unmount.
        /// </summary>
        public static string Strategy { get; private set; } = "none";
        /// <summary>
        /// Overwritten by each outcome: an empty handle, a missing Progman during the broadcast, no
        /// plans, the success summary, or total failure.
        /// </summary>
        public static string Detail { get; private set; } = "";
        public static string Diagnostics { get; private set; } = "";

        /// <summary>系统创建的 Progman — 所有桌面层的树根。</summary>
        public static IntPtr ProgmanHandle { get; private set; }

        /// <summary>
        /// 当前挂载使用的 Z 序容器。
        /// 24H2+ 为 Progman 或其 WorkerW 子窗口；23H2- 为后续 WorkerW 或全屏 WorkerW。
        /// </summary>
        public static IntPtr Handle { get; private set; }

        /// <summary>当前 Z 序容器内的 DefView（若有）。</summary>
        public static IntPtr LastDefView { get; private set; }

        /// <summary>探针里会用到：24H2+ 是否 RaisedDesktop（合成模式）。</summary>
        public static bool IsRaisedDesktop { get; private set; }

        /// <summary>探针用：当前挂载是否需要/用了 LAYERED。</summary>
        public static bool NeedsLayering { get; private set; }

        /// <summary>探针用：报告里需要如实展示 LAYERED 是否真正生效。</summary>
        public static bool LayerApplied { get; private set; }

        // ------------------------------------------------------------------
        // 挂载入口
        // ------------------------------------------------------------------

        /// <summary>
        /// 把已经创建好的窗口挂到合适的壁纸层容器。
        /// </summary>
        public static bool TryMount(nint childHwnd)
        {
            // A zero handle fails before any detection, broadcast or logging, and leaves every
            // other property untouched.
            if (childHwnd == IntPtr.Zero) { Detail = "childHwnd 为空"; return false; }

            // --- 1. 先做"诊断"，再做"挂载" ---
            IsRaisedDesktop = DetectRaisedDesktop();
            // IsRaisedDesktop has to be set before CollectPlans runs, because the plan for the
            // WorkerW under Progman is only added when it is true.
            Log.Info($"桌面模式判定：RaisedDesktop(24H2+)={IsRaisedDesktop}");
            // Snapshots are taken before and after the broadcast, so the log shows what the
            // message changed in the window tree.
            Log.Info("挂载前桌面结构：\n" + Snapshot());

            // --- 2. 只发一次广播，保证之后的查找空间稳定 ---
            SpawnWorkerW();

            Log.Info("挂载后桌面结构（发过 0x052C 之后）：\n" + Snapshot());

            // --- 3. 按顺序尝试所有可能的方案，直到一个成功 ---
            var plans = CollectPlans();
            // An empty list returns without touching Handle or Strategy, so values from an earlier
            // successful mount survive.
            if (plans.Count == 0) { Detail = "未找到任何可挂载的壁纸层目标"; Log.Warn(Detail); return false; }

            // Plans are tried in CollectPlans order, and the first one whose reparent is confirmed
            // ends the loop; later plans are never attempted.
            foreach (var p in plans)
            {
                // Both flags are reset for each plan, so a failed attempt's layering state does
                // not carry over into the next plan or the final report.
                NeedsLayering = p.NeedLayered;
                LayerApplied = false;

                if (TryMountPlan(childHwnd, p, out var why))
                {
                    // Handle is only assigned here, so Unmount does nothing until some plan has
                    // succeeded.
                    Handle = p.Target;
                    Strategy = p.Note;
                    // For example, target 0x10010 with no DefView and no worker gives
                    // "parent=0x10010 defView=0x0 worker=0x0 layered=True".
                    Detail = $"parent=0x{(long)p.Target:X} defView=0x{(long)p.DefView:X} worker=0x{(long)p.Worker:X} layered={LayerApplied}";
                    Log.Info($"壁纸层挂载成功：{Detail}（是否真的显示以像素探针为准）");
                    return true;
                }

                Log.Info($"方案失败 [{p}]：{why}");
            }

            Detail = "所有壁纸层挂载方案均失败";
            Log.Warn(Detail);
            return false;
        }

        // ------------------------------------------------------------------
        // 3. 模式判定（以现象判定，不读系统版本号做逻辑分支）
        // ------------------------------------------------------------------

        private static bool DetectRaisedDesktop()
        {
            // Judges the mode from what can be observed: either Progman has
            // WS_EX_NOREDIRECTIONBITMAP or SHELLDLL_DefView is its direct child. A missing Progman
            // or any exception counts as not raised.
            try
            {
                var progman = NativeMethods.FindWindow("Progman", null);
                // ProgmanHandle is refreshed here, in SpawnWorkerW and in CollectPlans, so it
                // always reflects the most recent lookup.
                ProgmanHandle = progman;
                if (progman == IntPtr.Zero) return false;

                int ex = NativeMethods.GetWindowLong(progman, NativeMethods.GWL_EXSTYLE);
                bool noRedir = (ex & NativeMethods.WS_EX_NOREDIRECTIONBITMAP) != 0;
                bool defViewChild = NativeMethods.FindWindowEx(progman, IntPtr.Zero, "SHELLDLL_DefView", null) != IntPtr.Zero;
                Log.Info($"Progman exStyle=0x{(uint)ex:X} NOREDIRECTIONBITMAP={noRedir} DefViewIsChild={defViewChild}");
                return noRedir || defViewChild;
            }
            catch (Exception ex) { Log.Error("DetectRaisedDesktop 异常", ex); return false; }
        }

        /// <summary>
        /// Makes the child a top-level window again by passing a zero parent. Handle, Strategy and
        /// the child's style are left as they were, and exceptions are logged instead of thrown.
        /// </summary>
        public static void Unmount(nint childHwnd)
        {
            try
            {
                if (childHwnd != IntPtr.Zero && Handle != IntPtr.Zero) NativeMethods.SetParent(childHwnd, IntPtr.Zero);
            }
            catch (Exception ex) { Log.Error("Unmount 异常", ex); }
        }

        // ------------------------------------------------------------------
        // 4. 广播 0x052C —— 让 Explorer 生成 WorkerW 层
        // ------------------------------------------------------------------

        private static bool _spawned;

        private static void SpawnWorkerW()
        {
            // The flag is set before Progman is looked up, so even a run where Progman is missing
            // suppresses the broadcast on every later TryMount.
            if (_spawned) return;
            _spawned = true;

            var progman = NativeMethods.FindWindow("Progman", null);
            ProgmanHandle = progman;
            if (progman == IntPtr.Zero) { Detail = "FindWindow(\"Progman\") 返回 0"; return; }

            nint sink;
            // Sends the same message twice, first with the argument pair 0xD/0x1 and then with
            // zeros, each with a 1000 ms timeout. A 120 ms pause follows each send. The results
            // are only logged and never checked.
            var r1 = NativeMethods.SendMessageTimeout(progman, NativeMethods.WM_USER_SPAWN_WORKERW, new IntPtr(0xD), new IntPtr(0x1), 0, 1000, out sink);
            var err1 = Marshal.GetLastWin32Error();
            Thread.Sleep(120);
            var r2 = NativeMethods.SendMessageTimeout(progman, NativeMethods.WM_USER_SPAWN_WORKERW, IntPtr.Zero, IntPtr.Zero, 0, 1000, out sink);
            Thread.Sleep(120);

            // Each "err" value is the error of its own send: A's is read right after the first call.
            Log.Info($"0x052C 返回：A=0x{r1.ToInt64():X}(err {err1})  B=0x{r2.ToInt64():X}(err {Marshal.GetLastWin32Error()})");
        }

        // ------------------------------------------------------------------
        // 5. 收集候选挂载方案（按认知模型排序）
        // ------------------------------------------------------------------

        private sealed class Plan
        {
            public IntPtr Target;      // 直接挂载目标（DefView 容器，可能是 Progman/WorkerW）
            /// <summary>
            /// Only the first plan sets this; when it is zero, FixZOrder puts the child at HWND_TOP
            /// instead.
            /// </summary>
            public IntPtr DefView;     // 目标下的 DefView 句柄（如有）
            /// <summary>
            /// Only the first plan sets this, and FixZOrder pushes it to the bottom when it is
            /// nonzero.
            /// </summary>
            public IntPtr Worker;      // 与 Target 同属"壁纸渲染层"的 WorkerW（用于 Z 序）
            /// <summary>
            /// True for every plan except the bare Progman fallback. It decides whether
            /// TryMountPlan adds WS_EX_LAYERED and whether it restores the saved style on failure.
            /// </summary>
            public bool NeedLayered;
            /// <summary>
            /// Becomes Strategy on success and appears in failure logs through ToString.
            /// </summary>
            public string Note = "";

            public override string ToString() => $"{Note} target=0x{(long)Target:X}";
        }

        /// <summary>
        /// Order of the list: Progman holding a DefView, then the WorkerW that follows the DefView
        /// holder, then each screen-sized WorkerW without a DefView, then Progman's WorkerW child
        /// when the desktop is raised, and finally bare Progman. The same handle can end up in more
        /// than one plan.
        /// </summary>
        private static List<Plan> CollectPlans()
        {
            var plans = new List<Plan>();

            // ---------- A. 24H2+ RaisedDesktop：Progman 分层子窗口 ----------
            // DefView 直接挂在 Progman 下时，挂载目标就是 Progman，同层的 WorkerW 用于 Z 序。
            var progman = NativeMethods.FindWindow("Progman", null);
            ProgmanHandle = progman;
            if (progman != IntPtr.Zero)
            {
                var defview = NativeMethods.FindWindowEx(progman, IntPtr.Zero, "SHELLDLL_DefView", null);
                var worker = NativeMethods.FindWindowEx(progman, IntPtr.Zero, "WorkerW", null);
                // Falls back to a child of class WorkerA when there is no WorkerW child; the
                // result may still be zero, which FixZOrder tolerates.
                if (worker == IntPtr.Zero) worker = NativeMethods.FindWindowEx(progman, IntPtr.Zero, "WorkerA", null);
                // This plan only needs a DefView under Progman; no screen-size check is made here.
                if (defview != IntPtr.Zero)
                {
                    plans.Add(new Plan
                    {
                        Target = progman,
                        DefView = defview,
                        Worker = worker,
                        NeedLayered = true,
                        Note = $"24H2+ Progman 分层子窗口 (DefView=0x{(long)defview:X} Worker=0x{(long)worker:X})"
                    });
                }
            }

            // ---------- B. 23H2-（Progman/WorkerW[有DefView]/WorkerW[无DefView]）----------
            // 经典结构：Progman → WorkerW(含DefView)  →  WorkerW(无DefView, 全屏)
            nint defViewHolder = IntPtr.Zero;
            var screenWorkerWs = new List<IntPtr>();
            // The first pass collects each top-level WorkerW that passes the screen-size check, in
            // EnumWindows Z order from top to bottom.
            NativeMethods.EnumWindows((top, _) =>
            {
                if (GetClassName(top) != "WorkerW") return true;
                if (!IsScreenSized(top)) return true;   // 只收集屏幕尺寸的 WorkerW

                screenWorkerWs.Add(top);
                return true;
            }, IntPtr.Zero);

            // The second pass stops at the first top-level window that owns a SHELLDLL_DefView
            // child, because returning false ends EnumWindows early.
            NativeMethods.EnumWindows((top, _) =>
            {
                if (NativeMethods.FindWindowEx(top, IntPtr.Zero, "SHELLDLL_DefView", null) != IntPtr.Zero)
                {
                    if (defViewHolder == IntPtr.Zero) defViewHolder = top;
                    return false; // 找到就停
                }
                return true;
            }, IntPtr.Zero);

            if (defViewHolder != IntPtr.Zero)
            {
                // A zero parent with the holder as the start searches the top-level windows after
                // the holder in Z order, so only the WorkerW that follows it is taken.
                var next = NativeMethods.FindWindowEx(IntPtr.Zero, defViewHolder, "WorkerW", null);
                // A following WorkerW that is not screen-sized produces no plan here.
                if (next != IntPtr.Zero && IsScreenSized(next))
                {
                    plans.Add(new Plan
                    {
                        Target = next,
                        NeedLayered = true,
                        Note = "23H2- DefView 持有者的后继全屏 WorkerW"
                    });
                }
            }

            // 全屏 WorkerW（不挂 DefView）就是系统用来衬壁纸的干净画布
            for (int i = screenWorkerWs.Count - 1; i >= 0; i--)
            {
                // Walking backwards tries the bottom-most candidate first; for example, with the
                // list [W1, W2], W2 is added before W1.
                var h = screenWorkerWs[i];
                // A WorkerW that holds the DefView, and with it the desktop icons, is skipped.
                if (NativeMethods.FindWindowEx(h, IntPtr.Zero, "SHELLDLL_DefView", null) != IntPtr.Zero) continue;
                plans.Add(new Plan { Target = h, NeedLayered = true, Note = $"23H2- 全屏 WorkerW(无图标)" });
            }

            // 24H2+ 还有一条更保守的路：直接挂在 Progman 下的 WorkerW
            if (IsRaisedDesktop && progman != IntPtr.Zero)
            {
                // Repeats the WorkerW lookup from the first plan, without the WorkerA fallback,
                // and only runs when DetectRaisedDesktop returned true.
                var w = NativeMethods.FindWindowEx(progman, IntPtr.Zero, "WorkerW", null);
                if (w != IntPtr.Zero)
                    plans.Add(new Plan { Target = w, NeedLayered = true, Note = $"24H2+ Progman 下 WorkerW 子窗口 (0x{(long)w:X})" });
            }

            // 最后的兜底：直挂 Progman（不 LAYERED）
            if (progman != IntPtr.Zero && IsScreenSized(progman) && defViewHolder != progman)
            {
                // Added only when Progman is screen-sized and is not itself the DefView holder.
                // NeedLayered stays false, so this plan never changes the child's style.
                plans.Add(new Plan { Target = progman, Note = "Progman 直挂兜底" });
            }

            return plans;
        }

        // ------------------------------------------------------------------
        // 6. 试挂载一个方案
        // ------------------------------------------------------------------

        private static bool TryMountPlan(nint child, Plan p, out string error)
        {
            error = "";
            int origStyle = 0;
            IntPtr origParent = IntPtr.Zero;
            try
            {
                // The style and parent are captured before any change so that a rejected reparent
                // can be rolled back.
                origStyle = NativeMethods.GetWindowLong(child, NativeMethods.GWL_EXSTYLE);
                origParent = NativeMethods.GetAncestor(child, NativeMethods.GA_PARENT);

                // The child is hidden before restyling and reparenting, and nothing in this class
                // shows it again.
                NativeMethods.ShowWindow(child, NativeMethods.SW_HIDE);

                if (p.NeedLayered)
                {
                    // A layering failure does not abort the plan; LayerApplied records it for the
                    // report.
                    LayerApplied = EnsureLayered(child);
                    if (!LayerApplied)
                    {
                        // LAYERED 没能落地也不放弃，照常换父窗口
                        Log.Warn("EnsureLayered 未成功，仍继续尝试挂载（由渲染实证判定是否有效）");
                    }
                    else if (!NativeMethods.SetLayeredWindowAttributes(child, 0, 255, NativeMethods.LWA_ALPHA))
                    {
                        // Reached when setting alpha 255 (fully opaque) through LWA_ALPHA fails;
                        // the plan still continues.
                        Log.Warn($"SetLayeredWindowAttributes 失败 err={Marshal.GetLastWin32Error()}");
                    }
                }

                // The return value is ignored; success is judged by reading the actual parent
                // back.
                NativeMethods.SetParent(child, p.Target);
                // The error is read right away, so it belongs to SetParent and not to the
                // GetAncestor call after it.
                var setParentErr = Marshal.GetLastWin32Error();

                var actualParent = NativeMethods.GetAncestor(child, NativeMethods.GA_PARENT);
                if (actualParent != p.Target)
                {
                    // Rollback: the old parent is restored only when it is nonzero and differs
                    // from where the child ended up, and the saved style is restored only if this
                    // plan changed it.
                    if (actualParent != origParent && origParent != IntPtr.Zero) NativeMethods.SetParent(child, origParent);
                    if (p.NeedLayered) NativeMethods.SetWindowLong(child, NativeMethods.GWL_EXSTYLE, origStyle);
                    LayerApplied = false;
                    error = $"SetParent err={setParentErr}，GetAncestor=0x{(long)actualParent:X} 期望=0x{(long)p.Target:X}";
                    return false;
                }

                // SetParent 之后确认 LAYERED 还在，丢失则补设一次。
                if (p.NeedLayered)
                {
                    // LayerApplied is recomputed from the live style after the retry, so it
                    // replaces the result of the first EnsureLayered.
                    int ex = NativeMethods.GetWindowLong(child, NativeMethods.GWL_EXSTYLE);
                    if ((ex & NativeMethods.WS_EX_LAYERED) == 0)
                    {
                        Log.Info("SetParent 后 LAYERED 丢失，重新补设");
                        if (!EnsureLayered(child))
                        {
                            Log.Warn("补设 LAYERED 仍失败");
                        }
                    }
                    LayerApplied = (NativeMethods.GetWindowLong(child, NativeMethods.GWL_EXSTYLE) & NativeMethods.WS_EX_LAYERED) != 0;
                    Log.Info($"挂载后样式：exStyle=0x{(uint)NativeMethods.GetWindowLong(child, NativeMethods.GWL_EXSTYLE):X} LAYERED={LayerApplied}");
                }

                // Z order and LastDefView are only updated once the parent is confirmed;
                // LastDefView is zero for every plan except the first.
                FixZOrder(child, p);
                LastDefView = p.DefView;
                return true;
            }
            catch (Exception ex)
            {
                // The exception message becomes the failure reason that TryMount logs for this
                // plan.
                error = ex.Message;
                return false;
            }
        }

        private static bool EnsureLayered(nint child)
        {
            // 加 LAYERED 与 NOACTIVATE，再用 SWP_FRAMECHANGED 让样式变更生效；最多试 3 次。
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                int ex = NativeMethods.GetWindowLong(child, NativeMethods.GWL_EXSTYLE);
                // OR keeps every existing bit; for example, 0x00000100 becomes 0x08080100.
                int want = ex | NativeMethods.WS_EX_LAYERED | WS_EX_NOACTIVATE;
                NativeMethods.SetWindowLong(child, NativeMethods.GWL_EXSTYLE, want);
                // The style is read back both after SetWindowLong and after SetWindowPos, so the
                // log shows which step lost the bit.
                int setLong = NativeMethods.GetWindowLong(child, NativeMethods.GWL_EXSTYLE);
                NativeMethods.SetWindowPos(child, IntPtr.Zero, 0, 0, 0, 0,
                    NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_NOZORDER | NativeMethods.SWP_FRAMECHANGED);
                int after = NativeMethods.GetWindowLong(child, NativeMethods.GWL_EXSTYLE);
                Log.Info($"EnsureLayered 第{attempt}次：写入=0x{(uint)want:X} SetLong后=0x{(uint)setLong:X} SetPos后=0x{(uint)after:X} LAYERED={(after & NativeMethods.WS_EX_LAYERED) != 0}");
                // Only the style read after SetWindowPos decides success. A 40 ms pause follows
                // each failed attempt, and three failures return false.
                if ((after & NativeMethods.WS_EX_LAYERED) != 0) return true;
                Thread.Sleep(40);
            }
            return false;
        }

        // ------------------------------------------------------------------
        // 7. Z 序修正：窗口排在 DefView 之后（无 DefView 时置顶）
        // ------------------------------------------------------------------

        private static void FixZOrder(IntPtr child, Plan p)
        {
            // With a DefView, the child goes directly below it among its siblings; without one, it
            // goes to the top of its siblings.
            var insertAfter = p.DefView != IntPtr.Zero ? p.DefView : NativeMethods.HWND_TOP;
            bool r1 = NativeMethods.SetWindowPos(child, insertAfter, 0, 0, 0, 0,
                NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE);

            // 把同层的 WorkerW 沉底
            bool r2 = true;
            // The worker is skipped when it is absent or is the child itself; r2 then stays true,
            // so the log reports true.
            if (p.Worker != IntPtr.Zero && p.Worker != child)
                r2 = NativeMethods.SetWindowPos(p.Worker, NativeMethods.HWND_BOTTOM, 0, 0, 0, 0,
                    NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_FRAMECHANGED);

            Log.Info($"Z 序调整：childAfterDefView={r1} workerToBottom={r2}");
        }

        // ------------------------------------------------------------------
        // 辅助
        // ------------------------------------------------------------------

        private static bool IsScreenSized(nint hwnd)
        {
            // Plans and snapshots both go through ScreenUtil, so they apply the same screen-size
            // rule.
            return ScreenUtil.IsScreenSized(hwnd);
        }

        /// <summary>
        /// The union of all monitors from ScreenUtil, used only by Snapshot.
        /// </summary>
        private static Rectangle VirtualScreenRect() => ScreenUtil.Union;

        /// <summary>
        /// Builds a text dump used only for logging. It lists the virtual screen, each direct child
        /// of Progman with its class, process, rect, visibility and style, and then each top-level
        /// WorkerW. Any exception ends the dump with its message instead of propagating.
        /// </summary>
        private static string Snapshot()
        {
            var sb = new StringBuilder();
            sb.AppendLine("---- 桌面窗口诊断 ----");
            try
            {
                var vs = VirtualScreenRect();
                sb.AppendLine($"  屏幕环境 = {ScreenUtil.Describe()}（{ScreenUtil.Count} 块显示器）");
                sb.AppendLine($"  虚拟桌面 = {vs.Width}x{vs.Height} @({vs.Left},{vs.Top})");

                nint progman = NativeMethods.FindWindow("Progman", null);
                if (progman != IntPtr.Zero)
                {
                    sb.AppendLine($"  Progman 0x{(long)progman:X} pid={PidOf(progman)}");
                    nint child = IntPtr.Zero;
                    // Passing the previous child as the start walks all direct children, and null
                    // class and title match any window.
                    while ((child = NativeMethods.FindWindowEx(progman, child, null, null)) != IntPtr.Zero)
                    {
                        NativeMethods.GetWindowRect(child, out var r);
                        sb.AppendLine($"    └ child 0x{(long)child:X} class={GetClassName(child)} proc={ProcNameOf(child)} rect=({r.Left},{r.Top})-({r.Right},{r.Bottom}) size={r.Right - r.Left}x{r.Bottom - r.Top} visible={NativeMethods.IsWindowVisible(child)} exStyle=0x{(uint)NativeMethods.GetWindowLong(child, NativeMethods.GWL_EXSTYLE):X}");
                    }
                }

                sb.AppendLine("  ---- 顶层 WorkerW ----");
                int index = 0;
                NativeMethods.EnumWindows((top, _) =>
                {
                    // index counts every top-level window, not only WorkerW, so z[3] means three
                    // windows lie above it in Z order.
                    if (GetClassName(top) != "WorkerW") { index++; return true; }
                    NativeMethods.GetWindowRect(top, out var r);
                    sb.AppendLine($"  z[{index}] WorkerW hwnd=0x{top.ToInt64():X} proc={ProcNameOf(top)} size={r.Right - r.Left}x{r.Bottom - r.Top} visible={NativeMethods.IsWindowVisible(top)} fullScreen={IsScreenSized(top)}");
                    index++;
                    return true;
                }, IntPtr.Zero);
            }
            catch (Exception ex) { sb.AppendLine("  诊断异常：" + ex.Message); }
            return sb.ToString();
        }

        private static string GetClassName(nint hwnd)
        {
            var sb = new StringBuilder(256);
            // Returns an empty string when the call fails, so class comparisons elsewhere simply
            // don't match.
            return GetClassName(hwnd, sb, sb.Capacity) > 0 ? sb.ToString() : "";
        }

        private static uint PidOf(nint hwnd)
        {
            NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
            return pid;
        }

        private static string ProcNameOf(nint hwnd)
        {
            try
            {
                uint pid = PidOf(hwnd);
                // A zero pid is shown as "?" without querying any process.
                if (pid == 0) return "?";
                // GetProcessById throws for a process that is no longer running, and the catch
                // then falls back to "pid" plus the number.
                using (var p = Process.GetProcessById((int)pid)) return p?.ProcessName ?? "pid" + pid;
            }
            catch { return "pid" + PidOf(hwnd); }
        }

        /// <summary>
        /// The native user32 binding behind the string-returning GetClassName overload above.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern int GetClassName(nint hWnd, StringBuilder lpClassName, int nMaxCount);
    }
}
