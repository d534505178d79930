using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HIDXpress;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CleanerTests : IDisposable
{
    const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
    const string Uninstall32 = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";
    const string Drivers = @"SOFTWARE\Silicon Laboratories, Inc.\Silicon Laboratories Driver Installations\";
    const string SerialComm = @"HARDWARE\DEVICEMAP\SERIALCOMM";
    static readonly Type Program = Type.GetType("ActiTrayCleaner.Program, ActiTrayCleaner");
    readonly string _dir = Path.Combine(Path.GetTempPath(), "cleaner-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Mono's registry stores key names in lower case and lists them so; a link with the
    /// mixed-case name lists the key as Windows does. A name only listed, never opened, is
    /// made as a folder alone.
    /// </summary>
    static void ListAs(string parentKey, string name, bool listedOnly = false)
    {
        string parent = RegistryFolder(parentKey);
        Sh(listedOnly ? "mkdir -p '" + parent + name + "/4.0'" : "ln -sfn '" + name.ToLower() + "' '" + parent + name + "'");
    }

    /// <summary>
    /// The folder in which Mono keeps an HKLM key.
    /// </summary>
    static string RegistryFolder(string key)
    {
        return "/etc/mono/registry/LocalMachine/" + key.Replace('\\', '/').ToLower();
    }

    static void Sh(string command)
    {
        System.Diagnostics.Process.Start("/bin/sh", "-c \"" + command + "\"").WaitForExit();
    }

    static object Call(string method, params object[] args)
    {
        return Program.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);
    }

    string Script(string relativePath)
    {
        string path = Path.Combine(_dir, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "#!/bin/sh\necho \"$(basename \"$0\") $*\" >> \"" + _dir + "/ran\"\n");
        Sh("chmod 755 " + path);
        return path;
    }

    [Fact]
    public void MainMigratesQuietsAndRunsUninstallers()
    {
        Script("SysWOW64/slab.sh");
        string slab = Script("SLABUninstall.exe");
        Registry.LocalMachine.CreateSubKey(Uninstall + "SLABCOMM 1").SetValue("UninstallString", Path.Combine(_dir, "system32/slab.sh") + " /S /remove");
        Registry.LocalMachine.CreateSubKey(Uninstall32 + "BranoRen GT3X Bridge Controller").SetValue("UninstallString", slab);
        Registry.LocalMachine.CreateSubKey(Uninstall32 + "AGVCCOMM").SetValue("UninstallString", Script("agvc.sh"));
        Registry.LocalMachine.CreateSubKey(Uninstall + "Other Program").SetValue("UninstallString", Script("other.sh") + " /S");
        Registry.LocalMachine.CreateSubKey(Drivers + @"CP210x VCP\6.1");
        ListAs(Uninstall, "SLABCOMM 1");
        ListAs(Uninstall32, "BranoRen GT3X Bridge Controller");
        ListAs(Uninstall32, "AGVCCOMM");
        ListAs(Drivers, "USBXpress", true);
        RegistryKey oldSettings = Registry.CurrentUser.CreateSubKey(@"Software\BranoRen\ActiTray");
        oldSettings.SetValue("Folder", "old");
        oldSettings.SetValue("Count", 5, RegistryValueKind.DWord);
        Registry.CurrentUser.CreateSubKey(@"Software\BranoRen\ActiSync").SetValue("Folder", "new");

        Call("Main", new object[] { new string[0] });

        RegistryKey settings = Registry.CurrentUser.OpenSubKey(@"Software\BranoRen\ActiSync");
        Assert.Equal("new", settings.GetValue("Folder"));
        Assert.Equal(5, settings.GetValue("Count"));
        Assert.Equal(RegistryValueKind.DWord, settings.GetValueKind("Count"));
        Assert.Equal("1", settings.GetValue("Reboot"));
        Assert.Equal(1, Registry.LocalMachine.OpenSubKey(Drivers + @"CP210x VCP\6.1").GetValue("QuietUninstallMode"));
        Assert.Equal(new[] { "cp210x vcp", "USBXpress" }, Registry.LocalMachine.OpenSubKey(Drivers).GetSubKeyNames());
        Assert.False(File.Exists(RegistryFolder(Drivers) + "USBXpress/4.0/values.xml"));
        string[] ran = File.ReadAllLines(Path.Combine(_dir, "ran"));
        Assert.Equal("slab.sh /S /remove", ran[0]);
        // Mono lists a key's subkeys in no set order.
        Assert.Equal(new[] { "SLABUninstall.exe -quiet", "agvc.sh " }, ran.Skip(1).OrderBy(line => line, StringComparer.Ordinal));
    }

    [Fact]
    public void OldDevicesAreSilabsSerialPortsOnly()
    {
        RegistryKey serialComm = Registry.LocalMachine.CreateSubKey(SerialComm);
        serialComm.SetValue(@"\Device\Serial0", "COM1");
        Assert.False((bool)Call("AreOldDevicesConnected"));
        serialComm.SetValue(@"\Device\SLABSER3", "COM4");
        Assert.True((bool)Call("AreOldDevicesConnected"));
        serialComm.DeleteValue(@"\Device\SLABSER3");
        serialComm.SetValue(@"\Device\silabser0", "COM5");
        Assert.True((bool)Call("AreOldDevicesConnected"));
    }

    [Fact]
    public void CcittCrcMatchesTheCheckValues()
    {
        byte[] check = System.Text.Encoding.ASCII.GetBytes("123456789");
        Assert.Equal(0x29B1, new CCITTCRC(InitialCrcValue.NonZero1).ComputeChecksum(check));
        Assert.Equal(0x31C3, new CCITTCRC(InitialCrcValue.Zeros).ComputeChecksum(check));
        Assert.Equal(0xE5CC, new CCITTCRC(InitialCrcValue.NonZero2).ComputeChecksum(check));
    }

    public void Dispose()
    {
        Sh("rm -rf '" + RegistryFolder(Uninstall) + "SLABCOMM 1' '" + RegistryFolder(Uninstall32) + "BranoRen GT3X Bridge Controller' '" + RegistryFolder(Uninstall32) + "AGVCCOMM' '" +
            RegistryFolder(Drivers) + "USBXpress'");
        foreach (string key in new[] { Uninstall + "SLABCOMM 1", Uninstall32 + "BranoRen GT3X Bridge Controller", Uninstall32 + "AGVCCOMM", Uninstall + "Other Program", @"SOFTWARE\Silicon Laboratories, Inc.", SerialComm })
        {
            Registry.LocalMachine.DeleteSubKeyTree(key, false);
        }
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\BranoRen", false);
        if (Directory.Exists(_dir))
        {
            Directory.Delete(_dir, true);
        }
    }
}
