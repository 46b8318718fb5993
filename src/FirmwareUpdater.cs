/*
 * Wraps a native firmware-update library that is shipped as an embedded resource and reached
 * through P/Invoke. Init copies the DLL into a folder under the user's roaming AppData and adds
 * that folder to the process DLL search path, so every later fwu_ call can load it by name.
 * GetDisks asks the native side for a disk count and fills one CFX_Disk per index. Subscribe
 * methods pass managed delegates to the native side as callbacks. Deinit stops the monitor, frees
 * the loaded module and deletes the extracted file. All access goes through the lazily created
 * Instance singleton.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace fw_update_ui
{
    /// <summary>
    /// The native library's int codes are cast straight to this enum, so member order gives the
    /// numbering: DiskNotSupported is 0 through DiskInRomMode 3.
    /// </summary>
    public enum FirmwareUpdateStatus
    {
        DiskNotSupported,
        NoCompatibleImagesFound,
        CompatibleImagesFound,
        DiskInRomMode,
    }

    /// <summary>
    /// Filled the same way from the native int, with TypeA as 0 and TypeB as 1.
    /// </summary>
    public enum FormFactor
    {
        TypeA,
        TypeB,
    }

    /// <summary>
    /// Value type filled by GetDisk; index is the native position it was read from, and DoUpdate
    /// takes that same index.
    /// </summary>
    public struct CFX_Disk
    {
        public string serialNumber { get; set; }
        public string firmwareVersion { get; set; }
        public string firmwareVersionLatest { get; set; }
        public string modelName { get; set; }
        public UInt64 capacityBytes { get; set; }
        public FirmwareUpdateStatus imageAvailability { get; set; }
        public FormFactor formFactor { get; set; }
        public bool upgrades { get; set; }
        public bool downgrades { get; set; }
        public bool latest { get; set; }
        public bool incomplete { get; set; }
        public UInt32 index { get; set; }

        /// <summary>
        /// Capacity is printed as a raw byte count; the version, status and flag fields are left
        /// out.
        /// </summary>
        public override string ToString()
        {
            return "Serial number: " + this.serialNumber + "; " +
                "Firmware version: " + this.firmwareVersion + "; " +
                String.Format("Model name: {0}; Capacity: {1}", this.modelName, this.capacityBytes);
        }
    }

    internal class FirmwareUpdater
    {
        #region DLL function definitions

        /// <summary>
        /// Each fwu_ import finds "fw-update-dll.dll" by name when first called, so it only
        /// resolves after ExtractLibrary has added the extraction folder to the search path.
        /// </summary>
        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool fwu_start_disk_monitor();

        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool fwu_stop_disk_monitor();

        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool fwu_do_update(UInt32 index);

        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern UInt32 fwu_get_disk_count();

        /// <summary>
        /// The StringBuilders are output buffers the native side writes into; their capacities are
        /// set in GetDisk. The ref arguments receive the numeric and flag fields.
        /// </summary>
        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool fwu_get_disk_info(UInt32 index, StringBuilder serialNumber, StringBuilder firmwareVersion, StringBuilder firmwareVersionLatest, StringBuilder modelName,
            ref int imageAvailability, ref int formFactor, ref bool upgrades, ref bool downgrades, ref bool latest, ref bool incomplete,
            ref UInt64 capacityBytes
            );

        /// <summary>
        /// The delegate is marshalled as a raw function pointer, so whoever subscribes must keep a
        /// reference to it for as long as the native side may call it.
        /// </summary>
        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void fwu_subscribe_to_disk_count_changed_event([MarshalAs(UnmanagedType.FunctionPtr)] DiskCountChanged_T callback);

        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void fwu_unsubscribe_from_disk_count_changed_event();

        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void fwu_subscribe_to_update_started_event([MarshalAs(UnmanagedType.FunctionPtr)] StatusChanged_T callback);

        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void fwu_subscribe_to_update_finished_event([MarshalAs(UnmanagedType.FunctionPtr)] UpdateFinished_T callback);

        [DllImport("fw-update-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void fwu_subscribe_to_update_status_event([MarshalAs(UnmanagedType.FunctionPtr)] StatusChanged_T callback);

        // Win32 API functions

        [DllImport(@"kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int AddDllDirectory(string NewDirectory);

        /// <summary>
        /// With LOAD_LIBRARY_SEARCH_DEFAULT_DIRS, later loads search the default directories, which
        /// include folders added through AddDllDirectory.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SetDefaultDllDirectories(uint DirectoryFlags);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        private static extern IntPtr LoadLibraryA(string lpLibFileName);

        [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        private static extern IntPtr GetModuleHandleA(string lpModuleName);
        #endregion

        #region Public Interface

        private bool IsInitialized { get; set; }

        /// <summary>
        /// Repeat calls return true once extraction has succeeded; a failed extraction leaves the
        /// flag false, so a later call tries again. IO exceptions from extraction are not caught
        /// here.
        /// </summary>
        public bool Init()
        {
            if (IsInitialized)
            {
                return true;
            }

            bool ret = ExtractLibrary();
            IsInitialized = ret;
            return ret;
        }

        /// <summary>
        /// A failed unload is only logged; the return value reflects only whether RemoveLibrary
        /// succeeded, and the flag is cleared either way.
        /// </summary>
        public bool Deinit()
        {
            if (!IsInitialized) 
            {
                return true;
            }

            if (!UnloadLibrary())
            {
                Console.WriteLine("[warn] failed to unload library!");
            }

            // Cleanup the DLL resource.
            bool ret = RemoveLibrary();

            IsInitialized = false;
            return ret;
        }

        /// <summary>
        /// Indices whose info query fails are skipped, so list positions can differ from
        /// disk.index: with a count of 3 and index 1 failing, the list holds the disks with index 0
        /// and 2.
        /// </summary>
        public List<CFX_Disk> GetDisks()
        {
            UInt32 diskcount = fwu_get_disk_count();
            List<CFX_Disk> disks = new List<CFX_Disk> ();
            for (UInt32 i = 0; i < diskcount; i++)
            {
                var maybe_disk = GetDisk(i);
                if (maybe_disk != null)
                {
                    disks.Add(maybe_disk.Value);
                }
            }
            return disks;
        }

        public CFX_Disk? GetDisk(UInt32 index)
        {
            var disk = new CFX_Disk();
            // The capacities bound how many characters the native side may write into each buffer.
            var serial = new StringBuilder(21);
            var firmwareVersion = new StringBuilder(9);
            var firmwareVersionLatest = new StringBuilder(9);
            var modelName = new StringBuilder(41);
            UInt64 capacity = 0;
            Int32 imageAvailability = 0;
            Int32 formFactor = 0;
            bool upgrades = false;
            bool downgrades = false;
            bool latest = false;
            bool incomplete = false;
            if (!fwu_get_disk_info(index, serial, firmwareVersion, firmwareVersionLatest, modelName, ref imageAvailability, ref formFactor, ref upgrades, ref downgrades, ref latest, ref incomplete, ref capacity))
            {
                Console.WriteLine(String.Format("Failed to get info for disk at index {0} - skipping for now!", index));
                return null;
            }
            disk.serialNumber = serial.ToString();
            disk.firmwareVersion = firmwareVersion.ToString();
            disk.firmwareVersionLatest = firmwareVersionLatest.ToString();
            disk.modelName = modelName.ToString();
            disk.capacityBytes = capacity;
            // These casts do no range check, so an unknown native code becomes an enum value
            // without a name.
            disk.imageAvailability = (FirmwareUpdateStatus)imageAvailability;
            disk.formFactor = (FormFactor)formFactor;
            disk.upgrades = upgrades;
            disk.downgrades = downgrades;
            disk.latest = latest;
            disk.incomplete = incomplete;
            disk.index = index;

            return disk;
        }

        public static string getUpdateStatusString(FirmwareUpdateStatus status)
        {
            // Gives the member name, for example "DiskInRomMode"; Enum.GetName returns null for a
            // value with no name.
            return Enum.GetName(typeof(FirmwareUpdateStatus), status);
        }

        public static string getUpdateStatusDescription(FirmwareUpdateStatus status)
        {
            switch (status)
            {
                case FirmwareUpdateStatus.DiskNotSupported:
                    return "Disk not supported";

                case FirmwareUpdateStatus.NoCompatibleImagesFound:
                    return "No compatible firmware images found";

                case FirmwareUpdateStatus.CompatibleImagesFound:
                    return "Compatible firmware images found";

                case FirmwareUpdateStatus.DiskInRomMode:
                    return "Disk in ROM mode";

                default:
                    // Reached by values cast from native codes outside the four defined members.
                    throw new Exception("Invalid FirmwareUpdateStatus enum value");
            }
        }

        /// <summary>
        /// The monitor is stopped before the module is freed. GetModuleHandleA finds the loaded
        /// module by its file name, and FreeLibrary lowers its reference count by one.
        /// </summary>
        public bool UnloadLibrary()
        {
            fwu_stop_disk_monitor();
            return FreeLibrary(GetModuleHandleA(DllName));
        }

        public bool ExtractLibrary()
        {
            // Write a copy of the DLL into the directory, so that it can be unloaded later. (This is necessary, because
            // trying to unload the embedded DLL would make a copy that was then no longer accesible to us.)
            // Here we write it somewhere in the user's APPDATA.
            string dllDirectory = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                System.Reflection.Assembly.GetExecutingAssembly().GetName().Name
            );
            // Gives %APPDATA%\<assembly name>\fw-update-dll.dll; RemoveLibrary rebuilds this same
            // path, so both must stay in step.
            string dllPath = System.IO.Path.Combine(dllDirectory, DllName);
            if (!System.IO.Directory.Exists(dllDirectory))
            {
                System.IO.Directory.CreateDirectory(dllDirectory);
            }

            Assembly currentAssembly = Assembly.GetExecutingAssembly();
            var resources = currentAssembly.GetManifestResourceNames().Where(s => s.EndsWith(DllName));
            if (!resources.Any())
            {
                Console.WriteLine("Failed to extract: no resource found for DLL '" + DllName + "'");
                return false;
            }
            using (var stream = currentAssembly.GetManifestResourceStream(resources.First()))
            {
                Console.WriteLine("Extracting '" + DllName + "' DLL from resources to " + dllPath);
                // Copies in 8 KB chunks until Read returns 0, writing raw bytes through
                // BaseStream; StreamWriter truncates any file already at that path.
                byte[] assemblyData = new byte[8192];
                int numRead;
                var outF = new System.IO.StreamWriter(dllPath);
                while ((numRead = stream.Read(assemblyData, 0, assemblyData.Length)) > 0)
                {
                    outF.BaseStream.Write(assemblyData, 0, numRead);
                }

                outF.Close();
            }

            if (!SetDefaultDllDirectories(LOAD_LIBRARY_SEARCH_DEFAULT_DIRS))
            {
                Console.WriteLine("Failed to set default DLL directories");
                return false;
            }
            // AddDllDirectory returns a cookie, and 0 means failure.
            int res = AddDllDirectory(dllDirectory);
            if (res == 0)
            {
                Console.WriteLine("Failed to add path " + dllDirectory + " to DLL directories!");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Always returns true when no exception is thrown; a missing file counts as success.
        /// </summary>
        public bool RemoveLibrary()
        {
            string dllPath = System.IO.Path.Combine(
                System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    System.Reflection.Assembly.GetExecutingAssembly().GetName().Name
                ),
                DllName
            );
            if (System.IO.File.Exists(dllPath))
            {
                System.IO.File.Delete(dllPath);
            }
            return true;
        }

        public bool StartDiskMonitor()
        {
            return fwu_start_disk_monitor();
        }

        public void SubscribeToDiskCountChangedEvent(DiskCountChanged_T changed_F)
        {
            // Passes the delegate straight to the native side; see the keep-alive rule at the
            // import.
            fwu_subscribe_to_disk_count_changed_event(changed_F);
        }

        public void UnsubscribeFromDiskCountChangedEvent()
        {
            fwu_unsubscribe_from_disk_count_changed_event();
        }
        
        public void SubscribeToUpdateFinishedEvent(UpdateFinished_T finished_F)
        {
            fwu_subscribe_to_update_finished_event(finished_F);
        }

        public void SubscribeToUpdateStatusEvent(StatusChanged_T status_F)
        {
            fwu_subscribe_to_update_status_event(status_F);
        }

        /// <summary>
        /// The index is the native disk index, as stored in CFX_Disk.index, not a position in the
        /// GetDisks list.
        /// </summary>
        public bool DoUpdate(UInt32 index)
        {
            return fwu_do_update(index);
        }

        private FirmwareUpdater()
        {
            IsInitialized = false;
        }
        /// <summary>
        /// Created on first access; the private constructor makes this the only way to get an
        /// updater.
        /// </summary>
        public static FirmwareUpdater Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new FirmwareUpdater();
                }
                return instance;
            }
        }

        /// <summary>
        /// Used for the resource lookup, the extracted file name and GetModuleHandleA, so it has to
        /// match the name in the DllImport attributes.
        /// </summary>
        static string DllName = "fw-update-dll.dll";
        private static UInt32 LOAD_LIBRARY_SEARCH_DEFAULT_DIRS = 0x00001000;

        static FirmwareUpdater instance = null;

        /// <summary>
        /// Callback signatures handed to the native side; each runs on whatever thread the native
        /// side invokes it from.
        /// </summary>
        public delegate void DiskCountChanged_T(UInt32 count);
        public delegate void UpdateStarted_T();
        public delegate void UpdateFinished_T(bool success);
        public delegate void StatusChanged_T(string message);

        #endregion
    }
}
