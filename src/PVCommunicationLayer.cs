/*
 * Wraps a native communication library, called through P/Invoke, as one shared object and turns
 * its callbacks into .NET events. Initialize creates the native instance and builds a per-run
 * sandbox folder under roaming AppData. The sandbox holds copied resources and a pvconfig.json
 * rewritten to point at them. Initialize then registers the callbacks and starts the library with
 * that config path. Callbacks from the library are posted to a stored Dispatcher with BeginInvoke,
 * so subscribers run on the dispatcher's thread. The other public methods pass the native handle
 * plus UTF-8 byte buffers, and Dispose stops and releases the library before removing sandbox
 * folders.
 */
using System;

using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Windows.Threading;
using System.Diagnostics;
using System.Text.Json;

namespace pvkioskcore
{
    /// <summary>
    /// The constructor is private, so Shared is the only way to get an instance. The static
    /// callback methods reach instance state through Shared.
    /// </summary>
    public class PVCommunicationLayer : IDisposable
    {
    #region Member Variables

        private const string PVCOMMLAYER_DLL = "pvcommlayer.dll";

        /// <summary>
        /// Native handle returned by PVCommLayerCreateInstance. IntPtr.Zero means no instance:
        /// Initialize uses this to run only once, and Dispose uses it to skip the release call.
        /// </summary>
        private IntPtr m_instance = IntPtr.Zero;
        private static PVCommunicationLayer m_shared;
        private Dispatcher m_dispatcher;
        /// <summary>
        /// Set only by DidFinishInitialize, to true when the library reports 0. Dispose calls
        /// PVCommLayerStop only while it is true.
        /// </summary>
        private bool m_isInstanceRunning;
        /// <summary>
        /// Sandbox folder of this run. It stays null until Initialize has created a native
        /// instance, and while it is null DeleteSandboxes deletes nothing.
        /// </summary>
        private string m_strPathSandboxDir;
    #endregion
    #region Events
        /// <summary>
        /// The numeric values are sent to the library as the int codeType argument: Admin as 1 and
        /// PowerUser as 2.
        /// </summary>
        public enum PassCodeType : int
        {
            Admin = 1, PowerUser = 2
        };

        /// <summary>
        /// Raised on the dispatcher thread with true only when the library reported 0. It is also
        /// raised with false when the native instance could not be created at all.
        /// </summary>
        public event Action<bool> EventDidFinishInitialize;
        public event Action<bool> EventDidFinishLoadFile;
        public event Action EventDidCloseYpvcFile;
        public event Action EventDidClickSystemMonitorWidget;
        public event Action<String> EventDidClickSetupPVMSLink;
        public event Action EventDidTriggerScreenLock;
        public event Action EventDidUnlockScreen;
        public event Action EventDidClickDisklavierWidget;
        public event Action EventDidTriggerReloadController;

    #endregion
    #region Callback Functions
        /// <summary>
        /// Signatures of the native callbacks. The library is handed function pointers marshalled
        /// from delegates of these types.
        /// </summary>
        delegate void CBDidFinishInitialize(int result);
        delegate void CBDidFinishLoadFile(bool result);
        delegate void CBDidCloseYpvcFile();
        delegate void CBDidClickSystemMonitorWidget();
        delegate void CBDidClickSetupPVMSLink(String url);
        delegate void CBDidClickDisklavierWidget();
        delegate void CBDidTriggerScreenLock();
        delegate void CBDidUnlockScreen();
        delegate void CBDidTriggerReloadController();

