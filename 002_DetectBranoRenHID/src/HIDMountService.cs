using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading;
using System.Reflection;
using System.Diagnostics;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using HIDXpress;

namespace DetectBranoRenHID
{
    public partial class HIDMountService : ServiceBase
    {
        #region Imports
        /// <summary>
        /// SetLastError is set so that AddDevice can read the failure code through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError=true)]
        static extern bool SetVolumeMountPoint(string lpszVolumeMountPoint, string lpszVolumeName);
        [DllImport("kernel32.dll")]
        static extern bool DeleteVolumeMountPoint(string lpszVolumeMountPoint);
        /// <summary>
        /// This DLL must sit beside the executable. OnStart refuses to start without it.
        /// </summary>
        [DllImport("NeoHidToVolumeGuid.dll", SetLastError=true)]
        static extern bool NeoHidToVolumeGuid(string HIDPath, StringBuilder volumeGuid);
        #endregion

        HIDXpressManager _hidManager = new HIDXpressManager();        
        string _personalFolder;
        /// <summary>
        /// Maps each HID path to its mount folder. An empty string means the path is claimed but
        /// not yet mounted. While a key is present, AddDevice keeps retrying for it.
        /// </summary>
        static Dictionary<string, string> _devices = new Dictionary<string, string>();
        static object _deviceLock = new object();
        System.Threading.Timer _tmrCheckDevices;
        EventLog _eventLogger;
        /// <summary>
        /// The mount folder is set up on the first timer tick rather than in OnStart.
        /// </summary>
        bool _needFileSystemInit = true;

        #region Public Methods
        public HIDMountService()
        {
            InitializeComponent();

            try
            {
                string eventSourceName = "BranoRen HID Service";
                if (!EventLog.SourceExists(eventSourceName))
                {
                    EventLog.CreateEventSource(eventSourceName, "Application");
                }

                _eventLogger = new EventLog();
                _eventLogger.Source = eventSourceName;
                _eventLogger.Log = "Application";
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
            }
        }

        /// <summary>
        /// OnStart and OnStop are protected, so Program calls these wrappers when running in a
        /// console.
        /// </summary>
        public void Start()
        {
            OnStart(null);
        }

        public void DoStop()
        {
            OnStop();
        }
        #endregion

