/*
 * Finds devices whose HID vendor ID is 0x167F and builds HIDXpressDevice objects for them. A lazy
 * enumerator gets every HID interface path from Windows, opens each one briefly, checks its vendor
 * ID and yields the matches. _RefreshDevices runs on every GetDevices call and rebuilds a shared,
 * case-insensitive dictionary under a lock. It keeps only devices for which the helper DLL
 * resolves a volume path, and opens three new handles for each of them. FindDevicePaths and
 * GetNumberDevices walk the same enumerator but swallow any exception and keep whatever they found
 * before it, while GetDevices lets exceptions through.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;

namespace HIDXpress
{
	/// <summary>
	/// Summary description for HIDDeviceFinder.
	/// </summary>
	public class HIDXpressManager
	{
		/// <summary>
		/// Passed to CreateFile for the query handle and for ReadHandle; WriteHandle is opened
		/// without it.
		/// </summary>
		private const int FILE_FLAG_OVERLAPPED = 0x40000000;

        static DeviceManagement _management = new DeviceManagement();

        /// <summary>
        /// Keyed by device path with case ignored, so two paths that differ only in case count as
        /// one device. Access is guarded by locking the dictionary itself.
        /// </summary>
        static Dictionary<string, HIDXpressDevice> _devices = new Dictionary<string, HIDXpressDevice>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// What the enumerator yields: a path and the handle opened for it. The handle is disposed
        /// once iteration moves past the item, so only the path stays usable afterward.
        /// </summary>
        private class HIDHolder
        {
            public SafeFileHandle Handle { get; set; }
            public string Path { get; set; }
        }

        /// <summary>
        /// Filled by FindDevicePaths; unlike the device table, it belongs to each instance and is
        /// not locked.
        /// </summary>
        public List<string> _paths = new List<string>();


        /// <summary>
        /// Writes the volume path for a HID path into the given buffer and returns true on success.
        /// A false result keeps the device out of the table.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("NeoHidToVolumeGuid.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private extern static bool NeoHidToVolumeGuid(string HIDPath, StringBuilder volumeGuid);


        /// <summary>
        /// Called by every device request, builds new device instances.
        /// Also fills in paths for calls such as GetSerialNumber().
        /// </summary>
        public static HIDXpressDevice[] GetDevices()
		{
			// The refresh and the copy take the lock separately, so the copy shows the table as it
			// stands when the copy is made.
			_RefreshDevices();
			lock (_devices)
			{
				var result = new HIDXpressDevice[_devices.Count];
				_devices.Values.CopyTo(result, 0);
				return (result);
			}
		}

        /// <summary>
        /// Clears the list of known devices.
        /// </summary>
        public static void ClearDevices()
        {
            lock (_devices)
            {
                _devices.Clear();
            }
        }

        /// <summary>
        /// Looks for connected HID devices with the manufacturer ID (VID_167F).  The VID and PID (product ID) has nothing to do with actually communicating with the device.
        /// This is used to find the symbolic link to the device on the system.  Once the symbolic link is found, then it is used to find the volume
        /// GUID and then the symbolic link to the mass storage device.
        /// </summary>
        static IEnumerable<HIDHolder> _GetHIDEnumerator()
        {
            // Room for 128 paths; the loop below visits every slot.
            string[] hidpaths = new string[128];

            Guid HIDGuid = Guid.Empty;

            short vendor = 0x167F;

            // Fills HIDGuid with the interface class GUID of HID devices.
            Hid.HidD_GetHidGuid(ref HIDGuid);

            if (_management.FindDeviceFromGuid(HIDGuid, ref hidpaths))
            {
                for (int deviceindex = 0; deviceindex < hidpaths.Length; deviceindex++)
                {
                    // A short-lived handle used only to read attributes. The using block disposes
                    // it once the caller has handled the yielded item and the loop resumes.
                    using (var handle = FileIO.CreateFile(hidpaths[deviceindex], 0, 3,
                        System.IntPtr.Zero, 3, FILE_FLAG_OVERLAPPED, 0))
                    {
                        if (!handle.IsInvalid)
                        {
                            Hid device = new Hid();
                            // HidD_GetAttributes expects Size to be set to the structure size
                            // before the call.
                            device.DeviceAttributes.Size = Marshal.SizeOf(device.DeviceAttributes);
                            if (Hid.HidD_GetAttributes(handle, ref device.DeviceAttributes) &&
                                (device.DeviceAttributes.VendorID == vendor))
                            {
                                yield return new HIDHolder { Path = hidpaths[deviceindex], Handle = handle };
                            }
                        }
                    }
                }
            }

        }

        public void FindDevicePaths()
        {
            _paths.Clear();
            try
            {
                foreach (HIDHolder holder in _GetHIDEnumerator())
                {
                    // Skips repeated paths; this check is case-sensitive, unlike the device
                    // table's keys.
                    if (!_paths.Contains(holder.Path))
                        _paths.Add(holder.Path);
                }
            }
            catch (Exception)
            { }
        }

        public static int GetNumberDevices()
        {
            int count = 0;
            // Counts every vendor match, including devices GetDevices would drop for lacking a
            // volume path. An exception stops the count at the number reached so far.
            try
            {
                foreach (HIDHolder holder in _GetHIDEnumerator()) {
                    count++;
                }
            }
            catch (Exception) { }
            return count;
        }

		private static void _RefreshDevices()
        {
            lock (_devices)
            {
                // Each refresh starts from an empty table and builds new device objects with new
                // handles.
                _devices.Clear();
                foreach (HIDHolder holder in _GetHIDEnumerator())
                {
                    if (!_devices.ContainsKey(holder.Path))
                    {
                        HIDXpressDevice device = new HIDXpressDevice();
                        device.Path = holder.Path;

                        // get volume path and store in device
                        StringBuilder volumepath = new StringBuilder(260);
                        // Only devices whose volume path resolves get handles and a table entry.
                        if (NeoHidToVolumeGuid(device.Path, volumepath))
                        {
                            device.VolumePath = volumepath.ToString();

                            // The enumerator disposes its handle when the loop moves on, so the
                            // kept device gets its own.
                            device.Handle = FileIO.CreateFile(device.Path, 0, 3, System.IntPtr.Zero, 3, FILE_FLAG_OVERLAPPED, 0);

                            // re-open the handle or else overlapped communication fails on Win7/64-bit
                            device.ReadHandle = FileIO.CreateFile(device.Path, 0x80000000, 3, System.IntPtr.Zero, 3, FILE_FLAG_OVERLAPPED, 0);
                            // The write handle is opened without the overlapped flag and with a
                            // different access value from the read handle.
                            device.WriteHandle = FileIO.CreateFile(device.Path, 0x40000000, 3, System.IntPtr.Zero, 3, 0, 0);

                            _devices.Add(device.Path, device);
                        }
                    }
                }
            }
		}

	}

	/// <summary>
	/// Status codes the device returns in byte 1 of a reply; HIDRead and HIDWrite return them as
	/// ints.
	/// </summary>
	public class HIDXpressResult
	{
		public const int OK = 0;
		public const int INVALID_ID = 1;
		public const int ACCESS_DENIED = 2;
		public const int WRONG_TYPE = 3;
		public const int OUT_OF_RANGE = 4;
		public const int BAD_CRC = 5;
		public const int NOT_SUPPORTED = 6;
		public const int UNKNOWN_ERROR = 7;
    }

	/// <summary>
	/// Type tags that choose how the value bytes are encoded or decoded. A tag sits in byte 2 of a
	/// read reply and in byte 0 of a framed write payload.
	/// </summary>
	public class HIDXpressType
    {
		public const byte NULL = 0;
		public const byte U8 = 1;
		public const byte I8 = 2;
		public const byte U16 = 3;
		public const byte I16 = 4;
		public const byte U32 = 5;
		public const byte I32 = 6;
		public const byte U64 = 7;
		public const byte I64 = 8;
		public const byte CSTRING = 9;
		public const byte BUFFER = 10;
		
		public const byte ENUM = 11;
		
		public const byte BOOL = 12;
		public const byte DATETIME = 13;
	}

	/// <summary>
	/// Parameter ids sent in byte 2 of read and write requests. Ids with no case in HIDWrite's
	/// switch, such as NAND_FLASH_TEST, are written with the NULL tag.
	/// </summary>
	public class NeoParameters
	{
		public const int DATABASE_VERSION = 0;
		public const int DEVICE_STATE = 1;
		public const int SUBJECT_NAME = 2;
		public const int ACTIVITY_DATA_SIZE = 3;
		public const int LUX_DATA_SIZE = 4;
		public const int BATTERY_DATA_SIZE = 5;
		public const int SAMPLE_RATE = 6;
		public const int CURRENT_DATETIME = 7;
		public const int START_DATETIME = 8;
		public const int STOP_DATETIME = 9;
		public const int SERIAL_NUMBER = 10;
		public const int BOARD_REVISION = 11;
		public const int TEST_OUTPUT_1 = 12;
		public const int TEST_OUTPUT_2 = 13;
		public const int NAND_FLASH_TEST = 14;
		public const int STOP_DATETIME_ENABLE = 15;
		public const int LED_TEST = 16;
		public const int ACCELEROMETER_SELF_TEST = 17;
		public const int ADC_ACCELEROMETER_X = 18;
		public const int ADC_ACCELEROMETER_Y = 19;
		public const int ADC_ACCELEROMETER_Z = 20;
		public const int ADC_LUX = 21;
		public const int ADC_BATTERY = 22;
		public const int ADC_LED_1 = 23;
		public const int ADC_LED_2 = 24;
		public const int ACCELEROMETER_POWER = 25;
		public const int LUX_POWER = 26;
		public const int LED_1_POWER = 27;
		public const int LED_2_POWER = 28;
		public const int FIRMWARE_VERSION = 29;
		public const int ZERO_G_OFFSET_X = 30;
		public const int ZERO_G_OFFSET_Y = 31;
		public const int ZERO_G_OFFSET_Z = 32;
		public const int POSITIVE_G_OFFSET_X = 33;
		public const int POSITIVE_G_OFFSET_Y = 34;
		public const int POSITIVE_G_OFFSET_Z = 35;
		public const int NEGATIVE_G_OFFSET_X = 36;
		public const int NEGATIVE_G_OFFSET_Y = 37;
		public const int NEGATIVE_G_OFFSET_Z = 38;
		public const int DEVICE_FIRMWARE_UPDATE = 39;
		public const int CALIBRATION_DATETIME = 40;
		public const int ERASE_EEPROM = 41;
		public const int BOOT_LOCATION = 42;
		public const int ACTIVE_LED_ENABLE = 43;
		public const int BATTERY_CHARGE_STATUS = 44;
		public const int MSD_WRITE_ENABLE = 45;
		public const int NEO_CHANGESET = 46;
		public const int ACTIOS_CHANGESET = 47;
		public const int MSD_UNIT_ATTENTION = 48;
		public const int CREATE_TASK_DUMPS = 49;
		public const int FACTORY_TESTING_COMPLETE = 50;
		public const int FORCE_WATCHDOG_RESET = 51;
		public const int DELAY_LED_ENABLE = 52;
		public const int DEVICE_FIRMWARE_UPDATE_CRC = 53;
		public const int BATTERY_AT_START = 54;
		public const int ACTUAL_START_DATETIME = 55;
		public const int ACTUAL_STOP_DATETIME = 56;
        public const int SLEEP_ENABLE = 57;
    }
}
