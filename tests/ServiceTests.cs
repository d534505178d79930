using System;
using System.IO;
using System.Linq;
using System.Threading;
using DetectBranoRenHID;
using HIDXpress;
using Xunit;

public class ServiceTests : IDisposable
{
    readonly string _devices = Path.Combine(Path.GetTempPath(), "devices-" + Guid.NewGuid().ToString("N"));
    readonly string _mounts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ActiLife", "Devices");
    readonly HIDMountService _service = new HIDMountService();

    public ServiceTests()
    {
        Directory.CreateDirectory(_devices);
        Environment.SetEnvironmentVariable("NEO_DEVICES", _devices);
    }

    /// <summary>
    /// Plugs a device in and answers where the service is to mount its volume.
    /// </summary>
    string PlugIn(string serial)
    {
        Directory.CreateDirectory(Path.Combine(_devices, serial));
        File.WriteAllText(Path.Combine(_devices, serial, "log.txt"), serial);
        HIDXpressDevice device = HIDXpressManager.GetDevices().Single(d => d.Path.Contains("#" + serial + "#"));
        device.Close();
        return Path.Combine(_mounts, device.VolumePath.Split('{', '}')[1]);
    }

    static void WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 100 && !condition(); i++)
        {
            Thread.Sleep(100);
        }
        Assert.True(condition());
    }

    static bool Mounted(string mount, string serial)
    {
        return File.Exists(Path.Combine(mount, "log.txt")) && File.ReadAllText(Path.Combine(mount, "log.txt")) == serial;
    }

    [Fact]
    public void MountsAPluggedInDeviceAndUnmountsItWhenUnplugged()
    {
        _service.Start();
        string mount = PlugIn("NEO1A01");
        WaitFor(() => Mounted(mount, "NEO1A01"));

        Directory.Delete(Path.Combine(_devices, "NEO1A01"), true);
        WaitFor(() => Directory.Exists(mount) && Directory.GetFileSystemEntries(mount).Length == 0);
    }

    [Fact]
    public void StopUnmountsEveryDevice()
    {
        string first = PlugIn("NEO1A02");
        string second = PlugIn("NEO1A03");
        _service.Start();
        WaitFor(() => Mounted(first, "NEO1A02") && Mounted(second, "NEO1A03"));

        _service.DoStop();
        Assert.Empty(Directory.GetFileSystemEntries(first));
        Assert.Empty(Directory.GetFileSystemEntries(second));
    }

    public void Dispose()
    {
        _service.DoStop();
        Environment.SetEnvironmentVariable("NEO_DEVICES", null);
        Directory.Delete(_devices, true);
    }
}
