/*
 * Decides whether this process is the first running copy of the app and, through named kernel
 * objects, lets later launches reach it. TryAcquireFirst must run first: it creates the named
 * mutex and, on success or takeover, the named open-settings event. A second launch opens that
 * event with SignalExisting, and the first instance waits on it through BeginListen. A separate
 * named quit event is created only by BeginQuitListen, and SignalQuit sets it from another
 * process. All handles live in static fields for the life of the process.
 */
using System;
using System.Threading;

namespace SydaLor
{
    /// <summary>
    /// 单实例控制：命名互斥体判定首个实例，命名事件用于唤起设置窗口与优雅退出。
    /// </summary>
    internal static class SingleInstance
    {
        /// <summary>
        /// These are machine-wide kernel object names, and every copy of the app must use the same
        /// strings to find each other.
        /// </summary>
        private const string MutexName               = "SytaRenKebiaoWidget_Mutex_A17C3E";
        private const string EventName               = "SytaRenKebiaoWidget_OpenSettings_A17C3E";
        private const string QuitEventName           = "SytaRenKebiaoWidget_Quit_A17C3E";
        /// <summary>
        /// This handle is held open for the whole process, and while it exists the mutex name stays
        /// taken, which is what later launches test.
        /// </summary>
        private static Mutex _mutex;
        private static EventWaitHandle _signal;
        private static EventWaitHandle _quitSignal;
        /// <summary>
        /// These are kept so the thread-pool waits stay registered; nothing here unregisters them.
        /// </summary>
        private static RegisteredWaitHandle _wait;
        private static RegisteredWaitHandle _quitWait;

        public static bool IsFirstInstance { get; private set; }

        public static AcquireResult TryAcquireFirst()
        {
            try
            {
                bool createdNew;
                // initiallyOwned only takes effect when createdNew is true; when the name already
                // exists this thread does not own the mutex, which is why TryTakeMutex has to wait
                // on it.
                _mutex = new Mutex(true, MutexName, out createdNew);
                if (createdNew)
                {
                    CreateSignalHandle();
                    IsFirstInstance = true;
                    return AcquireResult.First;
                }
                // 互斥体被占用 —— 区分「真有一个活实例」与「上一个进程崩了、互斥体句柄残留」。
                // 关键判据：能否 OpenExisting 已存在的信号句柄。
                //   · 能打开 → 真有一个在跑的实例（持有信号句柄的就是它）。
                //   · 打不开但互斥体仍被占有 → 已有实例刚建互斥体、还没建信号句柄，同样算在跑。
                //   · 打不开且能取得互斥体 → 互斥体只是孤悬的残留（占位实例已死），当前进程接管。
                if (CanSignalExisting() || !TryTakeMutex())
                {
                    IsFirstInstance = false;
                    return AcquireResult.BlockedByExisting;
                }
                Log.Warn("互斥体被占用但信号事件不存在，判定为僵死实例，本进程接管运行");
                // 旧互斥体只是残留句柄；重建一份互斥体句柄供本进程持有。
                try
                {
                    // Dropping the old handle and reopening under the same name gives this process
                    // a fresh Mutex object, and failures in either step are ignored so the
                    // takeover still completes.
                    _mutex?.Dispose();
                }
                catch { }
                try
                {
                    _mutex = new Mutex(true, MutexName, out createdNew);
                }
                catch { }
                CreateSignalHandle();
                IsFirstInstance = true;
                return AcquireResult.TookOverStale;
            }
            catch (Exception ex)
            {
                // 任何异常都不能让「首个实例」误退出：按首个实例继续运行。
                Log.Error("单实例检测异常，按首个实例处理", ex);
                IsFirstInstance = true;
                CreateSignalHandle();
                return AcquireResult.First;
            }
        }