        /// <summary>
        /// These delegates live in readonly fields of the shared object, which the static m_shared
        /// keeps reachable. Holding them there keeps the garbage collector from collecting them
        /// while the native library still holds their function pointers.
        /// </summary>
        readonly CBDidFinishInitialize m_cbDidFinishInitialize = DidFinishInitialize;
        readonly CBDidFinishLoadFile m_cbDidFinishLoadFile = DidFinishLoadFile;
        readonly CBDidCloseYpvcFile m_cbDidCloseYpvcFile = DidCloseYpvcFile;
        readonly CBDidClickSystemMonitorWidget m_cbDidClickSystemMonitorWidget = DidClickSystemMonitorWidget;
        readonly CBDidClickSetupPVMSLink m_cbDidClickSetupPVMSLink = DidClickSetupPVMSLink;
        readonly CBDidClickDisklavierWidget m_cbDidClickDisklavierWidget = DidClickDisklavierWidget;
        readonly CBDidTriggerScreenLock m_cbDidTriggerScreenLock = DidTriggerScreenLock;
        readonly CBDidUnlockScreen m_cbDidUnlockScreen = DidUnlockScreen;
        readonly CBDidTriggerReloadController m_cbDidTriggerReloadController = DidTriggerReloadController;

    #endregion

    #region Common Functions

