/*
 * Talks to one HID device through a parameter protocol built on fixed 65-byte reports. A read
 * sends a request with a parameter id and its bitwise complement, waits 10 ms, then decodes the
 * typed value from the reply. A write starts with the same kind of request. Only when the device
 * answers with status zero does it follow with a framed report holding a type tag, the encoded
 * value and a checksum, and then read a second reply. Every transfer uses the handles the manager
 * opens: output goes through WriteHandle and input through all three handles. Close clears these
 * handles, so it must come after the last transfer.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Threading;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace HIDXpress
{
	/// <summary>
	/// Summary description for HIDDevice.
	/// </summary>
	public class HIDXpressDevice
	{
		/// <summary>
		/// Win32 error codes that Write compares with the last error after a failed output report,
		/// to choose its exception message.
		/// </summary>
		private const uint ERROR_IO_PENDING = 997;
		private const uint ERROR_OPERATION_ABORTED = 995;
		private const uint ERROR_INVALID_USER_BUFFER = 1784;
		private const uint ERROR_NOT_ENOUGH_MEMORY = 8;
		private const uint ERROR_DEVICE_NOT_CONNECTED = 1167;
		private const uint ERROR_IO_DEVICE = 1117;
		private const uint ERROR_FILE_NOT_FOUND = 2;
		private const uint ERROR_GEN_FAILURE = 31;

        /// <summary>
        /// Checksum engine for WriteFramed, shared by every framed write of this device.
        /// </summary>
        private CCITTCRC _crc = new CCITTCRC(InitialCrcValue.NonZero1);

        public HIDXpressDevice() { }

        /// <summary>
        /// Handle to the device.
        /// </summary>
         public SafeFileHandle Handle { get; set; }

        /// <summary>
        /// Opened by the manager separately from Handle; Read passes it to the input transfer along
        /// with the other two handles.
        /// </summary>
        public SafeFileHandle ReadHandle { get; set; }

        /// <summary>
        /// Used for every output report, by both Write and WriteFramed; the manager opens it
        /// without the overlapped flag, unlike the other two handles.
        /// </summary>
        public SafeFileHandle WriteHandle { get; set; }

        /// <summary>
        /// Path to the device.
        /// </summary>
        public string Path { get; set; }

        
        public string Drive { get; set; }

        /// <summary>
        /// Returns the device's answer to a SERIAL_NUMBER read. It is null when the status is not
        /// OK, and the cast throws InvalidCastException if the value came back with a type other
        /// than a string.
        /// </summary>
        public string GetSerialNumber()
        {
            object result = null;
            int type;
            HIDRead(NeoParameters.SERIAL_NUMBER, out result, out type);
            return (string)result;
        }

        /// <summary>
        /// Filled by the manager from the HID path, only for devices it keeps.
        /// </summary>
        public string VolumePath { get; set; }

        /// <summary>
        /// Close the device.
        /// </summary>
        public void Close()
        {
            // Each handle is closed and then cleared, so a second Close finds only nulls and does
            // nothing more.
            if (Handle != null) {
                Handle.Close();
            }
            Handle = null;

            if (ReadHandle != null) {
                 ReadHandle.Close();
            }
            ReadHandle = null;

            if (WriteHandle != null) {
                 WriteHandle.Close();
            }
            WriteHandle = null;
        }

        
        /// <summary>
        /// Sets a device parameter in two rounds. The request carries command byte 0x3d, the
        /// parameter id at byte 2 and its complement at byte 3; for id 10 these are 0x0A and 0xF5.
        /// Any nonzero status in the first reply is returned at once, and input is never sent. A
        /// zero status makes the method encode input by the parameter's type, send it with
        /// WriteFramed and return the status from the second reply. input must be boxed as the type
        /// its case unboxes, or an InvalidCastException is thrown.
        /// </summary>
        public int HIDWrite(int parameter, object input)
		{
            byte[] buffer = new byte[65];
			buffer[1] = 0x3d;

            // An id of -1 puts the DEVICE_FIRMWARE_UPDATE id into the request, but the switch
            // below still sees -1.
            if (parameter == -1)
            {
                buffer[2] = NeoParameters.DEVICE_FIRMWARE_UPDATE;
            }
            else
            {
                buffer[2] = (byte)(parameter);
            }
            buffer[3] = (byte)(~(buffer[2]));

            if (!Write(buffer))
			{
				throw new IOException("HID Write Failed: Unable to write to the HID Device");
			}

			System.Threading.Thread.Sleep(10);

            byte[] retBuffer = Read();

			// Status 0 is HIDXpressResult.OK, and only then is the value sent.
			if (retBuffer[1] == 0)
			{
				byte[] temp = null;

				switch (parameter)
				{
					// Booleans travel as the tag plus one byte: 1 for true, 0 for false.
					case NeoParameters.LUX_POWER:
					case NeoParameters.ACCELEROMETER_POWER:
					case NeoParameters.LED_1_POWER:
					case NeoParameters.LED_2_POWER:
					case NeoParameters.ACTIVE_LED_ENABLE:
						case NeoParameters.DELAY_LED_ENABLE:
						case NeoParameters.LED_TEST:
					case NeoParameters.ACCELEROMETER_SELF_TEST:
					case NeoParameters.MSD_UNIT_ATTENTION:
					case NeoParameters.CREATE_TASK_DUMPS:
					case NeoParameters.FACTORY_TESTING_COMPLETE:
                        case NeoParameters.SLEEP_ENABLE:
					case NeoParameters.STOP_DATETIME_ENABLE:
						temp = new byte[2];
						temp[0] = HIDXpressType.BOOL;
						if ((bool)input)
						{
							temp[1] = 1;
						}
						else
						{
							temp[1] = 0;
						}
						break;

					case NeoParameters.SUBJECT_NAME:
					case NeoParameters.SERIAL_NUMBER:
					case NeoParameters.FIRMWARE_VERSION:
                        case NeoParameters.DEVICE_FIRMWARE_UPDATE:
                            // The array is one byte longer than the tag plus the text, and that
                            // last byte stays zero as the terminator, so "AB" becomes tag, 'A',
                            // 'B', 0. ASCII encoding turns characters outside ASCII into question
                            // marks.
                            byte[] asciiText = Encoding.ASCII.GetBytes((string)input);
                        temp = new byte[2 + asciiText.Length];
                        temp[0] = HIDXpressType.CSTRING;
                        Buffer.BlockCopy(asciiText, 0, temp, 1, asciiText.Length);
                        break;

					case NeoParameters.CURRENT_DATETIME:
					case NeoParameters.START_DATETIME:
					case NeoParameters.STOP_DATETIME:
                        case NeoParameters.CALIBRATION_DATETIME:
                        // Six bytes follow the tag: month, day, year minus 2000, hour, minute,
                        // second. The year byte keeps only its low eight bits, so only years 2000
                        // through 2255 come back unchanged from HIDRead, which adds 2000.
                        temp = new byte[7];
						temp[0] = HIDXpressType.DATETIME;
						DateTime dt = (DateTime)input;
						temp[1] = (byte)dt.Month;
						temp[2] = (byte)dt.Day;
						temp[3] = (byte)(dt.Year - 2000);
						temp[4] = (byte)dt.Hour;
						temp[5] = (byte)dt.Minute;
						temp[6] = (byte)dt.Second;
						break;

					case NeoParameters.DEVICE_STATE:
					case NeoParameters.TEST_OUTPUT_1:
					case NeoParameters.TEST_OUTPUT_2:
						// Enums go out as the low byte plus a zero high byte. HIDRead decodes the
						// same two-byte little-endian form, so values above 255 are not kept.
						temp = new byte[3];
						temp[0] = HIDXpressType.ENUM;
						temp[1] = (byte)(int)input;
						temp[2] = 0x00;
						break;

					case NeoParameters.ADC_ACCELEROMETER_X:
					case NeoParameters.ADC_ACCELEROMETER_Y:
					case NeoParameters.ADC_ACCELEROMETER_Z:
					case NeoParameters.ADC_LUX:
					case NeoParameters.ADC_BATTERY:
					case NeoParameters.ADC_LED_1:
					case NeoParameters.ADC_LED_2:
					case NeoParameters.ZERO_G_OFFSET_X:
					case NeoParameters.ZERO_G_OFFSET_Y:
					case NeoParameters.ZERO_G_OFFSET_Z:
					case NeoParameters.POSITIVE_G_OFFSET_X:
					case NeoParameters.POSITIVE_G_OFFSET_Y:
					case NeoParameters.POSITIVE_G_OFFSET_Z:
					case NeoParameters.NEGATIVE_G_OFFSET_X:
					case NeoParameters.NEGATIVE_G_OFFSET_Y:
					case NeoParameters.NEGATIVE_G_OFFSET_Z:
                            case NeoParameters.DEVICE_FIRMWARE_UPDATE_CRC:
						// Sent as 16 bits, low byte first: 0x1234 goes out as 0x34 then 0x12.
						// Higher bits are dropped.
						temp = new byte[3];
						temp[0] = HIDXpressType.U16;
						temp[1] = (byte)((int)input);
						temp[2] = (byte)(((int)input) >> 8);
						break;

					case NeoParameters.DATABASE_VERSION:	// config file version
					case NeoParameters.ACTIVITY_DATA_SIZE:
					case NeoParameters.LUX_DATA_SIZE:
					case NeoParameters.BATTERY_DATA_SIZE:
						// Sent as 32 bits, lowest byte first, in the same order as the U16 case.
						temp = new byte[5];
						temp[0] = HIDXpressType.U32;
						temp[1] = (byte)((int)input);
						temp[2] = (byte)(((int)input) >> 8);
						temp[3] = (byte)(((int)input) >> 16);
						temp[4] = (byte)(((int)input) >> 24);
						break;

                        case NeoParameters.SAMPLE_RATE:
                        case NeoParameters.BOARD_REVISION:
                        // Only the low byte of input is sent.
                        temp = new byte[2];
						temp[0] = HIDXpressType.U8;
						temp[1] = (byte)((int)input);
						break;

					default:
						// Parameters without a case, including an id of -1, send just the NULL tag
						// and a zero byte.
						temp = new byte[2];
						temp[0] = HIDXpressType.NULL;
						break;
				}

				// Unlike Write, WriteFramed reports failure by returning false, which this check
				// turns into an IOException.
				if (!WriteFramed(temp))
				{
					throw new IOException("HID Write Failed: Unable to write to the HID Device");
				}

                // The reply to the framed value carries its status at byte 1, as for the request.
                retBuffer = Read();

				return (retBuffer[1]);
			}

            return (retBuffer[1]);
        }
		
		/// <summary>
		/// Sends one report on WriteHandle exactly as given. It returns true or throws. On failure
		/// it reads the last Win32 error and throws an IOException whose message names the known
		/// codes above and ends with the number in decimal and hex.
		/// </summary>
		public bool Write (byte[] Buffer)
		{
			Hid.OutputReportViaInterruptTransfer outputReport = new Hid.OutputReportViaInterruptTransfer();
			if (!outputReport.Write(Buffer, WriteHandle)) {
				int err = Marshal.GetLastWin32Error();
				if (ERROR_IO_PENDING == err)	// (uint)997) Overlapped I/O is still in progress
					throw new IOException("HID Write Failed: Write is pending completion asynchronously. (" + err.ToString() + " 0x" + err.ToString("X") + ")");
				else if (ERROR_OPERATION_ABORTED == err)	// (uint)995) Overlapped I/O request is aborted due to thread exit or application request.
					throw new IOException("HID Write Failed: Cancelled I/O operation! (" + err.ToString() + " 0x" + err.ToString("X") + ")");
				else if (ERROR_NOT_ENOUGH_MEMORY == err || ERROR_INVALID_USER_BUFFER == err)	// (uint)8, 1784
					throw new IOException("HID Write Failed: There are too many outstanding asynchronous I/O requests. (" + err.ToString() + " 0x" + err.ToString("X") + ")");   // ERROR_TOO_MANY_POSTS
				else if (ERROR_DEVICE_NOT_CONNECTED == err)	// (uint)1167 The device is not connected.
					throw new IOException("HID Write Failed: The device is not connected.  (" + err.ToString() + " 0x" + err.ToString("X") + ")");
				else if (ERROR_IO_DEVICE == err)	// (uint)1117 The request could not be performed because of an I/O device error.
					throw new IOException("HID Write Failed: The request could not be performed because of an I/O device error. (" + err.ToString() + " 0x" + err.ToString("X") + ")");
				else if (ERROR_FILE_NOT_FOUND == err)	// (uint)2 The system cannot find the file specified. 
					throw new IOException("HID Write Failed: The system cannot find the file specified. (" + err.ToString() + " 0x" + err.ToString("X") + ")");
				else if (ERROR_GEN_FAILURE == err)	// (uint)31 A device attached to the system is not functioning.
					throw new IOException("HID Write Failed: A device attached to the system is not functioning. (" + err.ToString() + " 0x" + err.ToString("X") + ")");
				else
					throw new IOException("HID Write Failed: System Error Code (" + err.ToString() + " 0x" + err.ToString("X") + ")");
			}
			return (true);
		}

		/// <summary>
		/// Wraps a payload in a 65-byte report. Byte 0 stays zero, the payload starts at byte 1,
		/// and the checksum of the payload alone follows it: CRC / 256 first, then CRC % 256. A
		/// 3-byte payload fills bytes 1 to 3, with the checksum in bytes 4 and 5. A payload over 62
		/// bytes leaves no room for the checksum and throws.
		/// </summary>
		public bool WriteFramed (byte[] Buffer)
		{
			byte[] temp = new byte[65];						
			Buffer.CopyTo(temp, 1);
			int CRC = _crc.ComputeChecksum(Buffer);
            temp[Buffer.Length + 1] = (byte)(CRC / 256);
            temp[Buffer.Length + 2] = (byte)(CRC % 256);
            Hid.OutputReportViaInterruptTransfer outputReport = new Hid.OutputReportViaInterruptTransfer();
            return outputReport.Write(temp, WriteHandle);
        }
		
		//OUT msgDataBuf.dataBufUnion [0] = NAK or Response code  (HIDXpressResult)
		//OUT msgDataBuf.dataBufUnion [1] = HIDXpress type indicator
		//OUT msgDataBuf.dataBufUnion [2..] = result
		public int HIDRead(int parameter, out object result, out int type)
        {
			// These out values stay as they are when the status is not OK or the type tag is
			// unknown.
			result = null;
			type = -1;

            byte[] buffer = new byte[65];
			// Command byte 0x3F, followed by the id and its complement as in HIDWrite.
			buffer[1] = 0x3F;
            buffer[2] = (byte)(parameter);
            buffer[3] = (byte)(~(buffer[2]));

            if (!Write(buffer))
			{
				throw new IOException("Unable to write to the HID Device!");
			}

			System.Threading.Thread.Sleep(10);

            byte[] retBuffer = null;
            while (retBuffer == null)
            {
                retBuffer = Read();
                System.Threading.Thread.Sleep(10);
            }

			// The status byte is returned unchanged whatever the switch does, so callers must
			// check it before trusting result.
			int error = retBuffer[1];

			switch (error)
			{
				case HIDXpressResult.OK:
					switch (retBuffer[2])
					{
						case HIDXpressType.NULL:
							type = HIDXpressType.NULL;
							break;

						case HIDXpressType.U8:
							type = HIDXpressType.U8;
							int u8_result = retBuffer[3];
							result = u8_result;
							break;
						case HIDXpressType.I8:
							type = HIDXpressType.I8;
							int i8_result = retBuffer[3];
							// Two's complement from one byte: 200 becomes -56.
							if (i8_result > 127)
							{
								i8_result -= 256;
							}
							result = i8_result;
							break;

						case HIDXpressType.U16:
							type = HIDXpressType.U16;
							int u16_result = retBuffer[3] + retBuffer[4] * 256;
							result = u16_result;
							break;
						case HIDXpressType.I16:
							type = HIDXpressType.I16;

							// BitConverter reads in the machine's byte order, which is
							// little-endian on x86 and x64 and so matches the manual U16 decode.
							int i16_result = BitConverter.ToInt16(retBuffer, 3);
							result = i16_result;
							break;
						case HIDXpressType.U32:
							type = HIDXpressType.U32;

							// Boxed as long, not uint, so callers that unbox must use long.
							long u32_result = BitConverter.ToUInt32(retBuffer, 3);
							result = u32_result;
							break;
						case HIDXpressType.I32:
							type = HIDXpressType.I32;

							Int32 i32_result = BitConverter.ToInt32(retBuffer, 3);
							result = i32_result;
							break;

						case HIDXpressType.U64:
							type = HIDXpressType.U64;

							ulong u64_result = BitConverter.ToUInt64(retBuffer, 3);
							result = u64_result;
							break;
						case HIDXpressType.I64:
							type = HIDXpressType.I64;

							Int64 i64_result = BitConverter.ToInt64(retBuffer, 3);
							result = i64_result;
							break;

						case HIDXpressType.CSTRING:
							type = HIDXpressType.CSTRING;
							int loc = 3;
							result = "";
							// Copies bytes up to the first zero. A reply with no zero byte from
							// index 3 onward runs past the buffer's end and throws
							// IndexOutOfRangeException.
							while (retBuffer[loc] != '\0')
							{
								result = (string)result + char.ConvertFromUtf32(retBuffer[loc]);
								loc++;
							}
							break;
						case HIDXpressType.BUFFER:
							// Only the type is reported, and result stays null.
							type = HIDXpressType.BUFFER;
							break;

						case HIDXpressType.ENUM:
							type = HIDXpressType.ENUM;
							int enum_result = retBuffer[3] + retBuffer[4] * 256;
							result = enum_result;
							break;

						case HIDXpressType.BOOL:
							type = HIDXpressType.BOOL;
							bool boolval = false;
							// Only the value 1 counts as true.
							if (1 == retBuffer[3])
								boolval = true;
							result = boolval;
							break;

						case HIDXpressType.DATETIME:
							type = HIDXpressType.DATETIME;
                            int month = retBuffer[3];
                            int day = retBuffer[4];
                            int year = retBuffer[5] + 2000;
							int hour = retBuffer[6];
							int min = retBuffer[7];
							int sec = retBuffer[8];
							// Impossible field values make the constructor throw; the catch
							// returns DateTime.MinValue instead of failing the read.
							try
							{
								DateTime value = new DateTime(year, month, day, hour, min, sec);
								result = value;
							}
							catch {
								DateTime value = new DateTime(1, 1, 1, 0, 0, 0);
								result = value;
							}
							break;

						default:
							type = -1;
							result = null;
							break;
					}
					break;

				// Every error status leaves result null and type at -1.
				case HIDXpressResult.INVALID_ID:		// invalid_id
					result = null;
					break;

				case HIDXpressResult.ACCESS_DENIED:		// access_denied
					result = null;
					break;

				case HIDXpressResult.WRONG_TYPE:		// wrong_type
					result = null;
					break;

				case HIDXpressResult.OUT_OF_RANGE:		// out_of_range
					result = null;
					break;

				case HIDXpressResult.BAD_CRC:		// crc_bad
					result = null;
					break;

				case HIDXpressResult.NOT_SUPPORTED:		// not_supported
					result = null;
					break;

				case HIDXpressResult.UNKNOWN_ERROR:		// unknown_error
					result = null;
					break;

				default:			// unknown...
					result = null;
					break;
			}
            return (retBuffer[1]);
        }

        /// <summary>
        /// Returns a fresh 65-byte buffer. A read that fails or gets no report in time throws an
        /// IOException.
        /// </summary>
        public byte[] Read()
		{
			// All three handles go to the transfer helper, which reports a pending or failed read
			// through the ref flags rather than through a return value.
			Hid.InputReportViaInterruptTransfer inputReport = new Hid.InputReportViaInterruptTransfer();
			bool IsPending = false, IsCommFail = false;
			byte[] InputReportBuffer = new byte[65];
			inputReport.Read(Handle, ReadHandle, WriteHandle, ref IsPending, ref InputReportBuffer, ref IsCommFail);
			if (IsPending || IsCommFail)
				throw new IOException("HID Read Failed: Unable to read from the HID Device");
			return InputReportBuffer;
		}
	}
}
