/*
 * Hosts the kiosk's main WPF window. From the argument count it either relaunches the launcher
 * executable, starts in emulation mode, autoloads a file, or waits on standby, and then it starts
 * the shared communication layer and reacts to that layer's events. Standby mode handshakes with
 * the launcher through a named shared-memory block and polls every 100 ms until a file path
 * appears in a second mapping; after that the window is shown and the file is loaded. A WebView2
 * control shows the server page, and its messages can back up page state, which is kept in a
 * singleton across a controller reload and pushed back when the page asks. Fullscreen installs a
 * global low-level keyboard hook that swallows task-switching and browser keys until Escape is
 * authenticated, and window geometry is kept in an ini file under the user's application data
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;

namespace pvkioskcore
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        #region For Preventing Exit FullScreen by Alt+Tab

        /// <summary>
        /// Handle returned by SetWindowsHookEx in Fullscreen. It is zero until then and is passed
        /// to UnhookWindowsHookEx when an authenticated Escape leaves fullscreen.
        /// </summary>
        nint hHook;
        /// <summary>
        /// Keeps the delegate for LowLevelKeyboardProc referenced by the window, so the garbage
        /// collector cannot reclaim it while native code still calls it through the installed hook.
        /// </summary>
        LowLevelKeyboardProcDelegate hookProc;
        const int WH_KEYBOARD_LL = 13;              //int（32bit）
        const int LLKHF_EXTENDED = 0x1;
        /// <summary>
        /// Mirrors the native record passed with each low-level keyboard event. It is marshaled by
        /// reference, so the field order must match the native layout, even though only vkCode is
        /// read here.
        /// </summary>
        private struct KBDLLHOOKSTRUCT
        {
            public int vkCode;
            int scanCode;
            public int flags;
            int time;
            int dwExtraInfo;
        }
        [DllImport("user32.dll")]
        private static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProcDelegate lpfn, nint hMod, int dwThreadId);
        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(nint hHook);
        [DllImport("user32.dll")]
        private static extern int CallNextHookEx(int hHook, int nCode, int wParam, ref KBDLLHOOKSTRUCT lParam);
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);
        [DllImport("kernel32.dll")]
        private static extern nint GetModuleHandle(nint path);
        /// <summary>
        /// Signature the hook callback must have. The record arrives by reference straight from the
        /// native call, and the return value decides whether the key is passed on.
        /// </summary>
        private delegate int LowLevelKeyboardProcDelegate(int nCode, int wParam, ref KBDLLHOOKSTRUCT lParam);

        #endregion

        #region For Preventing Exit FullScreen by Alt+Tab / KeyDown

        /// <summary>
        /// While fullscreen, every key press except Escape is marked handled, so WPF routes it no
        /// further. Escape stays unhandled so it can reach Window_KeyDown, which opens the
        /// authentication dialog. Outside fullscreen the event is left untouched.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (fullscreenState)
            {
                if (e.Key == Key.Escape)
                {
                    //Escape key is used to leave fullscreen, so set Handled false and return parent method
                    e.Handled = false;
                    return;
                }
                else
                {
                    e.Handled = true;
                }
            }
        }

        #endregion

        #region For Preventing Exit FullScreen by Alt+Tab / DLLFunction

        /// <summary>
        /// it is a callback function called every time a key is pressed.
        /// </summary>
        /// <param name="nCode">value of nCode of hook function</param>
        /// <param name="wParam">value of wParam of hook function</param>
        /// <param name="lParam">value of lParam of hook function</param>
        /// <returns>return value of CallNextHookEx</returns>
        private static int LowLevelKeyboardProc(int nCode, int wParam, ref KBDLLHOOKSTRUCT lParam)
        {
            // A negative nCode means the hook must pass the event on without acting, so only
            // non-negative codes are inspected.
            if (nCode >= 0)
            {
                // The four message codes checked are the key-down and key-up variants, so each
                // listed key is swallowed both when pressed and when released.
                if (wParam == 0x100 || wParam == 0x101 || wParam == 0x104 || wParam == 0x105)
                {   //when key down or key up
                    // GetAsyncKeyState reads the live modifier state at hook time, because the
                    // hook record carries only the key that raised the event.
                    short leftAltKeyState = GetAsyncKeyState(KeyInterop.VirtualKeyFromKey(Key.LeftAlt));
                    short rightAltKeyState = GetAsyncKeyState(KeyInterop.VirtualKeyFromKey(Key.RightAlt));
                    short leftCtrlKeyState = GetAsyncKeyState(KeyInterop.VirtualKeyFromKey(Key.LeftCtrl));
                    short rightCtrlKeyState = GetAsyncKeyState(KeyInterop.VirtualKeyFromKey(Key.RightCtrl));

                    // The high bit 0x8000 is set while a key is down, and either the left or the
                    // right modifier counts. For example, holding right Alt and pressing Tab sets
                    // that bit in rightAltKeyState, so isAltKeyDown is true and the Tab test below
                    // blocks the key.
                    bool isAltKeyDown = (leftAltKeyState & 0x8000) != 0 || (rightAltKeyState & 0x8000) != 0;
                    bool isCtrlKeyDown = ((leftCtrlKeyState & 0x8000) != 0 || (rightCtrlKeyState & 0x8000) != 0);

                    // Because && binds tighter than ||, each modifier test applies only to the key
                    // beside it. The Windows keys and the browser and launch keys are blocked on
                    // their own. Escape is blocked only with Ctrl or Alt, and Tab, F4 and Space
                    // only with Alt. Plain Escape passes, which keeps the fullscreen exit
                    // reachable.
                    if (lParam.vkCode == KeyInterop.VirtualKeyFromKey(Key.LWin) ||
                        lParam.vkCode == KeyInterop.VirtualKeyFromKey(Key.RWin) ||
                        lParam.vkCode == KeyInterop.VirtualKeyFromKey(Key.Escape) && isCtrlKeyDown ||
                        lParam.vkCode == KeyInterop.VirtualKeyFromKey(Key.Tab) && isAltKeyDown ||
                        lParam.vkCode == KeyInterop.VirtualKeyFromKey(Key.Escape) && isAltKeyDown ||
                        lParam.vkCode == KeyInterop.VirtualKeyFromKey(Key.F4) && isAltKeyDown ||
                        lParam.vkCode == KeyInterop.VirtualKeyFromKey(Key.Space) && isAltKeyDown ||
                        lParam.vkCode == KeyInterop.VirtualKeyFromKey(Key.BrowserBack) ||
                        lParam.vkCode == KeyInterop.VirtualKeyFromKey(Key.BrowserFavorites) ||
                        lParam.vkCode == KeyInterop.VirtualKeyFromKey(Key.BrowserForward) ||
                        lParam.vkCode == KeyInterop.VirtualKeyFromKey(Key.BrowserHome) ||
                        lParam.vkCode == KeyInterop.VirtualKeyFromKey(Key.BrowserRefresh) ||
                        lParam.vkCode == KeyInterop.VirtualKeyFromKey(Key.BrowserSearch) ||
                        lParam.vkCode == KeyInterop.VirtualKeyFromKey(Key.BrowserStop) ||
                        lParam.vkCode == KeyInterop.VirtualKeyFromKey(Key.LaunchApplication1) ||
                        lParam.vkCode == KeyInterop.VirtualKeyFromKey(Key.LaunchApplication2) ||
                        lParam.vkCode == KeyInterop.VirtualKeyFromKey(Key.LaunchMail))
                    {
                        // Returning a nonzero value without calling the next hook swallows the
                        // keystroke system-wide, so no window receives it.
                        return 1;
                    }
                }
            }

            // Every other event is handed on, so normal typing and shortcuts keep working.
            return CallNextHookEx(0, nCode, wParam, ref lParam);
        }

        #endregion

        [DllImport("user32.dll")]
        private static extern nint SendMessage(nint hwnd, int sg, nint wp, nint lp);

        [DllImport("user32.dll")]
        private static extern nint GetSystemMenu(nint hwnd, bool bRevert);

        [DllImport("user32.dll")]
        private static extern int TrackPopupMenu(nint hMenu, uint uFlags, int x, int y, int nReserved, nint hwnd, nint prcRect);

        /// <summary>
        /// Screen rectangle filled by GetWindowRect. It holds edges, not a size, so SaveWindowState
        /// derives width and height by subtraction.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetWindowRect(nint hwnd, out RECT rect);

        /// <summary>
        /// Reads one value from an ini section into the caller's buffer. The buffer capacity passed
        /// as nSize limits how much text comes back.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString, uint nSize, string lpFileName);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString, string lpFileName);

        /// <summary>
        /// WinForms timer that tells a single click on the app icon from a double click. A left
        /// press starts it for the system double-click time; if it fires first, the system menu is
        /// shown. A double click stops it and closes the window instead.
        /// </summary>
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Enabled = false };
        /// <summary>
        /// Polls the standby handshake once PVCommLayerDidFinishInitialize enables it.
        /// checkSharedMemoryFileSelect stops it after a file path has been read.
        /// </summary>
        DispatcherTimer timerForCheckControllerFileInfo = new DispatcherTimer { IsEnabled = false };

        const string kAppTitle = "ProVisionaire Kiosk";
        const string kProcessNamePvkiosk = "pvkiosk";

        /// <summary>
        /// True between Fullscreen and a successful authenticated Escape. It gates key swallowing
        /// in OnPreviewKeyDown and is passed to the viewer dialogs.
        /// </summary>
        public bool fullscreenState = false;
        /// <summary>
        /// Full command line, with the executable path at index 0, so every count checked in
        /// CheckArgs is one more than the number of user arguments.
        /// </summary>
        public string[] args;

        /// <summary>
        /// Set only after LoadWindowState has applied a position, so a window that never got that
        /// far does not overwrite the ini file on close.
        /// </summary>
        bool saveWindowState = false;
        bool isEmulationMode = false;
        bool isCloseButtonEnabled = false;
        /// <summary>
        /// True while a backed-up page state waits in WebClientStateSingleton. It blocks a second
        /// backup, skips the standby handshake and the automatic fullscreen after a reload, and is
        /// cleared once the state has been pushed back to the page.
        /// </summary>
        bool isBackedUpWebClientState = false;
        /// <summary>
        /// Set at the start of closing, so a reload requested during shutdown does not restart the
        /// communication layer that Window_Closing disposes.
        /// </summary>
        bool isClosingApp = false;
        /// <summary>
        /// Name of the start-up shared-memory block, taken from args[1] in standby mode. It stays
        /// empty in every other mode.
        /// </summary>
        string startUpSharedMemoryName = "";
        /// <summary>
        /// Completes when InitializeWebView finishes, and the server address is assigned only after
        /// it. It starts as an already completed task, so the continuation runs even if Initialized
        /// was never raised.
        /// </summary>
        Task webViewInitializeTask = Task.CompletedTask;
        /// <summary>
        /// Layout shared with the launcher for the start-up block. It is packed to single bytes
        /// with fixed-length UTF-16 strings, so any change to field order, lengths or packing
        /// breaks the exchange. The launcher fills the pass code and the mapping details, and this
        /// process sets the two progress flags to 1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        public struct Shared_Start_Up_Info                  //align of 1 byte
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
            public string passCode;                         //pass code                         :8 chars
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string passCodeType;                     //pass code type(Power or Admin)    :16 chars
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
            public string sharedMemoryName;                 //shared memory name                :100 chars
            /// <summary>
            /// Byte count of the second mapping, which holds the file path.
            /// checkSharedMemoryFileSelect allocates its read buffer with exactly this size.
            /// </summary>
            public int sharedMemorySize;                    //shared memory size                :4byte
            public int isFinishedInitialize;                //startup progress                  :4byte
            public int isFinishedReadControllerFileInfo;    //startup progress                  :4byte
        }
        /// <summary>
        /// Wires the title-area drag, the icon click timer and the standby poll, then lets
        /// CheckArgs pick the launch mode. CheckArgs may close the window or start the
        /// communication layer before the window is shown.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            moveArea.MouseLeftButtonDown += (o, e) =>
            {
                DragMove();
            };

            // Fires only when no second click arrived within the double-click time, so the press
            // is treated as a single click that opens the system menu.
            this.timer.Tick += (object sender, EventArgs args) =>
            {
                timer.Enabled = false;
                timer.Stop();
                ShowSystemMenu();
            };

            this.timerForCheckControllerFileInfo.Tick += (object sender, EventArgs args) =>
            {
                checkSharedMemoryFileSelect();
            };

            CheckArgs();
        }

        /// <summary>
        /// Chooses the launch mode by argument count. One entry means no user arguments: the
        /// launcher is relaunched and this window closes. Three entries mean emulation mode,
        /// started after the first render. Four entries mean standby when the last is --standby,
        /// which starts at once while hidden; otherwise they mean autoload, with its parameters
        /// read by SetAutoLoadParams. Any other count shows an error and closes.
        /// </summary>
        private void CheckArgs()
        {
            args = Environment.GetCommandLineArgs();
            switch (args.Length)
            {
                case 1:
                    // default launch
                    OpenPVKiosk(false);
                    return;
                case 3:
                    // emulatioin mode launch:
                    //Do not docking/dock-out before startup process

                    isEmulationMode = true;
                    // The fullscreen button stays disabled and the web view hidden until
                    // PVCommLayerDidFinishLoadFile; an indeterminate progress bar shows in the
                    // meantime.
                    fullScreenButton.IsEnabled = false;
                    progressBar.IsIndeterminate = true;
                    webView.Visibility = Visibility.Hidden;

                    // Initialization starts only after the window has rendered its first frame.
                    ContentRendered += (s, e) =>
                    {
                        StartupProcess();
                    };
                    return;
                case 4:
                    // pvkiosk.exe -standby：
                    if (args[3] == "--standby")
                    {
                        // Standby hides the window and starts initializing at once.
                        // checkSharedMemoryFileSelect shows the window later, after the handshake.
                        Hide();
                        fullScreenButton.IsEnabled = false;
                        progressBar.IsIndeterminate = true;
                        webView.Visibility = Visibility.Hidden;

                        StartupProcess();
                    }
                    else
                    {

                        fullScreenButton.IsEnabled = false;
                        progressBar.IsIndeterminate = true;
                        webView.Visibility = Visibility.Hidden;

                        SetAutoLoadParams();

                        ContentRendered += (s, e) =>
                        {
                            StartupProcess();
                        };
                    }
                    return;
                default:
                    ErrorClose(pvkioskcore.Properties.Resources.ERROR_INVALID_OPERATION);
                    return;
            }
        }

        /// <summary>
        /// Maps the autoload arguments. args[1] is the file path, and args[2] is the pass code,
        /// where the literal Empty stands for no code. args[3] is the code type: 1 selects Admin
        /// and any other value selects PowerUser. For example, the arguments path Empty 2 give an
        /// empty code with PowerUser.
        /// </summary>
        private void SetAutoLoadParams()
        {
            string filePath = args[1];
            string code;
            if (args[2] == "Empty")
            {
                code = "";
            }
            else
            {
                code = args[2];
            }

            PVCommunicationLayer.PassCodeType codeType;
            if (args[3] == "1")
            {
                codeType = PVCommunicationLayer.PassCodeType.Admin;
            }
            else
            {
                codeType = PVCommunicationLayer.PassCodeType.PowerUser;
            }

            AutoLoadPropertyManager.SetAutoLoadParameter(filePath, codeType, code);
            AutoLoadPropertyManager.SetAutoLoadIsOn(true);
        }

        /// <summary>
        /// Runs once the native window source exists, which LoadWindowState needs for its DPI
        /// lookup through PresentationSource.
        /// </summary>
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            LoadWindowState();
        }

        /// <summary>
        /// Marks the app as closing first, so ReloadController ignores late reload requests. It
        /// then saves the geometry and detaches the handlers before disposing the communication
        /// layer, so no layer event lands on the closing window.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            isClosingApp = true;

            SaveWindowState();

            UnregisterPVCommunicationLayerEventHandlers();

            PVCommunicationLayer.Shared.Dispose();
        }

        /// <summary>
        /// Starts the launcher executable from a sibling folder of the app directory, trying
        /// ..\pvkiosk first and ..\deploy\pvkiosk second, and passes nonSplash when asked. If
        /// neither file exists, an error dialog is shown. Either way, this window then closes.
        /// </summary>
        private void OpenPVKiosk(bool nonSplash)
        {
            ProcessStartInfo processInfo = new ProcessStartInfo();
            processInfo.UseShellExecute = true;
            //最後にpvkioskを起動した際にnonSplashで起動したか否かのフラグ
            if (nonSplash) { processInfo.Arguments = "nonSplash"; }
            string pvkioskPath = System.IO.Path.Combine(AppContext.BaseDirectory, "..\\pvkiosk\\pvkiosk.exe");
            if (!File.Exists(pvkioskPath))
            {
                pvkioskPath = System.IO.Path.Combine(AppContext.BaseDirectory, "..\\deploy\\pvkiosk\\pvkiosk.exe");
            }

            if (File.Exists(pvkioskPath))
            {
                processInfo.FileName = pvkioskPath;
                Process.Start(processInfo);
            }
            else
            {
                ErrorDialog errorDialog = new ErrorDialog(this, "Failed to launch pvkiosk.exe");
                errorDialog.ShowDialog();
            }

            this.Close();
        }

        /// <summary>
        /// Handlers are attached before Initialize so that an early completion event is not missed.
        /// The UI thread's dispatcher is handed to the layer together with the call.
        /// </summary>
        private void StartupProcess()
        {
            RegisterPVCommunicationLayerEventHandlers();

            PVCommunicationLayer.Shared.Initialize(
                Dispatcher.CurrentDispatcher
                );
        }

        /// <summary>
        /// Subscribes to each communication-layer event. It must be balanced by
        /// UnregisterPVCommunicationLayerEventHandlers before Dispose: ReloadController runs this
        /// pair again on the same shared instance, and a missing unsubscribe would deliver each
        /// event twice.
        /// </summary>
        private void RegisterPVCommunicationLayerEventHandlers()
        {
            PVCommunicationLayer.Shared.EventDidFinishInitialize += PVCommLayerDidFinishInitialize;
            PVCommunicationLayer.Shared.EventDidFinishLoadFile += PVCommLayerDidFinishLoadFile;
            PVCommunicationLayer.Shared.EventDidCloseYpvcFile += PVCommLayerDidCloseYpvcFile;
            PVCommunicationLayer.Shared.EventDidClickSystemMonitorWidget += PVCommLayerDidClickSystemMonitorWidget;
            PVCommunicationLayer.Shared.EventDidClickDisklavierWidget += PVCommLayerDidClickDisklavierWidget;
            PVCommunicationLayer.Shared.EventDidClickSetupPVMSLink += PVCommLayerDidClickSetupPVMSLink;
            PVCommunicationLayer.Shared.EventDidTriggerScreenLock += PVCommLayerDidTriggerScreenLock;
            PVCommunicationLayer.Shared.EventDidUnlockScreen += PVCommLayerDidUnlockScreen;
            PVCommunicationLayer.Shared.EventDidTriggerReloadController += PVCommLayerDidTriggerReloadController;
        }

        private void UnregisterPVCommunicationLayerEventHandlers()
        {
            PVCommunicationLayer.Shared.EventDidFinishInitialize -= PVCommLayerDidFinishInitialize;
            PVCommunicationLayer.Shared.EventDidFinishLoadFile -= PVCommLayerDidFinishLoadFile;
            PVCommunicationLayer.Shared.EventDidCloseYpvcFile -= PVCommLayerDidCloseYpvcFile;
            PVCommunicationLayer.Shared.EventDidClickSystemMonitorWidget -= PVCommLayerDidClickSystemMonitorWidget;
            PVCommunicationLayer.Shared.EventDidClickDisklavierWidget -= PVCommLayerDidClickDisklavierWidget;
            PVCommunicationLayer.Shared.EventDidClickSetupPVMSLink -= PVCommLayerDidClickSetupPVMSLink;
            PVCommunicationLayer.Shared.EventDidTriggerScreenLock -= PVCommLayerDidTriggerScreenLock;
            PVCommunicationLayer.Shared.EventDidUnlockScreen -= PVCommLayerDidUnlockScreen;
            PVCommunicationLayer.Shared.EventDidTriggerReloadController -= PVCommLayerDidTriggerReloadController;
        }

        #region Handling Ini File
        /// <summary>
        /// Builds the ini path from the roaming application data folder, a fixed subfolder, a
        /// version folder and the file name. The directory is created only when saving.
        /// </summary>
        static private string GetFilePath()
        {
            string userFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string iniFilePath = "\\Ralleria\\PVKiosk\\";
            string version = "V1.0";
            string fileName = "pvkiosk.ini";
            return userFolderPath + iniFilePath + version + "\\" + fileName;
        }

        /// <summary>
        /// Reads a key from the General section. The last Win32 error decides the result: zero
        /// returns the buffer contents, anything else returns defaultValue. Values longer than the
        /// 256-character buffer come back shortened.
        /// </summary>
        private string GetAppConfigString(string key, string defaultValue)
        {
            const int Buffsize = 256;
            var path = GetFilePath();
            var resultSb = new StringBuilder(Buffsize);

            _ = GetPrivateProfileString("General", key, "none", resultSb, Convert.ToUInt32(resultSb.Capacity), path);

            if (Marshal.GetLastWin32Error() == 0) { return resultSb.ToString(); }
            return defaultValue;
        }

        private void LoadWindowState()
        {
            string isMaximized = GetAppConfigString("StateMainWindowMaximized", "");
            string geometries = GetAppConfigString("GeometryMainWindow", "");

            // If MainWindow is not set yet, an error dialog is shown and no geometry is applied.
            // saveWindowState then stays false, so nothing is written on close.
            Window? win = Application.Current.MainWindow;
            if (win == null)
            {
                ErrorDialog errorDialog = new ErrorDialog(this, pvkioskcore.Properties.Resources.ERROR_FAILED_LOAD_WINDOW_INFO);
                errorDialog.ShowDialog();
                return;
            }
            win.Title = kAppTitle;

            // Without saved geometry, the primary-screen default from GetInitialWindowSize is
            // used. Both branches hold device pixels and divide them by the DPI scale. For
            // example, at 150% scaling M11 is 1.5, so a saved width of 1536 pixels becomes 1024
            // device-independent units.
            if (geometries.Length == 0)
            {
                // default window size are envelops within primary screen.
                double[] reSize = GetInitialWindowSize();
                var source = PresentationSource.FromVisual(win);
                double dpiRatio = source.CompositionTarget.TransformToDevice.M11;
                Left = reSize[0] / dpiRatio; Top = reSize[1] / dpiRatio; Width = reSize[2] / dpiRatio; Height = reSize[3] / dpiRatio;
            }
            else
            {
                // restore window size
                char[] delimiterChars = { '(', ' ', ')' };
                // The saved text has the form @Rect(left top width height). Splitting on
                // parentheses and spaces drops the empty parts, so index 0 is @Rect and indexes 1
                // to 4 are the numbers. For example, @Rect(100 50 1280 720) gives Left 100, Top
                // 50, Width 1280 and Height 720 before DPI scaling.
                string[] geometry = geometries.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);

                var source = PresentationSource.FromVisual(win);
                double dpiRatio = source.CompositionTarget.TransformToDevice.M11;
                Left = double.Parse(geometry[1]) / dpiRatio; Top = double.Parse(geometry[2]) / dpiRatio; Width = double.Parse(geometry[3]) / dpiRatio; Height = double.Parse(geometry[4]) / dpiRatio;
            }

            // Only the exact string true restores the maximized state, and the title-bar icon and
            // tooltip are switched to match.
            if (isMaximized == "true")
            {
                WindowStyle = WindowStyle.SingleBorderWindow;
                WindowState = WindowState.Maximized;
                maximizeButton.Content = FindResource("restoreIcon");
                maximizeButton.ToolTip = "Restore Down";
            }
            saveWindowState = true;
        }

        /// <summary>
        /// Writes geometry only if LoadWindowState completed. The maximized flag is recorded first;
        /// the window is then restored to Normal, so GetWindowRect reports the normal bounds rather
        /// than the maximized ones.
        /// </summary>
        private void SaveWindowState()
        {
            if (saveWindowState)
            {
                var path = GetFilePath();
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));


                //Get isMaximized for saving
                string isMaximized = "false";
                if (WindowState == WindowState.Maximized)
                {
                    isMaximized = "true";
                }

                //Get location and size that are same value in Normal state even if maximize state for saving
                if (WindowState != WindowState.Normal)
                {
                    WindowState = WindowState.Normal;
                }

                // GetWindowRect returns device pixels, the same unit that LoadWindowState divides
                // by the DPI scale. Width is right minus left, so a window spanning 100 to 1380 is
                // saved with width 1280.
                RECT rect;
                GetWindowRect(new WindowInteropHelper(this).Handle, out rect);
                string geometries =
                    "@Rect("
                    + rect.left.ToString() + " "
                    + rect.top.ToString() + " "
                    + (rect.right - rect.left).ToString() + " "
                    + (rect.bottom - rect.top).ToString() + ")";

                WritePrivateProfileString("General", "StateMainWindowMaximized", isMaximized, path);
                WritePrivateProfileString("General", "GeometryMainWindow", geometries, path);

                // Only the last error left after the second write is checked, and an error dialog
                // appears when it is nonzero.
                if (Marshal.GetLastWin32Error() != 0)
                {
                    ErrorDialog errorDialog = new ErrorDialog(this, pvkioskcore.Properties.Resources.ERROR_FAILED_SAVE_WINDOW_INFO);
                    errorDialog.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Fits a 16:9 box to 80% of the primary working-area width, refits it to 80% of the height
        /// if that is too tall, then centers it. For a 1920x1040 area, the width is 1536 and the
        /// height 864, which fits, so left is 192 and top is 88.
        /// </summary>
        static private double[] GetInitialWindowSize()
        {
            System.Drawing.Rectangle workingArea = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
            double envelopeRatio = 0.8;
            double aspectRate = 16.0 / 9.0;
            double width = workingArea.Width * envelopeRatio;
            double height = width / aspectRate;
            // For a wide area such as 3840x1000, 80% of the width gives a height of 1728, which is
            // too tall. The height becomes 800 and the width about 1422.2.
            if (height > workingArea.Height)
            {
                height = workingArea.Height * envelopeRatio;
                width = height * aspectRate;
            }
            double left = (workingArea.Width - width) / 2;
            double top = (workingArea.Height - height) / 2;
            return new double[] { left, top, width, height };
        }
        #endregion

        #region Handling Kiosk Options
        /// <summary>
        /// Opens the window's system menu at the current mouse position. A positive result from
        /// TrackPopupMenu is the chosen command, which is forwarded to the same window with
        /// SendMessage; zero means nothing was chosen and nothing is sent.
        /// </summary>
        private void ShowSystemMenu()
        {
            nint hwnd = new WindowInteropHelper(this).Handle;
            GetWindowRect(hwnd, out _);

            nint hMenu = GetSystemMenu(hwnd, false);
            System.Drawing.Point pos = System.Windows.Forms.Control.MousePosition;
            var cmd = TrackPopupMenu(hMenu, 0x0100, pos.X, pos.Y, 0, hwnd, IntPtr.Zero);
            if (0 < cmd) { SendMessage(hwnd, 0x0112, cmd, IntPtr.Zero); }
        }
        #endregion

        #region Events Handling of TitleBar

        #region AppIcon
        /// <summary>
        /// A double click cancels the pending single-click timer, so the system menu does not pop
        /// up, and then closes the window.
        /// </summary>
        private void AppIcon_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (timer.Enabled) { timer.Enabled = false; timer.Stop(); }
            Close();
        }

        /// <summary>
        /// Each press restarts the timer with the system double-click time, so the system menu
        /// appears only if no double click follows within that time.
        /// </summary>
        private void AppIcon_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.timer.Enabled = true;
            this.timer.Interval = System.Windows.Forms.SystemInformation.DoubleClickTime;
            this.timer.Start();
        }


        #endregion

        #region Title Bar
        /// <summary>
        /// Double-clicking the title content toggles maximize exactly as the maximize button does.
        /// </summary>
        private void ContentControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            MaximizeButton_Click(sender, e);
        }

        private void MoveArea_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            ShowSystemMenu();
        }
        #endregion

        #region FullScreenButton
        /// <summary>
        /// Fullscreen is entered only after the user confirms; cancelling or closing the dialog
        /// leaves the window unchanged.
        /// </summary>
        private void FullScreenButton_Click(object sender, RoutedEventArgs e)
        {
            ConfirmationDialog confirmationDialog =
                new ConfirmationDialog(this, pvkioskcore.Properties.Resources.CONFIRMATION_FULLSCREEN);
            if (confirmationDialog.ShowDialog() == true) { Fullscreen(); }
        }

        private void FullScreenButton_MouseEnter(object sender, MouseEventArgs e)
        {
            fullScreenButton.Content = FindResource("fullScreenBlackIcon");
        }

        private void FullScreenButton_MouseLeave(object sender, MouseEventArgs e)
        {
            fullScreenButton.Content = FindResource("fullScreenIcon");
        }
        #endregion

        #region Minimize Button
        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = System.Windows.WindowState.Minimized;
        }
        private void MinimizeButton_MouseEnter(object sender, MouseEventArgs e)
        {
            minimizeButton.Content = FindResource("minBlackIcon");
            minimizeButton.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 0, 0));
        }

        private void MinimizeButton_MouseLeave(object sender, MouseEventArgs e)
        {
            minimizeButton.Content = FindResource("minIcon");
        }
        #endregion

        #region Maximize Button
        /// <summary>
        /// Toggles between maximized and normal. The style is a single border while maximized and
        /// none when restored. The icon and tooltip follow the state, so the hover handlers, which
        /// test WindowState, pick the matching icon.
        /// </summary>
        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                WindowStyle = WindowStyle.None;
                WindowState = WindowState.Normal;
                maximizeButton.Content = FindResource("maxIcon");
                maximizeButton.ToolTip = "Maximize";
            }
            else
            {
                WindowStyle = WindowStyle.SingleBorderWindow;
                WindowState = WindowState.Maximized;
                maximizeButton.Content = FindResource("restoreIcon");
                maximizeButton.ToolTip = "Restore Down";
            }
        }

        private void MaximizeButton_MouseEnter(object sender, MouseEventArgs e)
        {
            if (WindowState != WindowState.Maximized)
            {
                maximizeButton.Content = FindResource("maxBlackIcon");
            }
            else
            {
                maximizeButton.Content = FindResource("restoreBlackIcon");
            }
        }

        private void MaximizeButton_MouseLeave(object sender, MouseEventArgs e)
        {
            if (WindowState != WindowState.Maximized)
            {
                maximizeButton.Content = FindResource("maxIcon");
            }
            else
            {
                maximizeButton.Content = FindResource("restoreIcon");
            }
        }
        #endregion

        #region Close Button
        /// <summary>
        /// Ignored until PVCommLayerDidFinishInitialize reports success, so this button cannot
        /// close the window during start-up.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (!isCloseButtonEnabled)
            {
                return;
            }

            Close();
        }

        private void CloseButton_MouseEnter(object sender, MouseEventArgs e)
        {
            closeButton.Content = FindResource("closeBlackIcon");
        }

        private void CloseButton_MouseLeave(object sender, MouseEventArgs e)
        {
            closeButton.Content = FindResource("closeIcon");
        }
        #endregion

        #endregion

        /// <summary>
        /// Shows the window topmost, maximized and borderless with no title bar, reports fullscreen
        /// to the communication layer with PowerUser, and then installs the keyboard hook. The
        /// state passes through Normal before Maximized, so the maximize is applied again with the
        /// new style even if the window was already maximized.
        /// </summary>
        private void Fullscreen()
        {
            //App to go Full screen
            WindowStyle = WindowStyle.None;
            Topmost = true;
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
            TitleBar.Visibility = Visibility.Collapsed;
            fullscreenState = true;
            PVCommunicationLayer.Shared.SetFullScreenMode(fullscreenState, PVCommunicationLayer.PassCodeType.PowerUser);


            //Prevent exit Fullscreen by Alt+Tab
            var handle = GetModuleHandle(0);
            // The delegate is stored in hookProc before it goes to native code, so it stays alive
            // for as long as the hook is installed.
            hookProc = LowLevelKeyboardProc;
            hHook = SetWindowsHookEx(WH_KEYBOARD_LL, hookProc, handle, 0/*All*/);
            // On failure, the message shows the resource text followed by the Win32 error code,
            // and fullscreenState stays true without the key blocking.
            if (hHook == IntPtr.Zero)
            {
                System.Windows.MessageBox.Show(pvkioskcore.Properties.Resources.ERROR_FAILED_SET_HOOK + System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            }
        }

        /// <summary>
        /// Escape in fullscreen opens the authentication dialog. The chosen user type picks the
        /// check: PowerUser or Administrator, each with its own code check and code type. Only a
        /// successful check removes the hook, restores the title bar and the normal window, and
        /// reports the code type to the communication layer. A failed check shows an error and
        /// stays fullscreen. Cancelling the dialog does nothing.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key.Equals(Key.Escape))
            {
                if (fullscreenState == true)
                {
                    AuthenticateDialog authenticateDialog = new AuthenticateDialog(this);
                    authenticateDialog.ShowDialog();
                    string password = authenticateDialog.Password;
                    string usertype = authenticateDialog.UserType;

                    if (authenticateDialog.DialogResult == true)
                    {
                        bool isAuthenticationSucceeded = false;

                        // If the user type is neither value, the flag stays false and
                        // authentication fails.
                        PVCommunicationLayer.PassCodeType codeType = PVCommunicationLayer.PassCodeType.PowerUser;
                        if (usertype == "PowerUser")
                        {
                            isAuthenticationSucceeded = PVCommunicationLayer.Shared.CheckPowerUserCode(password);
                            codeType = PVCommunicationLayer.PassCodeType.PowerUser;
                        }
                        if (usertype == "Administrator")
                        {
                            isAuthenticationSucceeded = PVCommunicationLayer.Shared.CheckAdministratorCode(password);
                            codeType = PVCommunicationLayer.PassCodeType.Admin;
                        }

                        if (isAuthenticationSucceeded == true)
                        {
                            // The hook is removed before the window leaves fullscreen, so blocked
                            // keys work again straight away.
                            UnhookWindowsHookEx(hHook);
                            TitleBar.Visibility = Visibility.Visible;
                            Topmost = false;
                            WindowState = WindowState.Normal;
                            fullscreenState = false;
                            PVCommunicationLayer.Shared.SetFullScreenMode(fullscreenState, codeType);
                        }
                        else
                        {
                            ErrorDialog errorDialog = new ErrorDialog(this, pvkioskcore.Properties.Resources.ERROR_FAILED_AUTHENICATE);
                            errorDialog.ShowDialog();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shows the message modally and closes the window after the user dismisses it.
        /// </summary>
        private void ErrorClose(string message)
        {
            ErrorDialog errorDialog = new ErrorDialog(this, message);
            errorDialog.ShowDialog();

            Close();
        }

        /// <summary>
        /// Closes every other window of the application, such as open dialogs, so only the main
        /// window remains.
        /// </summary>
        private void CloseAllDialog()
        {
            foreach (System.Windows.Window win in Application.Current.Windows.Cast<Window>())
            {
                if (win != this)
                {
                    win?.Close();
                }
            }
        }

        /// <summary>
        /// Starts the explicit WebView2 setup as soon as the control is initialized. The task is
        /// kept so that PVCommLayerDidFinishInitialize can wait on it before setting the address.
        /// </summary>
        private void WebView_Initialized(object? sender, EventArgs e)
        {
            webViewInitializeTask = InitializeWebView();
        }

        /// <summary>
        /// The message handler is attached only after TriggerInitializeWebView2 completes, because
        /// CoreWebView2 is not available before then.
        /// </summary>
        private async Task InitializeWebView()
        {
            await PVKioskCoreCommon.TriggerInitializeWebView2(webView);
            webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
        }

        private void WebView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
        }

        /// <summary>
        /// A failed initialization returns before SetWebView2Settings, so the settings are touched
        /// only on success.
        /// </summary>
        private void WebView_CoreWebView2InitializationCompleted(object? sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            // CoreWebView2 is null when initialization failed.
            if (!e.IsSuccess)
            {
                return;
            }
            //In release mode, set WebView2 settings
            SetWebView2Settings();
        }

        //Call when app was started in release mode
        [Conditional("RELEASE")]
        private void SetWebView2Settings()
        {
            // Because of the Conditional attribute, calls to this method are removed unless
            // RELEASE is defined, so other builds keep zoom, context menus and browser shortcuts.
            webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
            webView.CoreWebView2.Settings.IsPinchZoomEnabled = false;
            webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
        }

        /// <summary>
        /// Page messages are strings of the form name#argument. backupCurrentState#state stores the
        /// state and reloads the controller at once, and triggerRestoreCurrentState pushes the
        /// stored state back into the page. Empty messages, unknown names and a backup without a
        /// state part are ignored. tokens[1] holds only the text up to any second #, so
        /// backupCurrentState#abc stores abc.
        /// </summary>
        private void CoreWebView2_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            string message = args.TryGetWebMessageAsString();

            if (message == null || message == "")
            {
                // Invalid Message
                return;
            }

            string[] tokens = message.Split('#');
            string funcName = tokens[0];
            if (funcName == "backupCurrentState")
            {
                if (tokens.Length < 2)
                {
                    // Invalid Message
                    return;
                }
                string state = tokens[1];
                BackupWebClientState(true, state);
            }
            else if (funcName == "triggerRestoreCurrentState")
            {
                _ = SetCurrentStateToWebClient();
            }
        }

        /// <summary>
        /// Reads the page state through a script, then stores it and reloads if reloadImmediately
        /// is set. If a backup is already pending, the new state is discarded and no reload
        /// happens.
        /// </summary>
        private async Task BackupWebClientState(bool reloadImmediately)
        {
            string currentState = await GetWebClientState();
            if (SetCurrentState(currentState))
            {
                if (reloadImmediately)
                {
                    ReloadController();
                }
            }
        }

        /// <summary>
        /// Works like the async overload, but with a state the page already sent in its message.
        /// </summary>
        private void BackupWebClientState(bool reloadImmediately, string currentState)
        {
            if (SetCurrentState(currentState))
            {
                if (reloadImmediately)
                {
                    ReloadController();
                }
            }
        }

        /// <summary>
        /// ExecuteScriptAsync returns the script result as JSON, so a string state comes back
        /// quoted and escaped.
        /// </summary>
        private async Task<string> GetWebClientState()
        {
            string script = @"var app = document.querySelector('#app'); app.__vue__.getWebClientState()";
            return await webView.ExecuteScriptAsync(script);
        }

        private async Task SetCurrentStateToWebClient()
        {
            string currentState = WebClientStateSingleton.Shared.GetState() ?? "";
            // JsonSerializer.Serialize turns the stored text into a quoted, escaped string literal
            // inside the script. A missing state is sent as an empty string.
            string script = $@"var app = document.querySelector('#app'); app.__vue__.setWebClientState({JsonSerializer.Serialize(currentState)})";
            await webView.ExecuteScriptAsync(script);

            // The flag and the stored state are cleared only after the script has run, which
            // allows the next backup.
            isBackedUpWebClientState = false;
            WebClientStateSingleton.Shared.ClearState();
        }

        /// <summary>
        /// Stores a state only when none is pending. It returns false while
        /// isBackedUpWebClientState is set, so the first backup wins until
        /// SetCurrentStateToWebClient clears it.
        /// </summary>
        private bool SetCurrentState(string currentState)
        {
            if (isBackedUpWebClientState)
            {
                return false;
            }

            WebClientStateSingleton.Shared.SetState(currentState);
            isBackedUpWebClientState = true;
            return true;
        }

        /// <summary>
        /// Restarts the communication layer behind a hidden web view. Open dialogs are closed and
        /// the progress display is shown; the handlers are then detached and the layer disposed,
        /// and StartupProcess registers and initializes again. The whole step is skipped while the
        /// app is closing.
        /// </summary>
        private void ReloadController()
        {
            if (isClosingApp)
            {
                return;
            }

            CloseAllDialog();

            webView.Visibility = Visibility.Hidden;
            progressBarUnit.Visibility = Visibility.Visible;

            UnregisterPVCommunicationLayerEventHandlers();
            PVCommunicationLayer.Shared.Dispose();
            StartupProcess();
        }

        /// <summary>
        /// Loads the file recorded in AutoLoadPropertyManager when autoload is on (a null flag
        /// counts as off), the file exists, and both a code and a code type are stored. Any missing
        /// piece logs a line and returns without loading. The outcome arrives later through
        /// PVCommLayerDidFinishLoadFile.
        /// </summary>
        private void AutoLoadProcess()
        {
            // check if autoload is needed
            if (!AutoLoadPropertyManager.AutoLoadIsOn().GetValueOrDefault())
            {
                Console.WriteLine("C#: autoload is off");
                return;
            }

            // get file path
            string filePath = AutoLoadPropertyManager.AutoLoadFilePath();
            Console.WriteLine("filePath size= " + filePath.Length);
            string fileName = System.IO.Path.GetFileName(filePath);

            // check if file exists
            if (!File.Exists(filePath))
            {
                Console.WriteLine("C#: file not found");
                return;
            }

            // get pass code
            string? code = AutoLoadPropertyManager.AutoLoadCode();
            // An empty code is accepted; only a missing code stops the load.
            if (code is null)
            {
                Console.WriteLine("C#: failed to get code");
                return;
            }

            // get code type
            var codeType = AutoLoadPropertyManager.AutoLoadCodeType();
            if (!codeType.HasValue)
            {
                Console.WriteLine("C#: failed to get codetype");
                return;
            }
            PVCommunicationLayer.PassCodeType passCodeType = codeType.Value;

            PVCommunicationLayer.Shared.LoadFile(
                filePath,
                fileName,
                code,
                passCodeType,
                isEmulationMode
            );
        }
        /// <summary>
        /// Performs one poll of the standby handshake. It shuts the app down if the launcher
        /// process is gone or the start-up block cannot be opened or read. It returns quietly,
        /// waiting for the next tick, while the block holds no mapping name, the mapping does not
        /// exist yet, or the path read is empty. Once a path is read, it stops the timer, sets the
        /// read-finished flag, shows and raises the window, restores its geometry, records the
        /// path, code and code type for autoload, and starts the load.
        /// </summary>
        private void checkSharedMemoryFileSelect()
        {
            // 応答チェック
            if (Process.GetProcessesByName(kProcessNamePvkiosk).Length == 0)
            {
                Console.WriteLine("C#: pvkiosk.exe is already closed.");
                Application.Current.Shutdown();
                return;
            }

            // 共有メモリオープン
            SharedMemory<Shared_Start_Up_Info> sharedMemory = new SharedMemory<Shared_Start_Up_Info>();
            if ( sharedMemory.Open(startUpSharedMemoryName) == false )
            {
                Console.WriteLine("C#: failed to open shared memory.");
                Application.Current.Shutdown();
                return;
            }

            // 共有メモリ読込み
            Shared_Start_Up_Info sharedMemoryInfo = new Shared_Start_Up_Info();
            if ( sharedMemory.Read(ref sharedMemoryInfo) == false )
            {
                Console.WriteLine("C#: failed to read shared memory.");
                Application.Current.Shutdown();
                return;
            }

            // データ読込み
            if (sharedMemoryInfo.sharedMemoryName.Length == 0 )
            {
                // An empty name means the launcher has not filled the block yet, so this tick ends
                // and the next one retries.
                Console.WriteLine("C#: shared memory name is empty.");
                return;
            }



            // Both values come from the same read of the start-up block, so the name and the size
            // describe one mapping.
            string sharedControllerMemoryName = sharedMemoryInfo.sharedMemoryName;
            int size = sharedMemoryInfo.sharedMemorySize;

            // 下記の処理は、pvkiosk.exeとの連係プレーです。変更するときは連絡してください
            // 基本的にpvkiosk.exe -> pvkiosk.exe(core) のデータをやり取りする前提となっています。

            MemoryMappedViewAccessor accessor;

            // 共有メモリのオープン
            try
            {
                // The launcher creates this mapping when its data is ready. Until then
                // OpenExisting throws FileNotFoundException, so this method returns and the 100 ms
                // timer calls it again.
                // The view keeps the mapping alive, so the file handle is released at once.
                using (MemoryMappedFile mappedFile = MemoryMappedFile.OpenExisting(sharedControllerMemoryName))
                {
                    accessor = mappedFile.CreateViewAccessor();
                }
            }
            catch (FileNotFoundException fe)
            {
                // 共有メモリがない場合はまだデータを読み込む準備ができていない(作られていない)ので何もしない
                // 100ms後にリトライしている
                return;
            }
            catch (UnauthorizedAccessException ae)
            {
                // なんだか理由不明のアクセス権エラー
                return;
            }

            // デシリアライズに使うバッファを確保
            // The buffer size comes from sharedMemorySize in the start-up block, so the launcher
            // must write that size to match the bytes it placed in the mapping.
            byte[] fileInfoBytes = new byte[size];

            // 共有メモリから byte[] 型に変換してにコピー
            IntPtr ptr = Marshal.AllocCoTaskMem(size);
            // size bytes are read from offset 0, and the view is disposed right after, since the
            // bytes are now in the managed array.
            accessor.ReadArray(0, fileInfoBytes, 0, size);
            accessor.Dispose();

            // 共有メモリから読み込んだ情報をアンマネージ領域へコピー
            Marshal.Copy(fileInfoBytes, 0, ptr, size);
            // コピーしたものをstring型にキャストする
            string filePath = Marshal.PtrToStringUni(ptr);
            Marshal.FreeCoTaskMem(ptr);

            // PtrToStringUni reads UTF-16 text up to the first null character, so a buffer that
            // starts with zero gives an empty path. The timer keeps running and the next tick
            // reads again.
            if (filePath.Length == 0)
            {
                Console.WriteLine("C#: failed to get file path.");
                return;
            }

            // The timer is stopped before the reply and the load, so this part runs only once.
            timerForCheckControllerFileInfo.IsEnabled = false;
            timerForCheckControllerFileInfo.Stop();

            // pvkiosk.exeへの応答
            SetIsFinishedReadControllerInfoToSharedMemory(startUpSharedMemoryName);

            // pvkiosk.cs の起動許可
            Show();
            // Setting Topmost to true and then to false brings the newly shown window to the front
            // without leaving it always on top.
            Activate();
            Topmost = true;
            Topmost = false;

            // Geometry is applied again now that the hidden standby window has been shown.
            LoadWindowState();

            // 本体データの読込み
            string code = sharedMemoryInfo.passCode;
            PVCommunicationLayer.PassCodeType codeType;
            // Only the exact text Administrator selects Admin; anything else, including an empty
            // field, selects PowerUser.
            if (sharedMemoryInfo.passCodeType == "Administrator")
            {
                codeType = PVCommunicationLayer.PassCodeType.Admin;
            }
            else
            {
                codeType = PVCommunicationLayer.PassCodeType.PowerUser;
            }

            AutoLoadPropertyManager.SetAutoLoadParameter(filePath, codeType, code);
            AutoLoadPropertyManager.SetAutoLoadIsOn(true);

            AutoLoadProcess();
        }

        /// <summary>
        /// Tells the launcher that initialization finished by writing a value whose
        /// isFinishedInitialize is 1; every other field of that value is left at its default. It
        /// returns false if the block cannot be opened or written, and the caller then shuts the
        /// app down.
        /// </summary>
        private bool SetIsFinishedInitializeToSharedMemory(string sharedMemoryName)
        {
            // write shared memory
            SharedMemory<Shared_Start_Up_Info> sharedMemory = new SharedMemory<Shared_Start_Up_Info>();
            if ( sharedMemory.Open(sharedMemoryName) == false )
            {
                Console.WriteLine("failed to open shared memory.");
                return false;
            }

            Shared_Start_Up_Info sharedMemoryInfo = new Shared_Start_Up_Info()
            {
                isFinishedInitialize = 1
            };
            if ( sharedMemory.Write(sharedMemoryInfo) == false )
            {
                Console.WriteLine("failed to write to shared memory.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Performs the second handshake step: it writes a fresh value with
        /// isFinishedReadControllerFileInfo set to 1 and its other fields at their defaults.
        /// Failures are only logged, and the load continues regardless.
        /// </summary>
        private void SetIsFinishedReadControllerInfoToSharedMemory(string sharedMemoryName)
        {
            // write shared memory
            SharedMemory<Shared_Start_Up_Info> sharedMemory = new SharedMemory<Shared_Start_Up_Info>();
            if ( sharedMemory.Open(sharedMemoryName) == false )
            {
                Console.WriteLine("failed to open shared memory.");
                return;
            }

            Shared_Start_Up_Info sharedMemoryInfo = new Shared_Start_Up_Info()
            {
                isFinishedReadControllerFileInfo = 1
            };
            if ( sharedMemory.Write(sharedMemoryInfo) == false )
            {
                Console.WriteLine("failed to write to shared memory.");
                return;
            }

            return;

        }

        /// <summary>
        /// Runs after each Initialize, including after a reload. Failure closes the window with an
        /// error. On success the close button is enabled and the server address is queued behind
        /// the web view setup. The launch mode then decides the next step: emulation loads shared
        /// controller data from args, standby starts the handshake poll only when no backup is
        /// pending, and autoload or a standby reload calls AutoLoadProcess.
        /// </summary>
        private void PVCommLayerDidFinishInitialize(bool result)
        {
            if (!result)
            {
                ErrorClose(pvkioskcore.Properties.Resources.ERROR_FAILED_INITIALIZE_PVCOMMUNICATIONLAYER);
                return;
            }

            isCloseButtonEnabled = true;
            closeButton.Cursor = Cursors.Arrow;

            // Set url
            string url = PVCommunicationLayer.Shared.GetURLForPVWebServer();
            try
            {
                // The address is set only once the explicit initialization has completed;
                // setting it earlier would initialize the browser with the default environment.
                var uri = new Uri(url);
                // ContinueWith on the UI scheduler sets Source after webViewInitializeTask ends,
                // whether it succeeded or failed, and does so on the thread that owns the control.
                webViewInitializeTask.ContinueWith(task => webView.Source = uri, TaskScheduler.FromCurrentSynchronizationContext());
            }
            catch (Exception) { ErrorClose(pvkioskcore.Properties.Resources.ERROR_UNEXPECTED); return; }

            // emulation mode launch.
            if (isEmulationMode)
            {
                // In emulation mode, args[1] and args[2] hold the file path and the password from
                // the three-entry command line.
                string filepath = args[1];
                string password = args[2];
                PVCommunicationLayer.Shared.LoadSharedControllerFileData(filepath, password);
            }
            // autoload mode launch
            else if(args.Length == 4)
            {
                // standby mode launch
                if(args[3] == "--standby" && isBackedUpWebClientState == false){
                    Console.WriteLine("standby");
                    // In standby launches, args[1] carries the start-up block name.
                    startUpSharedMemoryName = args[1];
                    Console.WriteLine(startUpSharedMemoryName);

                    if ( SetIsFinishedInitializeToSharedMemory( startUpSharedMemoryName ) == false )
                    {
                        Application.Current.Shutdown();
                    }

                    this.timerForCheckControllerFileInfo.IsEnabled = true;
                    // The poll runs every 100 ms until checkSharedMemoryFileSelect stops the timer
                    // or shuts the app down.
                    this.timerForCheckControllerFileInfo.Interval = System.TimeSpan.FromMilliseconds( 100 );
                    this.timerForCheckControllerFileInfo.Start();
                }
                else
                {
                    AutoLoadProcess();
                }
            }

        }

        /// <summary>
        /// A failed load closes the window. On success the title becomes the controller name
        /// followed by the app title, the web view replaces the progress display, and fullscreen is
        /// enabled. The window goes fullscreen automatically when the layer asks for it, except
        /// after a reload with a backup pending, where Fullscreen is not entered again.
        /// </summary>
        private void PVCommLayerDidFinishLoadFile(bool result)
        {
            if (!result)
            {
                Close();
                return;
            }

            // Set Window Title
            string controllerName = PVCommunicationLayer.Shared.GetControllerName();
            Window? win = Application.Current.MainWindow;

            if (win == null)
            {
                return;
            }

            win.Title = controllerName + " - " + kAppTitle;

            // Visibility
            webView.Visibility = Visibility.Visible;
            progressBarUnit.Visibility = Visibility.Collapsed;
            fullScreenButton.IsEnabled = true;

            if (PVCommunicationLayer.Shared.ShouldTransitionToFullScreenMode()
                && isBackedUpWebClientState == false)
            {
                Fullscreen();
            }
        }

        /// <summary>
        /// In emulation mode, closing the file closes the window. In other modes the launcher is
        /// started again with nonSplash, and OpenPVKiosk then closes this window.
        /// </summary>
        private void PVCommLayerDidCloseYpvcFile()
        {
            if (isEmulationMode)
            {
                webView.Visibility = Visibility.Hidden;

                Close();
            }
            else
            {
                OpenPVKiosk(true);
            }
        }

        private void PVCommLayerDidClickSystemMonitorWidget()
        {
            // Opens the layer's system monitor address in a modal viewer together with the current
            // fullscreenState; the handler returns when the dialog closes.
            string url = PVCommunicationLayer.Shared.GetURLForPVMSViewer();
            new PVWebViewerDialog(this, url, fullscreenState).ShowDialog();
        }

        private void PVCommLayerDidClickDisklavierWidget()
        {
            // Same pattern as the system monitor widget, using the layer's address for the other
            // viewer.
            string url = PVCommunicationLayer.Shared.GetURLForDisklavierViewer();
            new PVWebViewerDialog(this, url, fullscreenState).ShowDialog();
        }

        private void PVCommLayerDidClickSetupPVMSLink(string url)
        {
            // With UseShellExecute, the shell opens the address with the default handler for its
            // scheme. Any failure to start shows a generic error instead of propagating.
            ProcessStartInfo processInfo = new ProcessStartInfo()
            {
                FileName = url,
                UseShellExecute = true,
            };

            try
            {
                Process.Start(processInfo);
            }
            catch
            {
                ErrorDialog errorDialog = new ErrorDialog(this, pvkioskcore.Properties.Resources.ERROR_UNEXPECTED);
                errorDialog.ShowDialog();
            }
        }

        private void PVCommLayerDidTriggerScreenLock()
        {
            // Closes every other window, so dialogs opened before the lock do not stay open.
            CloseAllDialog();
        }

        private void PVCommLayerDidUnlockScreen()
        {
        }

        private void PVCommLayerDidTriggerReloadController()
        {
            // A reload request first reads the page state, and the reload happens only if that
            // state could be stored. While a backup is already pending, the request is therefore
            // dropped.
            _ = BackupWebClientState(true);
        }
    }
}