        private PVCommunicationLayer()
        {
            m_instance = IntPtr.Zero;
            m_isInstanceRunning = false;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// The order matters: a started library is stopped first, then the handle is released, then
        /// sandboxes are deleted. The finalizer calls this with false, and in that case
        /// SuppressFinalize is skipped.
        /// </summary>
        protected virtual void Dispose(bool bDisposing)
        {
            if(m_isInstanceRunning)
            {
                PVCommLayerStop(m_instance);
                m_isInstanceRunning = false;
            }
            if(m_instance != IntPtr.Zero)
            {
                PVCommLayerReleaseInstance(m_instance);
                m_instance = IntPtr.Zero;
            }
            // Sandboxes are deleted after the library is stopped and released, so it holds no
            // file in them open.
            DeleteSandboxes();
            if (bDisposing)
            {
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Runs the same cleanup when Dispose was never called explicitly.
        /// </summary>
        ~PVCommunicationLayer()
        {
            Dispose(false);
        }

        /// <summary>
        /// Created lazily on first read. Every static callback goes through this property, so it
        /// must be the same object on which Initialize was called.
        /// </summary>
        public static PVCommunicationLayer Shared
        {
            get
            {
                if (m_shared == null)
                {
                    m_shared = new PVCommunicationLayer();
                }
                return m_shared;
            }
        }

        /// <summary>
        /// Returns at once if a native instance already exists, so a second call neither creates
        /// another instance nor replaces the dispatcher.
        /// </summary>
        public void Initialize(System.Windows.Threading.Dispatcher dispatcher)
        {
            if (m_instance != IntPtr.Zero)
            {
                return;
            }
            // The dispatcher is stored before anything can report back, because
            // DidFinishInitialize(-1) below already posts through it.
            m_dispatcher = dispatcher;
            // The platform name is sent as a zero-terminated UTF-8 buffer.
            m_instance = PVCommLayerCreateInstance(System.Text.Encoding.UTF8.GetBytes("windows\0"));
            if (m_instance == IntPtr.Zero)
            {
                // A creation failure goes down the same path as a native callback, so subscribers
                // receive EventDidFinishInitialize(false). In this case no sandbox is created and
                // no callback is registered.
                DidFinishInitialize(-1);
            }
            else
            {
                string configFilePath = null;
                // The sandbox has to exist before Start, since Start receives the path of the
                // rewritten pvconfig.json inside it.
                var res = CreateSandbox();
                m_strPathSandboxDir = res.Item1;
                configFilePath = res.Item2;

                // All callbacks are registered before PVCommLayerStart is called, so they are in
                // place when the library begins running.
                PVCommLayerSetCBDidFinishInitialize(m_instance, m_cbDidFinishInitialize);
                PVCommLayerSetCBDidFinishLoadFile(m_instance, m_cbDidFinishLoadFile);
                PVCommLayerSetCBDidCloseYpvcFile(m_instance, m_cbDidCloseYpvcFile);
                PVCommLayerSetCBDidClickSystemMonitorWidget(m_instance, m_cbDidClickSystemMonitorWidget);
                PVCommLayerSetCBDidClickSetupPVMSLink(m_instance, m_cbDidClickSetupPVMSLink);
                PVCommLayerSetCBDidClickDisklavierWidget(m_instance, m_cbDidClickDisklavierWidget);
                PVCommLayerSetCBDidTriggerScreenLock(m_instance, m_cbDidTriggerScreenLock);
                PVCommLayerSetCBDidUnlockScreen(m_instance, m_cbDidUnlockScreen);
                PVCommLayerSetCBDidTriggerReloadController(m_instance, m_cbDidTriggerReloadController);

                // Start returns nothing here; the outcome is learned only through
                // DidFinishInitialize.
                PVCommLayerStart(m_instance, Encoding.UTF8.GetBytes(configFilePath + "\0"));
            }
        }

        /// <summary>
        /// Records the outcome before posting. A result of 0 gives true and any other value gives
        /// false, so the -1 from a failed creation gives false. The posted action reads the field
        /// again when it runs on the dispatcher.
        /// </summary>
        static void DidFinishInitialize(int result) // WORKER THREAD
        {
            Shared.m_isInstanceRunning = result == 0;
            Shared.m_dispatcher.BeginInvoke(() => {
                Shared.EventDidFinishInitialize?.Invoke(Shared.m_isInstanceRunning);
            });
        }

        /// <summary>
        /// This and the forwarders below capture their argument and raise the matching event
        /// asynchronously on the dispatcher thread. When an event has no subscriber, the ?.Invoke
        /// does nothing.
        /// </summary>
        static void DidFinishLoadFile(bool result) // WORKER THREAD
        {
            Shared.m_dispatcher.BeginInvoke(() => {
                Shared.EventDidFinishLoadFile?.Invoke(result);
            });
        }

        static void DidCloseYpvcFile() // WORKER THREAD
        {
            Shared.m_dispatcher.BeginInvoke(() => {
                Shared.EventDidCloseYpvcFile?.Invoke();
            });
        }

        static void DidClickSystemMonitorWidget() // WORKER THREAD
        {
            Shared.m_dispatcher.BeginInvoke(() => {
                Shared.EventDidClickSystemMonitorWidget?.Invoke();
            });
        }

        static void DidClickDisklavierWidget() // WORKER THREAD
        {
            Shared.m_dispatcher.BeginInvoke(() => {
                Shared.EventDidClickDisklavierWidget?.Invoke();
            });
        }

        /// <summary>
        /// The url is captured as marshalled from the native call and handed to subscribers
        /// unchanged.
        /// </summary>
        static void DidClickSetupPVMSLink(String url) // WORKER THREAD
        {
            Shared.m_dispatcher.BeginInvoke(() => {
                Shared.EventDidClickSetupPVMSLink?.Invoke(url);
            });
        }

        static void DidTriggerScreenLock() // WORKER THREAD
        {
            Shared.m_dispatcher.BeginInvoke(() => {
                Shared.EventDidTriggerScreenLock?.Invoke();
            });
        }

        static void DidUnlockScreen()
        {
            Shared.m_dispatcher.BeginInvoke(() => {
                Shared.EventDidUnlockScreen?.Invoke();
            });
        }

        static void DidTriggerReloadController()
        {
            Shared.m_dispatcher.BeginInvoke(() => {
                Shared.EventDidTriggerReloadController?.Invoke();
            });
        }

        /// <summary>
        /// Each call makes a distinct folder, because its last path segment is a new GUID. A rerun
        /// therefore never collides with an existing sandbox. Returns the tuple (sandbox folder,
        /// path of its pvconfig.json).
        /// </summary>
        static (string, string) CreateSandbox()
        {
            /// current sandbox structure :
            ///         %AppData%/Ralleria/PVKiosk/V1.0/tmp/$UUID/
            ///            /resources/public
            ///            /resources/files
            ///            /pvconfig.json (JSON: { "resourcesDirPath", "pvwebserver": {docRoot, ...} })
            ///         # Note: files and public folders are copied in the sandbox
            /// Hint %AppData% is the roaming AppData folder : C:\Users\userName\AppData\Roaming

            var appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            string version = "V1.0";
            string uuid = Guid.NewGuid().ToString();
            string strPathSandboxDir = appData + @"\Yamaha\PVKiosk\" + version + @"\tmp\" + uuid;
            string strPathResourcesDir = strPathSandboxDir + @"\resources";
            // The source paths are resolved against the executable folder, so they are found
            // whatever the current working directory is. A missing source folder is skipped
            // silently by CopyDirectory.
            CopyDirectory(Path.Combine(AppContext.BaseDirectory, @"resources\public"), strPathResourcesDir + @"\public", true);
            CopyDirectory(Path.Combine(AppContext.BaseDirectory, @"resources\files"), strPathResourcesDir + @"\files", true);
            string strPathSandboxPVConfig = strPathSandboxDir + @"\pvconfig.json";
            // Unlike the folder copies, a missing pvconfig.json next to the executable makes
            // File.Copy throw. File.Copy without overwrite also throws if the target exists, which
            // the fresh GUID folder prevents.
            System.IO.File.Copy(Path.Combine(AppContext.BaseDirectory, "pvconfig.json"), strPathSandboxPVConfig);

            UpdatePVConfigJson(strPathSandboxPVConfig, strPathResourcesDir);
            return (strPathSandboxDir, strPathSandboxPVConfig);
        }

        /// <summary>
        /// Must build the same prefix as CreateSandbox, because DeleteSandboxes removes every
        /// folder found under it.
        /// </summary>
        static private string GetParentFolderPathOfSandbox()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string version = "V1.0";
            return appData + @"\Yamaha\PVKiosk\" + version + @"\tmp\";

        }

        /// <summary>
        /// Chooses how much to delete by counting running processes. With only this one matching,
        /// the count is 1 and every folder under the tmp parent is removed, including ones left by
        /// earlier runs. With a count of 2, another instance may still be using its own sandbox, so
        /// only m_strPathSandboxDir is deleted.
        /// </summary>
        private void DeleteSandboxes()
        {
            System.Collections.Generic.IEnumerable<string> dirs = null;

            // The tmp parent is listed only if this object created a sandbox of its own.
            if (m_strPathSandboxDir != null)
            {
                var parentPath = GetParentFolderPathOfSandbox();
                if (parentPath != null)
                    dirs = Directory.EnumerateDirectories(parentPath);
            }

            var arrayProcesses = Process.GetProcesses();

            bool bDeleteAll = true;
            int processCount = 0;
            foreach (Process proc in arrayProcesses)
            {
                // Matches by substring, so every process whose name contains this text counts,
                // this process included.
                if (proc.ProcessName.Contains("pvkioskcore"))
                {
                    processCount++;
                }
            }
            if (processCount > 1)
            {
                bDeleteAll = false;
            }
            if (bDeleteAll)
            {
                if (dirs != null)
                {
                    foreach (string strDirPath in dirs)
                    {
                        // EnumerateDirectories yields lazily, so each folder's existence is
                        // checked again right before the recursive delete.
                        if (Directory.Exists(strDirPath))
                        {
                            Directory.Delete(strDirPath, true);
                        }
                    }
                }
            }
            else
            {
                if (Directory.Exists(m_strPathSandboxDir))
                {
                    Directory.Delete(m_strPathSandboxDir, true);
                }
            }
        }

        /// <summary>
        /// Returns quietly when the source folder does not exist, so no destination is created.
        /// Otherwise it creates the destination, copies the files at this level, then recurses
        /// depth-first into each subfolder when recursive is true.
        /// </summary>
        static void CopyDirectory(string sourceDir, string destinationDir, bool recursive)
        {
            // Get information about the source directory
            var dir = new DirectoryInfo(sourceDir);

            if (!dir.Exists)
            {
                return;
            }

            DirectoryInfo[] dirs = dir.GetDirectories();

            // Create the destination directory
            Directory.CreateDirectory(destinationDir);

            // Get the files in the source directory and copy to the destination directory
            foreach (FileInfo file in dir.GetFiles())
            {
                string targetFilePath = Path.Combine(destinationDir, file.Name);
                // CopyTo without overwrite throws if the target file exists; the destination here
                // is always inside a newly created GUID folder.
                file.CopyTo(targetFilePath);
            }

            // If recursive and copying subdirectories, recursively call this method
            if (recursive)
            {
                foreach (DirectoryInfo subDir in dirs)
                {
                    string newDestinationDir = Path.Combine(destinationDir, subDir.Name);
                    CopyDirectory(subDir.FullName, newDestinationDir, true);
                }
            }
        }

        /// <summary>
        /// Reads the whole file into memory first, because File.Create below truncates that same
        /// file before the writer streams the new content into it. JSON comments are skipped while
        /// parsing and are not written back.
        /// </summary>
        static bool UpdatePVConfigJson(string strPathSandboxPVConfig, string strPathResourcesDir)
        {
            String jsonString = File.ReadAllText(strPathSandboxPVConfig);
            var writeOptions = new JsonWriterOptions
            {
                Indented = true
            };

            var documentOptions = new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip
            };

            using (FileStream stream = File.Create(strPathSandboxPVConfig))
            using (Utf8JsonWriter writer = new Utf8JsonWriter(stream, writeOptions))
            using (JsonDocument document = JsonDocument.Parse(jsonString, documentOptions))
            {
                JsonElement root = document.RootElement;

                if (root.ValueKind == JsonValueKind.Object)
                {
                    writer.WriteStartObject();
                }
                else
                {
                    return false;
                }

                // Copies top-level properties in their original order and replaces only the values
                // of known keys. With resources folder S\resources,
                // {"resourcesDirPath":"old","pvwebserver":{"docRoot":"x","port":1}} becomes
                // {"resourcesDirPath":"S\resources","pvwebserver":{"docRoot":"S\resources\public","port":1}}.
                // Keys absent from the input are not added.
                foreach (JsonProperty property in root.EnumerateObject())
                {

                    if (property.Name == "resourcesDirPath")
                    {
                        writer.WriteString(property.Name, strPathResourcesDir);
                        continue;
                    }

                    // pvwebserver is rebuilt one property at a time. Its value must be a JSON
                    // object, otherwise EnumerateObject throws.
                    if (property.Name == "pvwebserver")
                    {
                        writer.WritePropertyName(property.Name);
                        writer.WriteStartObject();
                        foreach (JsonProperty subProperty in property.Value.EnumerateObject())
                        {
                            if (subProperty.Name == "docRoot")
                            {
                                string strPublicDir = strPathResourcesDir + "\\public";
                                writer.WriteString(subProperty.Name, strPublicDir);
                                continue;
                            }
                            subProperty.WriteTo(writer);
                        }
                        writer.WriteEndObject();
                        continue;
                    }

                    property.WriteTo(writer);
                }
                writer.WriteEndObject();
                // Flush pushes the buffered output into the file stream before the using blocks
                // dispose the writer and the stream.
                writer.Flush();
                return true;
            }
        }
    #endregion

        /// <summary>
        /// codeType goes to the library as its enum number, 1 or 2. The method returns nothing, and
        /// no result is read back here.
        /// </summary>
        public void LoadFile(string filePath, string fileName, string code, PassCodeType codeType, bool isEmulationMode)
        {
            byte[] utf8FilePath = Encoding.UTF8.GetBytes(filePath);
            byte[] fileNamePath = Encoding.UTF8.GetBytes(fileName);
            // The lengths passed are UTF-8 byte counts, not character counts. For example,
            // "é.ypvc" is 6 characters but 7 bytes. The code buffer is sent zero-terminated,
            // without a length.
            PVCommLayerLoadYpvcFile(m_instance, utf8FilePath, utf8FilePath.Length, fileNamePath, fileNamePath.Length, Encoding.UTF8.GetBytes(code + "\0"), (int)(codeType), isEmulationMode);
        }

        /// <summary>
        /// The size arrives as text and is parsed as an unsigned 64-bit number, so "4096" gives
        /// 4096. Text that is not a non-negative integer makes UInt64.Parse throw before the native
        /// call. The name is sent as UTF-8 bytes with its byte count and no terminator.
        /// </summary>
        public void LoadSharedControllerFileData(string sharedMemoryName, string sharedMemorySize)
        {
            var utf8SharedMemoryName = Encoding.UTF8.GetBytes(sharedMemoryName);
            var dataSharedMemorySize = UInt64.Parse(sharedMemorySize);
            PVCommLayerLoadSharedControllerFileData(m_instance, utf8SharedMemoryName, utf8SharedMemoryName.Length, dataSharedMemorySize);
        }

        /// <summary>
        /// Reads the name in two steps: ask the library for the size, allocate a buffer of exactly
        /// that many bytes, let the library fill it, then decode it with Encoding.Default. A size
        /// of 0 returns an empty string without making the second call. The three URL getters below
        /// follow the same pattern.
        /// </summary>
        public String GetControllerName()
        {
            String strControllerName = "";
            uint sizeControllerName;
            sizeControllerName = PVCommLayerGetSizeControllerName(m_instance);
            if (sizeControllerName <= 0)
            {
                return strControllerName;
            }
            byte[] outResult = new byte[sizeControllerName];
            PVCommLayerGetControllerName(m_instance, outResult);
            strControllerName = Encoding.Default.GetString(outResult);
            return strControllerName;
        }

        public String GetURLForPVWebServer()
        {
            String strURLForPVWebServer = "";
            uint sizeURL;
            sizeURL = PVCommLayerGetSizeUrlForPVWebServer(m_instance);
            if(sizeURL <= 0)
            {
                return strURLForPVWebServer;
            }
            byte[] outResult = new byte[sizeURL];
            PVCommLayerGetUrlForPVWebServer(m_instance, outResult);
            strURLForPVWebServer = Encoding.Default.GetString(outResult);
            return strURLForPVWebServer;
        }

        public String GetURLForPVMSViewer()
        {
            String strURLForPVMSViewer = "";
            uint sizeURL;
            sizeURL = PVCommLayerGetSizeUrlForPVMSViewer(m_instance);
            if(sizeURL <= 0)
            {
                return strURLForPVMSViewer;
            }
            byte[] outResult = new byte[sizeURL];
            PVCommLayerGetUrlForPVMSViewer(m_instance, outResult);
            strURLForPVMSViewer = Encoding.Default.GetString(outResult);
            return strURLForPVMSViewer;
        }

        public String GetURLForDisklavierViewer()
        {
            String strURLForDiskViewer = "";
            uint sizeURL;
            sizeURL = PVCommLayerGetSizeUrlForDisklavierViewer(m_instance);
            if (sizeURL <= 0)
            {
                return strURLForDiskViewer;
            }
            byte[] outResult = new byte[sizeURL];
            PVCommLayerGetUrlForDisklavierViewer(m_instance, outResult);
            strURLForDiskViewer = Encoding.Default.GetString(outResult);
            return strURLForDiskViewer;
        }

        public bool CheckAdministratorCode(String code)
        {
            // A null code is sent as an empty zero-terminated string rather than a null pointer.
            String tempCode = "";
            if (code != null)
            {
                tempCode = code;
            }
            byte[] byteCode = Encoding.UTF8.GetBytes(tempCode + "\0");
            var isSuccess = PVCommLayerCheckCurrentlyLoadedFilePassCode(m_instance, byteCode, (int)PassCodeType.Admin);
            return isSuccess;
        }

        /// <summary>
        /// Same as CheckAdministratorCode, except the check uses code type 2 instead of 1.
        /// </summary>
        public bool CheckPowerUserCode(String code)
        {
            String tempCode = "";
            if (code != null)
            {
                tempCode = code;
            }
            byte[] byteCode = Encoding.UTF8.GetBytes(tempCode + "\0");
            var isSuccess = PVCommLayerCheckCurrentlyLoadedFilePassCode(m_instance, byteCode, (int)PassCodeType.PowerUser);
            return isSuccess;
        }

        /// <summary>
        /// Asks the library on every call; nothing is cached on the managed side.
        /// </summary>
        public bool ShouldTransitionToFullScreenMode()
        {
            return PVCommLayerShouldTransitionToFullScreenMode(m_instance);
        }

        /// <summary>
        /// isFullScreen is marshalled as a single byte, per the I1 attribute on the import.
        /// </summary>
        public void SetFullScreenMode(bool isFullScreen, PassCodeType codeType)
        {
            PVCommLayerSetFullScreenMode(m_instance, isFullScreen, (int)(codeType));
        }

        #region DLL Import
        /// <summary>
        /// Every import except PVCommLayerCreateInstance takes the handle it returns as its first
        /// argument. Strings are passed as UTF-8 byte arrays, zero-terminated wherever no length
        /// argument goes with them.
        /// </summary>
        [DllImport(PVCOMMLAYER_DLL, EntryPoint="PVCommLayerCreateInstance")]
        static extern IntPtr PVCommLayerCreateInstance(byte[] platform);

        [DllImport(PVCOMMLAYER_DLL, EntryPoint="PVCommLayerReleaseInstance")]
        static extern void PVCommLayerReleaseInstance(IntPtr lib);

        [DllImport(PVCOMMLAYER_DLL, EntryPoint="PVCommLayerStart")]
        static extern void PVCommLayerStart(IntPtr lib, byte[] configFilePath);

        [DllImport(PVCOMMLAYER_DLL, EntryPoint="PVCommLayerStop")]
        static extern int PVCommLayerStop(IntPtr lib);

        [DllImport(PVCOMMLAYER_DLL, EntryPoint="PVCommLayerSetCBDidFinishInitialize")]
        static extern void PVCommLayerSetCBDidFinishInitialize(IntPtr lib, CBDidFinishInitialize cb);

        [DllImport(PVCOMMLAYER_DLL, EntryPoint = "PVCommLayerSetCBDidFinishLoadFile")]
        static extern void PVCommLayerSetCBDidFinishLoadFile(IntPtr lib, CBDidFinishLoadFile cb);

        [DllImport(PVCOMMLAYER_DLL, EntryPoint = "PVCommLayerSetCBDidCloseYpvcFile")]
        static extern void PVCommLayerSetCBDidCloseYpvcFile(IntPtr lib, CBDidCloseYpvcFile cb);

        [DllImport(PVCOMMLAYER_DLL, EntryPoint = "PVCommLayerSetCBDidClickSystemMonitorWidget")]
        static extern void PVCommLayerSetCBDidClickSystemMonitorWidget(IntPtr lib, CBDidClickSystemMonitorWidget cb);

        [DllImport(PVCOMMLAYER_DLL, EntryPoint = "PVCommLayerSetCBDidClickSetupPVMSLink")]
        static extern void PVCommLayerSetCBDidClickSetupPVMSLink(IntPtr lib, CBDidClickSetupPVMSLink cb);

        [DllImport(PVCOMMLAYER_DLL, EntryPoint = "PVCommLayerSetCBDidTriggerScreenLock")]
        static extern void PVCommLayerSetCBDidTriggerScreenLock(IntPtr lib, CBDidTriggerScreenLock cb);

        [DllImport(PVCOMMLAYER_DLL, EntryPoint = "PVCommLayerSetCBDidUnlockScreen")]
        static extern void PVCommLayerSetCBDidUnlockScreen(IntPtr lib, CBDidUnlockScreen cb);

        [DllImport(PVCOMMLAYER_DLL, EntryPoint = "PVCommLayerSetCBDidTriggerReloadController")]
        static extern void PVCommLayerSetCBDidTriggerReloadController(IntPtr lib, CBDidTriggerReloadController cb);
        
        [DllImport(PVCOMMLAYER_DLL, EntryPoint = "PVCommLayerSetCBDidClickDisklavierWidget")]
        static extern void PVCommLayerSetCBDidClickDisklavierWidget(IntPtr lib, CBDidClickDisklavierWidget cb);
    
        /// <summary>
        /// The I1 attribute makes the return value a one-byte bool instead of the default four-byte
        /// Windows BOOL.
        /// </summary>
        [DllImport(PVCOMMLAYER_DLL, EntryPoint = "PVCommLayerCheckCurrentlyLoadedFilePassCode")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool PVCommLayerCheckCurrentlyLoadedFilePassCode(IntPtr lib, byte[] code, int codeType);

        [DllImport(PVCOMMLAYER_DLL, EntryPoint = "PVCommLayerLoadYpvcFile")]
        static extern void PVCommLayerLoadYpvcFile(IntPtr lib, byte[] controllerFilePath, int sizeControllerFilePath, byte[] controllerFileName, int sizeControllerFileName, byte[] code, int codeType, bool isEmulationMode);

        [DllImport(PVCOMMLAYER_DLL, EntryPoint = "PVCommLayerLoadSharedControllerFileData")]
        static extern void PVCommLayerLoadSharedControllerFileData(IntPtr lib, byte[] sharedMemoryName, int sizeSharedMemoryName, UInt64 sharedMemorySize);

        [DllImport(PVCOMMLAYER_DLL, EntryPoint = "PVCommLayerGetSizeControllerName")]
        static extern uint PVCommLayerGetSizeControllerName(IntPtr lib);

        /// <summary>
        /// outResult is allocated by the caller with the size reported by
        /// PVCommLayerGetSizeControllerName. The URL getters use their matching size functions the
        /// same way.
        /// </summary>
        [DllImport(PVCOMMLAYER_DLL, EntryPoint = "PVCommLayerGetControllerName")]
        static extern void PVCommLayerGetControllerName(IntPtr lib, byte[] outResult);

        [DllImport(PVCOMMLAYER_DLL, EntryPoint = "PVCommLayerGetSizeUrlForPVWebServer")]
        static extern uint PVCommLayerGetSizeUrlForPVWebServer(IntPtr lib);

        [DllImport(PVCOMMLAYER_DLL, EntryPoint = "PVCommLayerGetUrlForPVWebServer")]
        static extern void PVCommLayerGetUrlForPVWebServer(IntPtr lib, byte[] outResult);

        [DllImport(PVCOMMLAYER_DLL, EntryPoint = "PVCommLayerGetSizeUrlForPVMSViewer")]
        static extern uint PVCommLayerGetSizeUrlForPVMSViewer(IntPtr lib);

        [DllImport(PVCOMMLAYER_DLL, EntryPoint = "PVCommLayerGetUrlForPVMSViewer")]
        static extern void PVCommLayerGetUrlForPVMSViewer(IntPtr lib, byte[] outResult);
        
        [DllImport(PVCOMMLAYER_DLL, EntryPoint = "PVCommLayerGetSizeUrlForDisklavierViewer")]
        static extern uint PVCommLayerGetSizeUrlForDisklavierViewer(IntPtr lib);

        [DllImport(PVCOMMLAYER_DLL, EntryPoint = "PVCommLayerGetUrlForDisklavierViewer")]
        static extern void PVCommLayerGetUrlForDisklavierViewer(IntPtr lib, byte[] outResult);

        [DllImport(PVCOMMLAYER_DLL, EntryPoint = "PVCommLayerShouldTransitionToFullScreenMode")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool PVCommLayerShouldTransitionToFullScreenMode(IntPtr lib);

        [DllImport(PVCOMMLAYER_DLL, EntryPoint = "PVCommLayerSetFullScreenMode")]
        static extern void PVCommLayerSetFullScreenMode(IntPtr lib, [MarshalAs(UnmanagedType.I1)] bool isFullScreen, int codeType);
        #endregion DLL Import
    }
}
