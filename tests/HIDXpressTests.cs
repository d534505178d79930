using System;
using System.Collections;
using System.IO;
using System.Reflection;
using HIDXpress;
using Xunit;

public class HIDXpressTests : IDisposable
{
    readonly string _devices = Path.Combine(Path.GetTempPath(), "devices-" + Guid.NewGuid().ToString("N"));

    public HIDXpressTests()
    {
        Directory.CreateDirectory(Path.Combine(_devices, "NEO1A01"));
        Directory.CreateDirectory(Path.Combine(_devices, "OTHER01"));
        File.WriteAllText(Path.Combine(_devices, "OTHER01", ".vid"), "1234");
        Environment.SetEnvironmentVariable("NEO_DEVICES", _devices);
    }

    static HIDXpressDevice TheDevice()
    {
        return Assert.Single(HIDXpressManager.GetDevices());
    }

    [Fact]
    public void FindsOnlyThisMakersDevicesWithTheirVolumes()
    {
        var manager = new HIDXpressManager();
        manager.FindDevicePaths();
        string path = @"\\?\hid#vid_167f&pid_0001#NEO1A01#{4d1e55b2-f16f-11cf-88cb-001111000030}";
        Assert.Equal(new[] { path }, manager._paths);
        Assert.Equal(1, HIDXpressManager.GetNumberDevices());
        HIDXpressDevice device = TheDevice();
        Assert.Equal(path, device.Path);
        Assert.Matches(@"^\\\\\?\\Volume\{[0-9a-f-]{36}\}\\$", device.VolumePath);
        Assert.Equal("NEO1A01", device.GetSerialNumber());
        device.Close();

        HIDXpressManager.ClearDevices();
        Assert.Empty((IDictionary)typeof(HIDXpressManager).GetField("_devices", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
    }

    [Fact]
    public void WrittenValuesReadBackInEachEncoding()
    {
        HIDXpressDevice device = TheDevice();
        var cases = new[]
        {
            new object[] { NeoParameters.SUBJECT_NAME, "Jane Doe", HIDXpressType.CSTRING, "Jane Doe" },
            new object[] { NeoParameters.START_DATETIME, new DateTime(2023, 5, 9, 14, 30, 15), HIDXpressType.DATETIME, new DateTime(2023, 5, 9, 14, 30, 15) },
            new object[] { NeoParameters.LED_TEST, true, HIDXpressType.BOOL, true },
            new object[] { NeoParameters.DEVICE_STATE, 3, HIDXpressType.ENUM, 3 },
            new object[] { NeoParameters.ADC_LUX, 0x1234, HIDXpressType.U16, 0x1234 },
            new object[] { NeoParameters.ACTIVITY_DATA_SIZE, 0x01020304, HIDXpressType.U32, 0x01020304L },
            new object[] { NeoParameters.SAMPLE_RATE, 30, HIDXpressType.U8, 30 },
        };
        foreach (object[] c in cases)
        {
            Assert.Equal(HIDXpressResult.OK, device.HIDWrite((int)c[0], c[1]));
            object result;
            int type;
            Assert.Equal(HIDXpressResult.OK, device.HIDRead((int)c[0], out result, out type));
            Assert.Equal((byte)c[2], type);
            Assert.Equal(c[3], result);
        }
        device.Close();
    }

    [Fact]
    public void RejectedRequestsAndValuesGiveTheDevicesStatus()
    {
        HIDXpressDevice device = TheDevice();
        object result;
        int type;
        Assert.Equal(HIDXpressResult.INVALID_ID, device.HIDRead(99, out result, out type));
        Assert.Null(result);
        Assert.Equal(HIDXpressResult.INVALID_ID, device.HIDWrite(99, null));
        // The device's string ends at the first zero byte, so the CRC sent after the whole value
        // doesn't match.
        Assert.Equal(HIDXpressResult.BAD_CRC, device.HIDWrite(NeoParameters.SUBJECT_NAME, "Jane\0Doe"));
        device.Close();
    }

    [Fact]
    public void WriteAndReadOnUnpluggedDeviceThrow()
    {
        HIDXpressDevice device = TheDevice();
        Directory.Delete(Path.Combine(_devices, "NEO1A01"));
        Assert.Contains("not connected", Assert.Throws<IOException>(() => device.HIDWrite(NeoParameters.SUBJECT_NAME, "x")).Message);
        Assert.Throws<IOException>(() => device.Read());
        device.Close();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("NEO_DEVICES", null);
        Directory.Delete(_devices, true);
    }
}