        /// <summary>
        /// 通知已有实例：立即弹出设置/扫码窗口。
        /// 信号句柄不存在或设置失败时返回 false。
        /// </summary>
        public static bool SignalExisting()
        {
            try
            {
                using (var evt = EventWaitHandle.OpenExisting(EventName))
                {
                    // Set releases one waiter on the auto-reset event, so the first instance's
                    // BeginListen callback runs once per signal.
                    return evt.Set();
                }
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                Log.Warn("已有实例的信号句柄不存在（可能已僵死）");
                return false;
            }
            catch (Exception ex)
            {
                Log.Error("通知已有实例失败", ex);
                return false;
            }
        }

        public static void BeginListen(Action onSignal)
        {
            try
            {
                if (_signal == null) CreateSignalHandle();
                if (_signal == null)
                {
                    Log.Error("信号句柄创建失败，无法监听第二个实例");
                    return;
                }
                // A timeout of -1 waits forever, and executeOnlyOnce false keeps the registration
                // alive, so onSignal runs on a thread-pool thread after every Set; a handler that
                // touches UI must marshal to the dispatcher itself.
                _wait = ThreadPool.RegisterWaitForSingleObject(
                    _signal,
                    delegate(object state, bool timedOut) { if (!timedOut) onSignal(); },
                    null, -1, false);
                Log.Info("单实例信号监听已就绪");
            }
            catch (Exception ex)
            {
                Log.Error("注册单实例信号监听失败", ex);
            }
        }

        /// <summary>
        /// 监听「优雅退出请求」信号（由 --quit 参数调用方发送）。
        /// </summary>
        public static void BeginQuitListen(Action onQuit)
        {
            try
            {
                // The quit event exists only after this call; before it, SignalQuit from another
                // process cannot open the name and returns false.
                if (_quitSignal == null)
                    _quitSignal = new EventWaitHandle(false, EventResetMode.AutoReset, QuitEventName);
                _quitWait = ThreadPool.RegisterWaitForSingleObject(
                    _quitSignal,
                    delegate(object state, bool timedOut) { if (!timedOut) onQuit(); },
                    null, -1, false);
                Log.Info("优雅退出信号监听已就绪");
            }
            catch (Exception ex)
            {
                Log.Error("注册退出信号监听失败", ex);
            }
        }

        /// <summary>从外部（--quit 参数调用方）发送优雅退出请求。</summary>
        public static bool SignalQuit()
        {
            try
            {
                using (var evt = EventWaitHandle.OpenExisting(QuitEventName))
                    return evt.Set();
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                return false;
            }
            catch (Exception ex)
            {
                Log.Error("发送退出信号失败", ex);
                return false;
            }
        }

        private static void CreateSignalHandle()
        {
            try
            {
                // The named constructor creates the event or opens an existing one with that name;
                // it starts unsignalled and resets after releasing one waiter.
                _signal = new EventWaitHandle(false, EventResetMode.AutoReset, EventName);
            }
            catch (Exception ex)
            {
                Log.Error("创建单实例信号句柄失败", ex);
                _signal = null;
            }
        }

        /// <summary>
        /// An owner that is still starting holds the mutex, so the zero wait fails; an owner that
        /// died leaves it abandoned, and this process takes it.
        /// </summary>
        private static bool TryTakeMutex()
        {
            try { return _mutex.WaitOne(0); }
            catch (AbandonedMutexException) { return true; }
        }

        /// <summary>探测一个已存在的命名信号句柄是否还在——判定已有实例是否仍在运行。</summary>
        private static bool CanSignalExisting()
        {
            try
            {
                // Only existence matters here: the handle is opened and closed straight away
                // without being set, so probing never wakes the running copy.
                using (EventWaitHandle.OpenExisting(EventName))
                {
                    return true;
                }
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // 句柄不存在 = 之前的实例已释放或进程已死。
                return false;
            }
            catch (Exception ex)
            {
                Log.Error("探测已有实例信号句柄异常", ex);
                return false;
            }
        }
    }
}