        #region ServiceOverride
        protected override void OnStart(string[] args)
        {
            // check if the NeoHidToVolumeGuid translation dll is in the application's path
            if (!File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "NeoHidToVolumeGuid.dll")))
            {
                WriteToEventLog("Unable to find NeoHidToVolumeGuid DLL!  Cannot start!", new FileNotFoundException("Unable to locate HIDXpress devices without NeoHidToVolumeGuid", "NeoHidToVolumeGuid.dll"));
                // When running as a service, the process exits with -1. In a console it only
                // returns, so the window stays open.
                if (!Environment.UserInteractive)
                {
                    Environment.Exit(-1);
                }
                return;
            }
            // The timer first fires after 1 s and then every 1 s. Callbacks run on pool threads
            // and may overlap; their scans take turns under the device lock.
            _tmrCheckDevices = new Timer(o =>
            {
                // set up the folder we'll be mounting the devices at
                if (_needFileSystemInit)
                {
                    try
                    {
                        string mountFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                        // check the root paths for the OS drive and shared application data drive
                        // and use the OS drive if they're different.  This sidesteps an issue on 
                        // Windows 7 where to mount a folder that is in a different drive, OS currently
                        // only allows mounting device drives if the device drive is a fixed (not removable) drive
                        if (DriveInfo.GetDrives().Single(x => x.Name.Equals(Path.GetPathRoot(mountFolder), StringComparison.CurrentCultureIgnoreCase)).DriveType != DriveType.Fixed)
                        {                            
                            mountFolder = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
                        }
                        // For example, C:\ProgramData gives C:\ProgramData\ActiLife\Devices\. The
                        // trailing backslash lets AddDevice append the volume GUID directly.
                        _personalFolder = mountFolder + "\\ActiLife\\Devices\\";
                        if (!Directory.Exists(_personalFolder))
                        {
                            Directory.CreateDirectory(_personalFolder);
                        }
                        WriteToEventLog("Using mount path: \"" + _personalFolder + "\"");
                        // Cleared only once setup succeeds, so a failed setup is tried again on
                        // the next tick.
                        _needFileSystemInit = false;
                    }
                    catch (Exception ex)
                    {
                        WriteToEventLog("Setting up mount folder", ex);
                        if (!Environment.UserInteractive)
                        {
                            Environment.Exit(-1);
                        }
                        return;
                    }
                }

                try
                {
                    // A failed scan is logged, and the next tick scans again.
                    lock (_deviceLock)
                    {
                        CheckDevices();
                    }
                }
                catch (Exception ex)
                {
                    WriteToEventLog("CheckDevices", ex);
                }
            }, null, 1000, 1000);
        }

        protected override void OnStop()
        {
            // Ticks are stopped first so that no new scan adds devices while mounts are being
            // removed.
            if (_tmrCheckDevices != null)
                _tmrCheckDevices.Dispose();

            try
            {
                lock (_deviceLock)
                {
                    var keys = _devices.Keys;
                    if (keys.Any())
                    {
                        foreach (var key in keys.ToArray())
                        {
                            // Entries with an empty mount folder are skipped by RemoveDevice.
                            // Removing their key ends the matching AddDevice loop.
                            RemoveDevice(_devices[key]);
                            _devices.Remove(key);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteToEventLog("Unmount All", ex);
            }
        }
        #endregion

        /// <summary>
        /// This does nothing if event source setup failed in the constructor. Log writes to the
        /// console only.
        /// </summary>
        private void WriteToEventLog(string msg, Exception ex = null)
        {
            if (_eventLogger == null) { return; }
            if (ex == null)
            {
                Console.WriteLine(DateTime.Now.ToString() + ": " + msg);
                _eventLogger.WriteEntry(msg, EventLogEntryType.Information);
            }
            else
            {
                Console.WriteLine(DateTime.Now.ToString() + ": " + "Error " + msg + ex.ToString());
                _eventLogger.WriteEntry("Error " + msg + " " + ex.ToString(), EventLogEntryType.Error);
            }
        }

        private void Log(string s)
        {
            Console.WriteLine(DateTime.Now.ToString() + ": " + s);
        }


        /// <summary>
        /// Compares the HIDXpress path list against _devices. New paths are claimed and mounted on
        /// a pool thread. Vanished paths are unmounted and dropped.
        /// </summary>
        private void CheckDevices()
        {
            // hidXpress hides the real path Device class library from the public,
            // so all we get is the path list count as an indicator of whether or not
            // there was a change... 
            var before = _hidManager._paths.Count;
            _hidManager.FindDevicePaths();

            if (before != _hidManager._paths.Count){ Log("[F]ound " + _hidManager._paths.Count.ToString() + " devices. (diff from: " + before.ToString() + ")"); }

            foreach (var path in _hidManager._paths.Where(x => !_devices.ContainsKey(x)))
            {
                lock (_deviceLock)
                {
                    // The key is claimed before queuing so the next tick does not queue a second
                    // AddDevice for the same path.
                    _devices.Add(path, string.Empty);
                }
                ThreadPool.QueueUserWorkItem(x =>
                {
                    try
                    {
                        AddDevice(path);
                    }
                    catch (Exception ex)
                    {
                        WriteToEventLog("AddDevice", ex);
                    }
                });
            }

            // This query is lazy. ToArray below snapshots it, because the dictionary is changed
            // inside the loop.
            var removedDevices = _devices.Keys.Where(x => !_hidManager._paths.Contains(x));
            if (removedDevices.Any())
            {
                lock (_deviceLock)
                {
                    foreach (var path in removedDevices.ToArray())
                    {
                        RemoveDevice(_devices[path]);
                        _devices.Remove(path);
                    }
                }
                Log("[D]etected [R]emoval, currently have " + _devices.Count.ToString() + " in memory");
            }
        }

        /// <summary>
        /// Retries once a second until the mount succeeds, the folder is already in use, or the
        /// path leaves _devices.
        /// </summary>
        private void AddDevice(string path)
        {
            StringBuilder volumeGuid = new StringBuilder(260);

            while (true)
            {
                lock (_deviceLock)
                {
                    if (!_devices.ContainsKey(path)) { break; }
                }
                if (NeoHidToVolumeGuid(path, volumeGuid))
                {
                    string completeUid = volumeGuid.ToString();
                    // Takes the text between the first braces as the folder name. For example,
                    // \\?\Volume{abc-123}\ gives abc-123.
                    string uid = completeUid.Substring(completeUid.IndexOf("{") + 1, completeUid.IndexOf("}") - completeUid.IndexOf("{") - 1);                    
                    
                    string mountDrive = _personalFolder + uid;

                    // Create the drive folder, if it doesn't exist:
                    if (!Directory.Exists(mountDrive))
                    {
                        Directory.CreateDirectory(mountDrive);
                    }

                    // Add a trailing backslash to the volume GUID path returned. if you get the 
                    // error "device does not contain recognized file system," there is a good chance that
                    // the device doesn't have a trailing backslash (most usb figure OK just passing the guid unchanged)
                    // for some reason, the Branoren hardware doesn't like it.
                    //
                    // oh and here's a fun one: while the device connects to the system, HidXpress will likely return a good 
                    // path, but when you actually try to access the drive, the file mounter can (and will) return an "access denied" error.  

                    Log("[A]dding (attempt): " + completeUid);
                    // SetVolumeMountPoint requires the mount point to be an existing empty folder
                    // ending in a backslash.
                    if (SetVolumeMountPoint(mountDrive + "\\", completeUid))
                    {
                        lock (_deviceLock)
                        {
                            if (_devices.ContainsKey(path)) // make sure device exists in the dict!
                            {
                                _devices[path] = mountDrive;
                            }
                            else
                            {
                                // The device was removed while this mount was in progress. The new
                                // mount is undone so that no mount is left for an untracked
                                // device.
                                try
                                {                                    
                                    RemoveDevice(mountDrive);
                                }
                                catch (Exception ex)
                                {
                                    Log("Tried to remove mount for path that was already removed.  Hit: " + ex.Message);
                                   WriteToEventLog("RemoveDevice", ex);
                                }
                                break;                                
                            }
                        }
                        Log("[M]ounted: " + completeUid);
                        return;
                    }
                    else
                    {
                        // Any non-zero value is a failure.
                        int errorCode = Marshal.GetLastWin32Error();
                        switch (errorCode)
                        {
                            case 0x91: // directory not empty, assume already added and just wrote in result.
                                lock (_deviceLock)
                                {
                                    if (_devices.ContainsKey(path))
                                    {
                                        _devices[path] = mountDrive;                                        
                                    }
                                }
                                Log("[I]gnoring Mount... already added device: " + completeUid);
                                return;
                            default: // something else... log it and move on
                                WriteToEventLog("[E]rror Mounting: (Error Code: " + errorCode.ToString() + ")", new Win32Exception(Marshal.GetLastWin32Error()));
                                break;
                        }
                    }
                }
                else
                {
                    Log("[E]rror getting volumeGUID for device " + path + " | error #" + Marshal.GetLastWin32Error().ToString());
                }
                // Waits before retrying. This point is also reached when the volume lookup fails.
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Takes the mount folder, not the HID path. Null or empty means nothing was mounted.
        /// </summary>
        private void RemoveDevice(string path)
        {
            if (string.IsNullOrEmpty(path)) { return; }

            // Only the mount point is removed. The GUID folder stays and is reused on the next
            // mount of that volume.
            DeleteVolumeMountPoint(path + "\\");
            Log("[R]emoved Mount: " + path);
        }

    }
}
