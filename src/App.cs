using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Data;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using FendaNo.Helper;
using System.Threading;

namespace FendaNo
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);
        const uint SWP_NOSIZE = 0x0001;
        const uint SWP_NOMOVE = 0x0002;

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        const int SW_RESTORE = 9;

        [DllImport("user32.dll")]
        private static extern bool BringWindowToTop(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr SetActiveWindow(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        public static Mutex _mutex = null;
        private const string AppMutexName = "FendaNo_UniqueApp_Mutex";
        private const string PipeName = "FendaNo_Pipe";

        // ── Deep-link (fendano:// URL scheme) ───────────────────────────
        // Windows hands off the URI as "%1" on the second instance's command
        // line. We forward it through the same named pipe with the DEEPLINK:
        // prefix so the running instance can react (e.g. show Settings).
        private const string UrlScheme = "fendano";
        private const string DeepLinkPipePrefix = "DEEPLINK:";
        /// <summary>
        /// Pending deep-link URL received at startup (first instance only).
        /// frmRecord consumes this after it has finished loading.
        /// </summary>
        public static string PendingDeepLink = null;

        // Registry path for the current-user startup (autorun) list.
        private const string RunKeyPath =
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Task Manager's "Startup apps" list (HKCU) — a value here can hold a
        /// DISABLED flag even when the Run value still exists.
        /// </summary>
        private const string StartupApprovedPath =
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

        protected override void OnStartup(StartupEventArgs e)
        {
            // FIX (Tier 2 risk 4.4): disable Nagle on every HTTP/WebSocket
            // connection in the app. Nagle's batching adds ~40ms of latency
            // per small write; with dozens of Deepgram/OpenAI calls per
            // session that's a noticeable cost. Wrapped in try/catch — in
            // some hosts (WAP, sandboxed AppHost) ServicePointManager
            // throws at static-init time.
            try { ServicePointManager.UseNagleAlgorithm = false; }
            catch { /* host doesn't permit */ }

            // ── Log process identity early for diagnostics ──
            ExceptionLogger.Log("\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━" +
                "\n[APP-FLOW] ▶ STEP 1: APPLICATION STARTUP" +
                "\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");

            // FIX §11 Finding #7: capture raw args once, both for single-
            // instance dedupe and for deep-link handoff. Without this the
            // fendano:// URL was double-parsed.
            string rawDeepLink = null;
            if (e.Args != null)
            {
                foreach (var arg in e.Args)
                {
                    if (!string.IsNullOrEmpty(arg) &&
                        arg.StartsWith(UrlScheme + "://", StringComparison.OrdinalIgnoreCase))
                    {
                        rawDeepLink = arg;
                        break;
                    }
                }
            }

            if (!string.IsNullOrEmpty(rawDeepLink))
                ExceptionLogger.Log($"[APP-FLOW] ▶ STEP 2: Deep-link launch detected", null, clsHelper.MessageDisplayLevel.Info);
            else
                ExceptionLogger.Log($"[APP-FLOW] ▶ STEP 2: Normal launch (no deep-link)", null, clsHelper.MessageDisplayLevel.Info);

            bool createdNew;
            // The mutex is created already owned and kept in a static field so it stays alive for
            // the whole process; the first process to create the name is the only one that gets
            // createdNew == true, and every later launch sees false until that process exits.
            _mutex = new Mutex(true, AppMutexName, out createdNew);

            if (!createdNew)
            {
                // Another instance is already running — forward any deep-link
                // to it, then exit.
                ExceptionLogger.Log($"\n[APP-FLOW] ▶ STEP 3: Duplicate instance — forwarding to running app and exiting", null, clsHelper.MessageDisplayLevel.Warning);
                // A relaunch without a link still sends "OPEN_SETTINGS", so opening the app a
                // second time always brings the running copy forward instead of doing nothing.
                string message = !string.IsNullOrEmpty(rawDeepLink)
                    ? DeepLinkPipePrefix + rawDeepLink
                    : "OPEN_SETTINGS";
                // Any failure here, including no server listening within the 500 ms connect
                // timeout, is swallowed, and this duplicate process still shuts down, so the
                // message can be lost but the second copy never stays open.
                SendMessageToRunningInstance(message);
                // Shutdown is requested before the pipe server, exception handlers or splash
                // screen are set up, so a duplicate instance never registers anything or shows a
                // window.
                this.Shutdown();
                return;
            }

            // ── First instance: full startup sequence ──
            ExceptionLogger.Log($"\n[APP-FLOW] ▶ STEP 3: First instance — proceeding with full startup", null, clsHelper.MessageDisplayLevel.Info);

            // Only the first instance stores the link; frmRecord reads it after loading, because
            // no main window exists yet to act on it.
            PendingDeepLink = rawDeepLink;

            // Register the URL scheme in HKCU (idempotent).
            ExceptionLogger.Log($"\n[APP-FLOW] ▶ STEP 4: Registering fendano:// URL scheme", null, clsHelper.MessageDisplayLevel.Info);
            // Registration runs on every first-instance start, so the link command follows the exe
            // if it has been moved, and only values that differ are rewritten.
            TryRegisterUrlScheme();

            // Start listening for messages from other instances.
            ExceptionLogger.Log($"\n[APP-FLOW] ▶ STEP 5: Starting named-pipe server (cross-instance comms)", null, clsHelper.MessageDisplayLevel.Info);
            // The server starts after the mutex is owned, so only one process at a time listens on
            // the pipe name.
            StartPipeServer();

            // Handle session/logoff to cleanly exit WPF
            ExceptionLogger.Log($"\n[APP-FLOW] ▶ STEP 6: Wiring global exception + session-end handlers", null, clsHelper.MessageDisplayLevel.Info);
            // This is a static system event; it is detached again in OnExit so the handler does
            // not outlive the application.
            SystemEvents.SessionEnding += OnSessionEnding;

            // Wire up global exception handler (first line of defence)
            this.DispatcherUnhandledException += App_DispatcherUnhandledException;
            // AppDomain-level errors come from any thread and are often fatal; this handler can
            // only log and inform, it cannot keep the process alive.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // Observe background-task exceptions (FIX §14 Finding #8). The
            // runtime no longer tears the process down on unobserved
            // exceptions, so we still want one place to capture them.
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, ev) =>
            {
                ExceptionLogger.LogCrash("UnobservedTask", ev.Exception);
                // Marking the exception observed keeps it from being raised again when the task is
                // finalized; it is logged once here.
                ev.SetObserved();
            };

            // Window-open diagnostics + Mixpanel screen_viewed for page windows
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((s, ev) => { try { LogWindowOpen(s as Window); } catch { } }));

            // Fix for WPF binary debugging issue
            FrameworkCompatibilityPreferences.KeepTextBoxDisplaySynchronizedWithTextProperty = false;

            // Read config
            try { clsHelper.readConfig(); }
            catch (Exception ex) { ExceptionLogger.Log("[APP-FLOW] readConfig failed at startup — proceeding with defaults", ex, clsHelper.MessageDisplayLevel.Error); }

            // The "before" snapshot is taken after readConfig so it shows the loaded setting, and
            // before any registry write, so it can be compared with the "after" line.
            LogAutostartState("before");

            // When the setting is off, nothing is removed here; an existing Run value is left as
            // it is, and removal happens only through RemoveApplicationFromStartup.
            if (clsHelper.defaultRunOnStartup)
            {
                ExceptionLogger.Log($"\n[APP-FLOW] ▶ STEP 7: Adding application to system startup", null, clsHelper.MessageDisplayLevel.Info);
                // The "after" snapshot is logged only when this write ran.
                AddApplicationToStartup();
                LogAutostartState("after");
            }
            else
            {
                ExceptionLogger.Log($"[APP-FLOW] ▶ STEP 7: SKIPPED — 'Run on startup' is OFF in app settings (config.ini WindowStartup=False)", null, clsHelper.MessageDisplayLevel.Info);
            }

            // Show splash screen
            base.OnStartup(e);

            // Establish the Mixpanel identity before frmSplashScreen is
            // constructed, so the earliest events of a session are attributed
            // to the same user as the rest.
            try { frmRecord.EnsureMixpanel(); }
            catch (Exception ex) { ExceptionLogger.Log("[APP-FLOW] EnsureMixpanel failed — analytics may not send early events", ex, clsHelper.MessageDisplayLevel.Warning); }

            // The splash screen is the only window opened here; everything that follows it comes
            // from the splash screen and the windows it opens.
            ExceptionLogger.Log($"\n[APP-FLOW] ▶ STEP 8: Showing splash screen", null, clsHelper.MessageDisplayLevel.Info);
            frmSplashScreen objSplashScreen = new frmSplashScreen();
            objSplashScreen.Show();
        }

        /// <summary>
        /// Sends a dedupe-related message to the already-running instance.
        /// Plain "OPEN_SETTINGS" reopens settings; "DEEPLINK:&lt;uri&gt;" is
        /// handled by HandleDeepLink on the running instance.
        /// </summary>
        private static void SendMessageToRunningInstance(string message)
        {
            try
            {
                // Out-only client paired with the In-only server; "." is the local machine.
                using (NamedPipeClientStream client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    // 500 ms keeps a relaunch quick when the running copy is busy or its server is
                    // between connections; on timeout the exception goes to the empty catch.
                    client.Connect(500); // Short timeout
                    using (System.IO.StreamWriter writer = new System.IO.StreamWriter(client))
                    {
                        // One message per connection, ending with a newline, because the server
                        // reads a single line and then closes the pipe.
                        writer.WriteLine(message);
                        writer.Flush();
                    }
                }
            }
            catch { }
        }

        private static void StartPipeServer()
        {
            // Runs on a thread-pool thread because WaitForConnection blocks; anything that touches
            // the UI must go through the Dispatcher.
            Task.Run(() =>
            {
                // One server instance per loop turn: each client gets a fresh pipe, which is
                // disposed after one line is read.
                while (!IsShuttingDown)
                {
                    try
                    {
                        // A server stream made with the default of one instance can fail to open
                        // while another process already holds this pipe name; that failure is
                        // logged below and the loop tries again.
                        using (NamedPipeServerStream server = new NamedPipeServerStream(PipeName, PipeDirection.In))
                        {
                            server.WaitForConnection();
                            // FIX §11: if we're already shutting down, don't
                            // schedule more UI work — bail out of the listen loop.
                            if (IsShuttingDown) break;
                            using (System.IO.StreamReader reader = new System.IO.StreamReader(server))
                            {
                                // ReadLine returns null when the client disconnects without
                                // writing; null matches neither branch and the pipe is simply
                                // closed.
                                string msg = reader.ReadLine();
                                if (msg == "OPEN_SETTINGS")
                                {
                                    var app = Application.Current;
                                    // Break ends the whole listen loop, not just this message,
                                    // once the dispatcher is gone, because no later message could
                                    // be delivered either.
                                    if (app == null || app.Dispatcher == null || app.Dispatcher.HasShutdownStarted)
                                        break;
                                    // BeginInvoke queues the work and returns, so the pipe is
                                    // released at once and the next client can connect without
                                    // waiting for the UI.
                                    app.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        // [RELAUNCH-DIAG] Instrument every "launch attempt" the
                                        // user makes. Re-launching the app while running should
                                        // bring the overlay forward; if our overlay record is
                                        // missing, off-screen, opacity-zero, or collapsed, the
                                        // client perceives "the app didn't open". Log the exact
                                        // overlay state so we can prove the door-case in the
                                        // field instead of guessing.
                                        try
                                        {
                                            // Runs on the UI thread, where reading the Windows
                                            // collection and window properties is allowed.
                                            var mainWin = System.Windows.Application.Current.Windows.OfType<frmRecord>().FirstOrDefault();
                                            if (mainWin == null)
                                                ExceptionLogger.Log("[RELAUNCH-DIAG] user relaunched the app — overlay window NOT FOUND",
                                                    null, clsHelper.MessageDisplayLevel.Warning);
                                            else
                                                ExceptionLogger.Log(
                                                    $"[RELAUNCH-DIAG] user relaunched the app — overlay visible={mainWin.IsVisible} " +
                                                    $"visibility={mainWin.Visibility} opacity={mainWin.Opacity:F2} pos=({mainWin.Left:F0},{mainWin.Top:F0}) " +
                                                    $"size=({mainWin.ActualWidth:F0}x{mainWin.ActualHeight:F0}) topmost={mainWin.Topmost} state={mainWin.WindowState} " +
                                                    $"virtualScreen=({SystemParameters.VirtualScreenLeft:F0},{SystemParameters.VirtualScreenTop:F0} {SystemParameters.VirtualScreenWidth:F0}x{SystemParameters.VirtualScreenHeight:F0})",
                                                    null, clsHelper.MessageDisplayLevel.Warning);
                                        }
                                        catch { /* diagnostics must not throw */ }

                                        // Checked again inside the queued work, because shutdown
                                        // can begin between queuing and running.
                                        if (!IsShuttingDown)
                                            OpenSettingsForm();
                                    }));
                                }
                                else if (msg != null && msg.StartsWith(DeepLinkPipePrefix, StringComparison.Ordinal))
                                {
                                    string url = msg.Substring(DeepLinkPipePrefix.Length);
                                    var app = Application.Current;
                                    // Same rule as for OPEN_SETTINGS: a dispatcher that is
                                    // shutting down ends the listen loop.
                                    if (app == null || app.Dispatcher == null || app.Dispatcher.HasShutdownStarted)
                                        break;
                                    app.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        if (!IsShuttingDown)
                                            HandleDeepLink(url);
                                    }));
                                }
                            }
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        // FIX §11 Finding #1: server stream was disposed during
                        // app shutdown — the pipe loop must terminate, not spin.
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Any other error is logged and the loop keeps going, so one bad
                        // connection does not stop later relaunches from being handled.
                        ExceptionLogger.Log("[APP-FLOW] Named-pipe server iteration failed — cross-instance focus/deep-link may be missed", ex, clsHelper.MessageDisplayLevel.Warning);
                    }
                }
            });
        }

        /// <summary>
        /// Acts only on the first frmRecord found; if there is none the request does nothing.
        /// </summary>
        private static void OpenSettingsForm()
        {
            try
            {
                foreach (Window win in System.Windows.Application.Current.Windows)
                {
                    if (win is frmRecord mainWin)
                    {
                        // Use ShowSettingsFromStartup (not ShowSettingForm) so the toggle
                        // state is forced to "closed" before the open-and-arm logic runs.
                        // Otherwise a leftover Ctrl+, press would silently decide to skip
                        // re-opening (the original "second-launch ignored" bug) and the
                        // mouse-shake detector would be left armed against a settings
                        // panel that's already on screen.
                        mainWin.ShowSettingsFromStartup();

                        // Raises the native window before WPF's own Activate below, so the Win32
                        // topmost changes have already run by the time WPF activates it.
                        BringWindowToFront(mainWin);

                        // FIX §10 redux (third pass): the AlwaysOnTop pin is async
                        // dispatched and can lose to DwmFlush timing on the second
                        // click. Re-issue it synchronously here. ShowSettingsFromStartup
                        // already does this on the real-open path, but err on the side
                        // of paranoia — the cost is one HWND_TOPMOST syscall.
                        mainWin.SetWindowAlwaysOnTop();

                        // Restoring from minimized comes after the settings call and before
                        // Activate, so activation acts on a visible window.
                        if (mainWin.WindowState == WindowState.Minimized)
                            mainWin.WindowState = WindowState.Normal;

                        mainWin.Activate();
                        // Break stops after the first main window, so settings are never opened
                        // twice when the loop continues.
                        mainWin.Focus();
                        break;
                    }
                }
            }
            catch (Exception ex) { ExceptionLogger.Log("[APP-FLOW] OpenSettingsForm failed", ex, clsHelper.MessageDisplayLevel.Warning); }
        }

        /// <summary>
        /// Handles a fendano:// deep link forwarded by another instance.
        /// `host` is everything after "://", trimmed of slashes and lower-cased
        /// (e.g. for "fendano://signup-success", host == "signup-success").
        /// </summary>
        internal static void HandleDeepLink(string url)
        {
            // Called through the Dispatcher, so any exception here is logged and does not reach
            // the global dispatcher handler.
            try
            {
                string host = string.Empty;
                if (!string.IsNullOrEmpty(url))
                {
                    int schemeEnd = url.IndexOf("://", StringComparison.Ordinal);
                    // Lower-casing the host makes "SIGNUP-SUCCESS" and "signup-success/" both
                    // match the check below; a URL without "://" leaves host empty.
                    if (schemeEnd >= 0) host = url.Substring(schemeEnd + 3).Trim('/').ToLowerInvariant();
                }

                // Bring the running app's main window to focus.
                foreach (Window win in Application.Current.Windows)
                {
                    // A main window takes priority: whatever the host is, the link opens settings
                    // on it and returns, so the host is only used when no frmRecord exists.
                    if (win is frmRecord mainWin)
                    {
                        mainWin.ShowSettingsFromStartup();
                        BringWindowToFront(mainWin);
                        mainWin.SetWindowAlwaysOnTop();
                        if (mainWin.WindowState == WindowState.Minimized)
                            mainWin.WindowState = WindowState.Normal;
                        mainWin.Activate();
                        return;
                    }
                }

                // Post-signup landing: without a main window, a
                // fendano://signup-success link brings the login window
                // to focus so the user can sign in without switching windows.
                if (host == "signup-success")
                {
                    // With no main window and no login window, the link is ignored without
                    // logging.
                    foreach (Window win in Application.Current.Windows)
                    {
                        if (win is frmLogin loginWin)
                        {
                            BringWindowToFront(loginWin);
                            loginWin.Activate();
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("HandleDeepLink failed", ex, clsHelper.MessageDisplayLevel.Error);
            }
        }

        // ── URL scheme registration ─────────────────────────────────────────
        // HKCU\Software\Classes\fendano\shell\open\command =
        //     "<exe path>" "%1"
        // Per-user (no admin required). Idempotent — only writes when the
        // value drifts from what we expect, so running the app repeatedly
        // does not thrash the registry. Only done from the first instance.
        private static void TryRegisterUrlScheme()
        {
            try
            {
                // MainModule can be null; an empty path skips registration, since a command value
                // without the exe would launch nothing.
                string exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
                if (string.IsNullOrEmpty(exePath)) return;

                // Both the exe path and %1 are quoted, so a path or URL containing spaces reaches
                // the new process as one argument each.
                string cmdValue = "\"" + exePath + "\" \"%1\"";

                using (RegistryKey baseKey = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{UrlScheme}"))
                {
                    // CreateSubKey opens the key if it exists or creates it, so a second run reads
                    // the values written by the first.
                    if (baseKey == null) return;
                    object curDescr = baseKey.GetValue(null);
                    if ((curDescr as string) != "URL:TelnoRo AI")
                        baseKey.SetValue(null, "URL:TelnoRo AI");
                    object curProto = baseKey.GetValue("URL Protocol");
                    // The value is only checked for presence; any existing "URL Protocol" value,
                    // whatever its content, is kept.
                    if (curProto == null)
                        baseKey.SetValue("URL Protocol", string.Empty);
                }

                using (RegistryKey cmdKey = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{UrlScheme}\shell\open\command"))
                {
                    if (cmdKey == null) return;
                    // Compared without case because Windows paths are not case-sensitive, so a
                    // change of case alone does not cause a write.
                    if (!string.Equals(cmdKey.GetValue(null) as string, cmdValue, StringComparison.OrdinalIgnoreCase))
                        cmdKey.SetValue(null, cmdValue);
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("TryRegisterUrlScheme failed", ex, clsHelper.MessageDisplayLevel.Error);
            }
        }

        /// <summary>
        /// Window-open analytics. Logs every window type to the local diag
        /// log; for page windows Mixpanel gets a "screen_viewed" event keyed
        /// by the window content class name. Plain helper windows are logged
        /// locally only.
        /// </summary>
        private static void LogWindowOpen(Window win)
        {
            if (win == null) return;
            // A window of the plain Window type is named after its content class, e.g. a Window
            // hosting a page class reports that class's name.
            bool isIframeHelper = win.GetType() == typeof(Window);
            string name = isIframeHelper && win.Content != null
                ? win.Content.GetType().Name : win.GetType().Name;
            ExceptionLogger.LogFormOpen(name);
            // Plain Window hosts and the names in ScreenViewSkip are only logged locally;
            // everything else also goes to Mixpanel if it has been created.
            if (!isIframeHelper && !ScreenViewSkip.Contains(name))
                frmRecord.Mixpanel?.TrackScreenViewedAsync(name);
        }

        /// <summary>
        /// Names are compared with the default case-sensitive comparer, so they must match the
        /// class names exactly.
        /// </summary>
        static readonly HashSet<string> ScreenViewSkip = new HashSet<string>
        {
            "frmRecord", "frmSetting", "frmSetupWizard",
            "frmSplashScreen", "AlertNotificationPanel"
        };

        // Helper to bring a window to front more reliably
        private static void BringWindowToFront(Window win)
        {
            if (win == null) return;
            try
            {
                // The handle is IntPtr.Zero when the window has no native window yet; the Win32
                // calls then have no effect and nothing throws.
                IntPtr hWnd = new System.Windows.Interop.WindowInteropHelper(win).Handle;
                const int SW_RESTORE = 9;
                const uint SWP_NOSIZE = 0x0001;
                const uint SWP_NOMOVE = 0x0002;
                ShowWindow(hWnd, SW_RESTORE);
                // Setting topmost and then clearing it raises the window above others without
                // leaving it pinned on top.
                SetWindowPos(hWnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE);
                SetWindowPos(hWnd, HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE);
                BringWindowToTop(hWnd);
                SetActiveWindow(hWnd);
                // SetForegroundWindow comes last, after the window is already restored, raised and
                // active; Windows can still refuse it, and its return value is not checked.
                SetForegroundWindow(hWnd);
            }
            catch { }
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // This adds a second dispatcher handler besides App_DispatcherUnhandledException, but
            // it runs only if the Application_Startup event is wired up, and App.xaml does not
            // wire it.
            Application.Current.DispatcherUnhandledException += AppDispatcherUnhandledException;
        }

        private void AppDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Cleared here, but ShowUnhandledException sets it to true before showing anything, so
            // the exception always ends up marked handled.
            e.Handled = false;
            ShowUnhandledException(e);
        }

        private void ShowUnhandledException(System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            e.Handled = true;
            // Only "No" leads to the close prompt; "Yes", "Cancel" and closing the box all keep
            // the app running.
            if (MessageBox.Show("An application error occurred.\nPlease check whether your data is correct and repeat the action. If this error occurs again there seems to be a more serious malfunction in the application, and you better close it.\n\nError: " + (e.Exception.Message + (e.Exception.InnerException != null ? "\n" + e.Exception.InnerException.Message : null)) + "\n\n" +
              "Do you want to continue?\n(if you click Yes you will continue with your work, if you click No the application will close)",
              "Application Error", MessageBoxButton.YesNoCancel, MessageBoxImage.Error) == MessageBoxResult.No)
            {
                if (MessageBox.Show("WARNING: The application will close. Any changes will not be saved!\nDo you really want to close it?", "Close the application!", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning) ==
                    MessageBoxResult.Yes)
                {
                    // Shutdown is requested only after a second explicit "Yes".
                    Current.Shutdown();
                }
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Logged before the flag is set, so this line is written even if a later step throws.
            ExceptionLogger.Log($"\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n[APP-FLOW] ⏹ APPLICATION SHUTDOWN (exit code={e.ApplicationExitCode})\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n");
            // Mark shutdown first so any late dispatcher work / background
            // pipe iteration / render-thread callback can guard on
            // IsShuttingDown and bail out instead of touching a shutting-
            // down dispatcher.
            IsShuttingDown = true;
            // Detached because SystemEvents holds a static reference to this handler.
            SystemEvents.SessionEnding -= OnSessionEnding;
            base.OnExit(e);
        }

        /// <summary>
        /// Process-wide shutdown flag. Set as the first action of OnExit() so
        /// any queued Dispatcher.BeginInvoke / pipe-server iteration / outstanding
        /// continuation in Task.Run can early-return instead of interacting with
        /// an already-shutting-down UIPresentationTarget. Volatile because it's
        /// read from non-UI threads (pipe server, background Task continuations).
        /// </summary>
        public static volatile bool IsShuttingDown = false;

        private void OnSessionEnding(object sender, SessionEndingEventArgs e)
        {
            // Only logoff and system shutdown are handled; other reasons leave the app running.
            if (e.Reason == SessionEndReasons.Logoff || e.Reason == SessionEndReasons.SystemShutdown)
            {
                ExceptionLogger.Log($"\n[APP-FLOW] ⏹ OS session ending (reason={e.Reason}) — shutting down", null, clsHelper.MessageDisplayLevel.Warning);
                IsShuttingDown = true;
                // The flag is set before Shutdown so dispatcher errors raised during teardown are
                // treated as benign.
                System.Windows.Application.Current.Shutdown();
                // Runs after Shutdown is requested; Shutdown does not end the process at once, so
                // this call still runs.
                clsHelper.CleanMuiCache();
            }
        }

        #region AutoStart
        /// <summary>
        /// Registers this executable to run at login (HKCU Run key), the place
        /// Windows Task Manager lists startup items. Retires the legacy value
        /// name, clears a Task Manager "disabled" flag, and logs whether the
        /// entry will actually launch. The exe path is quoted so paths that
        /// contain spaces are not split into separate arguments.
        /// </summary>
        public static void AddApplicationToStartup()
        {
            try
            {
                // The Run value name must match what LogAutostartState,
                // IsAutostartEffectivelyEnabled and RemoveApplicationFromStartup read, which all
                // use clsHelper.AppName.
                string appName = clsHelper.AppName;          // Run value name / Task Manager display name
                string registryKeyName = "VoiceAIRec";       // legacy HKCU Run value name
                // ProcessPath is tried first; MainModule is only the fallback when it is null.
                string appPath = System.Environment.ProcessPath
                                 ?? System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;

                // Writing a Run value with an empty name or command would create an entry that
                // cannot start the app, so either empty value skips the write.
                if (string.IsNullOrEmpty(appName) || string.IsNullOrEmpty(appPath))
                {
                    ExceptionLogger.Log($"[STARTUP-REG] SKIPPED — appName='{appName}' appPath='{appPath}'",
                        null, clsHelper.MessageDisplayLevel.Error);
                    return;
                }

                // HKCU Run key, opened writable.
                using (RegistryKey startupKey = Registry.CurrentUser.OpenSubKey(RunKeyPath, true))
                {
                    // OpenSubKey does not create the key; a missing or read-only Run key ends the
                    // method here, after logging.
                    if (startupKey == null)
                    {
                        ExceptionLogger.Log($"[STARTUP-REG] FAILED — cannot open HKCU Run key for writing (policy or permission)",
                            null, clsHelper.MessageDisplayLevel.Error);
                        return;
                    }

                    // Retire the legacy value name so an upgrade doesn't leave
                    // two startup entries.
                    if (startupKey.GetValue(registryKeyName) != null)
                        startupKey.DeleteValue(registryKeyName, false);

                    // Quote the path — required since OneDrive/Program Files
                    // paths contain spaces; without the quotes Windows splits
                    // the exe path into two argv entries and the child crashes.
                    string command = $"\"{appPath}\"";

                    // Only write when the value drifts — keep the Run key stable
                    // so Task Manager / other tools never see spurious changes.
                    if (!string.Equals(startupKey.GetValue(appName) as string, command, StringComparison.OrdinalIgnoreCase))
                        startupKey.SetValue(appName, command);

                    // Verify the write, clear a Task Manager "disabled" flag
                    // (StartupApproved byte0 bit 0) under either name, and flag
                    // an exe that won't be there after a reboot (build output
                    // under \.net\ or the temp folder).
                    string verified = startupKey.GetValue(appName) as string;
                    // The legacy name is cleared too, but only the result for the current name is
                    // logged as approvedHealed.
                    bool approvedHealed = ClearStartupApprovedDisable(appName);
                    ClearStartupApprovedDisable(registryKeyName);
                    // The value is read back after writing, so a write that did not stick is
                    // reported as writeVerified=false.
                    bool valueOk = string.Equals(verified, command, StringComparison.OrdinalIgnoreCase);
                    bool exeExists = System.IO.File.Exists(appPath);
                    // A path containing "\.net\" or under the temp folder is reported as likely to
                    // disappear, even when the file exists now.
                    bool looksTransient = appPath.IndexOf(@"\.net\", StringComparison.OrdinalIgnoreCase) >= 0
                                          || appPath.StartsWith(System.IO.Path.GetTempPath(), StringComparison.OrdinalIgnoreCase);
                    ExceptionLogger.Log(
                        $"[STARTUP-REG] Run value = {verified} | exeExists={exeExists} | " +
                        $"writeVerified={valueOk} | approvedHealed={approvedHealed} | tempPath={looksTransient}",
                        null, clsHelper.MessageDisplayLevel.Info);
                    // Only logs; the Run value is kept even when it is not expected to work.
                    if (!valueOk || !exeExists || looksTransient)
                    {
                        ExceptionLogger.Log(
                            $"[STARTUP-REG] ⚠ AUTOSTART WILL NOT RUN — valueOk={valueOk} " +
                            $"exeExists={exeExists} tempPath={looksTransient} appPath='{appPath}'",
                            null, clsHelper.MessageDisplayLevel.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[STARTUP-REG] FAILED to register autostart", ex, clsHelper.MessageDisplayLevel.Error);
            }
        }

        /// <summary>
        /// Ground truth for "will this machine boot the app?" — snapshots the
        /// Run value, the Task Manager flag and the running exe as one
        /// greppable log line.
        /// </summary>
        public static void LogAutostartState(string phase)
        {
            try
            {
                string runValue;
                // Opened read-only, so taking this snapshot never changes the registry.
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(RunKeyPath, false))
                    runValue = rk != null
                        ? (rk.GetValue(clsHelper.AppName) as string ?? "<MISSING>")
                        : "<Run key unreadable>";

                string approved = "absent";
                using (RegistryKey ak = Registry.CurrentUser.OpenSubKey(StartupApprovedPath, false))
                {
                    // REG_BINARY; first byte bit0 = 1 means DISABLED by Windows.
                    byte[] v = ak?.GetValue(clsHelper.AppName) as byte[];
                    // An empty byte array is treated like an absent value and reported as
                    // "absent".
                    if (v != null && v.Length > 0)
                        approved = (v[0] & 0x01) != 0 ? $"DISABLED(0x{v[0]:X2})" : $"enabled(0x{v[0]:X2})";
                }

                string exe = System.Environment.ProcessPath ?? "<unknown>";
                // "<MISSING>" and "<Run key unreadable>" are never quoted, so quoted is false
                // whenever the value is not there.
                bool quoted = runValue.StartsWith("\"") && runValue.EndsWith("\"");
                // The Run value points at this exe when its unquoted path
                // equals the running one.
                bool matches = string.Equals(runValue.Trim().Trim('"'), exe, StringComparison.OrdinalIgnoreCase);

                // IsAutostartEffectivelyEnabled reads the registry again, so its answer can differ
                // from the fields above if the registry changes in between.
                ExceptionLogger.Log(
                    $"[AUTOSTART-STATE {phase}] setting={clsHelper.defaultRunOnStartup} | " +
                    $"effective={IsAutostartEffectivelyEnabled()} | runValue={runValue} | quoted={quoted} | " +
                    $"matchesRunningExe={matches} | startupApproved={approved} | exe={exe}",
                    null, clsHelper.MessageDisplayLevel.Info);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[AUTOSTART-STATE] read failed", ex, clsHelper.MessageDisplayLevel.Warning);
            }
        }

        /// <summary>
        /// Clears Windows' StartupApproved "disabled" flag for the Run entry.
        /// The flag is a REG_BINARY whose first byte has bit 0 set when
        /// disabled. Deleting the whole value = "never disabled". Returns true
        /// when a disable-flag was actually cleared.
        /// </summary>
        private static bool ClearStartupApprovedDisable(string appName)
        {
            try
            {
                // When the key is missing, approved is null and the ?. makes v null, so the method
                // returns false before DeleteValue is reached.
                using (RegistryKey approved = Registry.CurrentUser.OpenSubKey(StartupApprovedPath, true))
                {
                    byte[] v = approved?.GetValue(appName) as byte[];
                    if (v == null || v.Length == 0) return false;
                    bool disabled = (v[0] & 0x01) != 0;
                    if (!disabled) return false;
                    // The whole value is deleted rather than just clearing the bit, so the entry
                    // goes back to the state of never having been disabled.
                    approved.DeleteValue(appName, false);
                    ExceptionLogger.Log(
                        $"[STARTUP-REG] Windows had '{appName}' DISABLED in StartupApproved (byte0=0x{v[0]:X2}) — cleared so boot honours the in-app setting",
                        null, clsHelper.MessageDisplayLevel.Warning);
                    return true;
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[STARTUP-REG] StartupApproved heal failed", ex, clsHelper.MessageDisplayLevel.Warning);
                // A failure counts as nothing cleared, so callers see the same result as for an
                // entry that was not disabled.
                return false;
            }
        }

        /// <summary>
        /// Useful enough as a single source of truth that settings UI / tests
        /// can compare what the user wants (config.ini) vs what the OS will
        /// actually do (Run key + Task-Manager flag).
        /// </summary>
        public static bool IsAutostartEffectivelyEnabled()
        {
            try
            {
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKeyPath, false))
                {
                    string runValue = run?.GetValue(clsHelper.AppName) as string;
                    // A blank value counts as disabled even if the key holds it.
                    if (string.IsNullOrWhiteSpace(runValue)) return false;
                    // Only a Run value that is exactly one path, with or without surrounding
                    // quotes, can pass; a value with extra arguments fails this check.
                    if (!System.IO.File.Exists(runValue.Trim().Trim('"'))) return false;

                    using (RegistryKey approved = Registry.CurrentUser.OpenSubKey(StartupApprovedPath, false))
                    {
                        byte[] v = approved?.GetValue(clsHelper.AppName) as byte[];
                        // A missing or empty StartupApproved value counts as enabled.
                        if (v != null && v.Length > 0 && (v[0] & 0x01) != 0)
                            return false; // disabled in Task Manager
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[STARTUP-REG] Effective-state read failed", ex, clsHelper.MessageDisplayLevel.Warning);
                // Any read error reports autostart as off, never as on.
                return false;
            }
        }

        /// <summary>
        /// Deletes the app's Run value so it no longer starts at login.
        /// </summary>
        public static void RemoveApplicationFromStartup()
        {
            try
            {
                using (RegistryKey startupKey = Registry.CurrentUser.OpenSubKey(RunKeyPath, true))
                {
                    // The legacy "VoiceAIRec" value and the StartupApproved entry are left as they
                    // are; the log line is written even when the Run key did not exist.
                    startupKey?.DeleteValue(clsHelper.AppName, false);
                    ExceptionLogger.Log("[STARTUP-REG] Run value removed (user unticked Run on startup)",
                        null, clsHelper.MessageDisplayLevel.Info);
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[STARTUP-REG] FAILED to remove autostart", ex, clsHelper.MessageDisplayLevel.Error);
            }
        }
        #endregion

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Render-thread failures (RENDERTHREADFAILURE / 0x88980406) and
            // anything raised while shutdown is in flight (OnExit sets
            // IsShuttingDown first) are benign teardown noise: log and swallow.
            // Everything else goes through the normal crash-log + MessageBox path.
            string msg = e.Exception.Message ?? "";
            // Messages are matched as substrings, so these two markers are ignored wherever they
            // appear in the text.
            if (IsShuttingDown
                || msg.Contains("RENDERTHREADFAILURE")
                || msg.Contains("0x88980406"))
            {
                ExceptionLogger.Log($"[SHUTDOWN] Benign render/dispatcher teardown exception (ignored): {msg}",
                    null, clsHelper.MessageDisplayLevel.Debug);
                // Marking the exception handled keeps the dispatcher running, so teardown
                // continues instead of ending in a crash.
                e.Handled = true;
                return;
            }
            ExceptionLogger.LogCrash("UI-Dispatcher", e.Exception);
            MessageBox.Show("An unexpected error occurred:\n\n" + e.Exception.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            // Always handled after the message, so a UI exception never ends the app from here;
            // the user only gets an OK button.
            e.Handled = true;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;
            // A non-Exception ExceptionObject is neither logged nor shown.
            if (ex != null)
            {
                // Benign native/CRT process-exit unload error on shutdown.
                string stack = ex.StackTrace ?? "";
                if (IsShuttingDown
                    || stack.Contains("CrtImplementationDetails")
                    || stack.Contains("OnProcessExit")
                    || stack.Contains("ModuleUninitializer"))
                {
                    ExceptionLogger.Log($"[SHUTDOWN] Benign process-exit unload error (ignored): {ex.Message}",
                        null, clsHelper.MessageDisplayLevel.Debug);
                    // Returning does not stop termination; when IsTerminating is true the process
                    // still exits after this handler.
                    return;
                }
                ExceptionLogger.LogCrash($"AppDomain (terminating={e.IsTerminating})", ex);
                MessageBox.Show("An unexpected error occurred:\n\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

    }
}
