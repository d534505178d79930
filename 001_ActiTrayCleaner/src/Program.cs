/*
 * Removes older serial-bridge driver installations and records whether a reboot is needed. Main
 * first copies per-user settings from an older registry key to a newer one. It then collects
 * matching uninstall commands from both the 64-bit and 32-bit uninstall registry views, and sets
 * QuietUninstallMode on the vendor's driver-installation subkeys. After blocking until no matching
 * serial devices are listed, it runs each uninstaller in turn and writes a Reboot flag. The static
 * lists are shared state filled in that order, with UninstallStrings and UninstallArguments read
 * pairwise by index. ProcessFolder and ProcessFile rewrite .ini files to switch an uninstall
 * quiet-mode section from Off to On.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace ActiTrayCleaner
{
    class Program
    {
        /// <summary>
        /// Holds full uninstall command lines as read from the registry; Main later overwrites each
        /// entry in place with just the executable path.
        /// </summary>
        static List<string> UninstallStrings = new List<string>();
        static List<string> UninstallArguments = new List<string>();
        /// <summary>
        /// HKLM-relative paths of driver-installation subkeys, gathered from both registry views.
        /// </summary>
        static List<string> DriverRegistryLocation = new List<string>();
        /// <summary>
        /// HKLM-relative paths one level below each DriverRegistryLocation entry; these keys
        /// receive QuietUninstallMode.
        /// </summary>
        static List<string> FullQuietLocation = new List<string>();

        /// <summary>
        /// Becomes true once at least one uninstaller has been started and has exited; it decides
        /// the Reboot value written at the end.
        /// </summary>
        static bool _uninstalled = false;



        static void Main(string[] args)
        {
            // Runs before anything else, so the newer settings key already exists when the Reboot
            // flag is written to it.
            MigrateRegistry();

            // Each variable starts as the HKLM root and is replaced by its OpenSubKey result,
            // which is null when the key is absent; GetUninstallStrings and the driver blocks
            // check for null.
            RegistryKey UninstallKey = Registry.LocalMachine;
            RegistryKey UninstallKey32 = Registry.LocalMachine;
            RegistryKey DriverKey = Registry.LocalMachine;
            RegistryKey DriverKey32 = Registry.LocalMachine;

            UninstallKey = UninstallKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            GetUninstallStrings(UninstallKey);

            UninstallKey32 = UninstallKey32.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
            GetUninstallStrings(UninstallKey32);

            string path = "";
            string arguments = "";
            for (int i = 0; i < UninstallStrings.Count(); i++)
            {
                if (UninstallStrings[i].IndexOf("SLABUninstall.exe") == -1)
                {
                    // The executable path ends at the closing quote of a quoted path, else at the
                    // first space; a string with neither is all path.
                    int end = UninstallStrings[i].StartsWith("\"") ? UninstallStrings[i].IndexOf("\"", 1) : UninstallStrings[i].IndexOf(" ");
                    path = end == -1 ? UninstallStrings[i] : UninstallStrings[i].Substring(0, end).Trim('"');
                    arguments = end == -1 ? "" : UninstallStrings[i].Substring(end + 1).TrimStart();
                    UninstallStrings[i] = path;
                    // The remainder, if any, is wrapped in quotes and passed as a single argument;
                    // UninstallArguments must stay index-aligned with UninstallStrings, so exactly
                    // one entry is added per string in both branches.
                    UninstallArguments.Add(arguments == "" ? "" : "\"" + arguments +"\"");
                }
                else
                {
                    // SLABUninstall.exe entries keep the whole command line as the path and are
                    // always run with -quiet.
                    UninstallArguments.Add("-quiet");
                }
                Console.Write(UninstallStrings[i]);
            }

            DriverKey = DriverKey.OpenSubKey(@"SOFTWARE\Silicon Laboratories, Inc.\Silicon Laboratories Driver Installations");
            if (DriverKey != null)
            {
                foreach (string sub in DriverKey.GetSubKeyNames())
                {
                    // Subkeys whose name contains USBXpress are left out, so their installations
                    // never get quiet mode set.
                    if (sub.IndexOf("USBXpress") == -1)
                    {
                        DriverRegistryLocation.Add(@"SOFTWARE\Silicon Laboratories, Inc.\Silicon Laboratories Driver Installations\" + sub);
                    }
                }
            }
            DriverKey32 = DriverKey32.OpenSubKey(@"SOFTWARE\Wow6432Node\Silicon Laboratories, Inc.\Silicon Laboratories Driver Installations");
            if (DriverKey32 != null)
            {
                foreach (string sub in DriverKey32.GetSubKeyNames())
                {
                    if (sub.IndexOf("USBXpress") == -1)
                    {
                        DriverRegistryLocation.Add(@"SOFTWARE\Wow6432Node\Silicon Laboratories, Inc.\Silicon Laboratories Driver Installations\" + sub);
                    }
                }
            }

            foreach (string s in DriverRegistryLocation)
            {
                RegistryKey Current = Registry.LocalMachine.OpenSubKey(s);
                if (Current != null)
                {
                    foreach (String sub in Current.GetSubKeyNames())
                    {
                        FullQuietLocation.Add(s + @"\" + sub);
                    }
                    Current.Close();

                    // This loop sits inside the outer loop and FullQuietLocation keeps growing, so
                    // each pass writes the value again to every key gathered so far, including
                    // earlier ones.
                    foreach (string current in FullQuietLocation)
                    {
                        RegistryKey Current2 = Registry.LocalMachine.OpenSubKey(current, true);
                        // Writes DWORD 1 to enable quiet uninstall for this installation.
                        Current2.SetValue("QuietUninstallMode", 1, RegistryValueKind.DWord);
                        Current2.Close();
                    }
                }
            }

            // Now let's go and quiet uninstall ALL the stuff.
            if (UninstallStrings.Count() > 0)
            {
                // Only checked when at least one uninstaller was found. The modal message repeats
                // until the user has detached the devices, because the port list is read again
                // after each dismissal.
                while (AreOldDevicesConnected())
                {
                    MessageBox.Show("You must remove any BranoRen devices you have attached to the computer");
                }
            }


            for (int i = 0; i < UninstallStrings.Count(); i++)
            {
                try
                {
                    // When the path is not found, the system32 segment is swapped
                    // case-insensitively for SysWOW64 and the path is checked again. An entry
                    // still missing after that is skipped without any message.
                    if (!File.Exists(UninstallStrings[i]))
                    {
                        UninstallStrings[i] = Regex.Replace(UninstallStrings[i], "system32", "SysWOW64", RegexOptions.IgnoreCase);
                    }

                    if (File.Exists(UninstallStrings[i]))
                    {
                        // Runs the uninstallers one at a time. The empty catch below means a
                        // failed start affects only that entry, and the remaining entries still
                        // run.
                        using (Process uninstall = Process.Start(UninstallStrings[i], UninstallArguments[i]))
                        {
                            uninstall.WaitForExit();
                        }
                        _uninstalled = true;
                    }
                }
                catch
                {

                }
            }

            // Need to reboot.
            try
            {
                // CreateSubKey opens the key or creates it if absent. Reboot is stored as the
                // string "1" or "0", not as a number.
                RegistryKey Reboot = Registry.CurrentUser.CreateSubKey(@"Software\BranoRen\ActiSync");
                if(_uninstalled)
                    Reboot.SetValue("Reboot", "1", RegistryValueKind.String);
                else
                    Reboot.SetValue("Reboot", "0", RegistryValueKind.String);
            }
            catch
            {

            }


            Console.Write("Done!");
        }


        /// <summary>
        /// Adds the UninstallString of every subkey whose name contains any of the five markers. A
        /// subkey without that value makes ToString throw on null, which is caught, so the entry is
        /// skipped.
        /// </summary>
        static private void GetUninstallStrings(RegistryKey OurKey)
        {
            if (OurKey != null)
            {
                foreach (string subKeyName in OurKey.GetSubKeyNames())
                {
                    if ((subKeyName.IndexOf("SLABCOMM") != -1)||(subKeyName.IndexOf("AGVCCOMM") != -1)|| (subKeyName.IndexOf("BranoRen GT1M Bridge Controller") != -1) 
                        || (subKeyName.IndexOf("BranoRen GT3X Bridge Controller") != -1)
                        || (subKeyName.IndexOf("BranoRen ActiTrainer Bridge Controller") != -1))
                    {
                        RegistryKey Current = OurKey.OpenSubKey(subKeyName);
                        try
                        {
                            UninstallStrings.Add(Current.GetValue("UninstallString").ToString());
                        }
                        catch
                        {

                        }
                    }
                }
            }
        }


        /// <summary>
        /// Returns true as soon as any value name under SERIALCOMM contains either driver marker,
        /// compared in lower case. It returns false when the key is absent or nothing matches.
        /// </summary>
        static private bool AreOldDevicesConnected()
        {
            RegistryKey Result = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM", true);
            if (Result != null)
            {
                foreach (string x in Result.GetValueNames())
                {
                    if (x.ToLower().IndexOf("\\device\\silabser") != -1)
                    {
                        return true;
                    }

                    if (x.ToLower().IndexOf("\\device\\slabser") != -1)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Walks depth-first, visiting subdirectories before the folder's own files. Any exception
        /// ends processing of that folder silently, and the EndsWith check on .ini is
        /// case-sensitive.
        /// </summary>
        static void ProcessFolder(string Folder)
        {
            try
            {
                string[] directories = Directory.GetDirectories(Folder);
                foreach (string s in directories)
                {
                    // Recurse.
                    ProcessFolder(s);
                }

                string[] Files = Directory.GetFiles(Folder);
                foreach (string f in Files)
                {
                    if (f.EndsWith(".ini"))
                    {
                        ProcessFile(f);
                    }
                }
            }
            catch
            {
            }
        }


        static void ProcessFile(string File)
        {
            // Open the stream and read it back.
            try
            {
                string fileData = null;
                using (FileStream readStream = new FileStream(File, FileMode.Open))
                {
                    using (StreamReader sr = new StreamReader(readStream))
                    {
                        fileData = sr.ReadToEnd();
                    }
                }

                // The file is rewritten only when the section header is followed directly by Off
                // on the next line. Both CRLF and LF endings are matched, and every occurrence is
                // flipped.
                if (fileData.Contains("[Uninstall Quiet Mode]\r\nOff") || fileData.Contains("[Uninstall Quiet Mode]\nOff"))
                {
                    // Manipulate it!
                    fileData = fileData.Replace("[Uninstall Quiet Mode]\r\nOff", @"[Uninstall Quiet Mode]" + "\r\nOn");
                    fileData = fileData.Replace("[Uninstall Quiet Mode]\nOff", @"[Uninstall Quiet Mode]" + "\nOn");

                    // FileMode.Create truncates the file before the modified text is written back.
                    using (FileStream writeStream = new FileStream(File, FileMode.Create))
                    {
                        using (StreamWriter sr = new StreamWriter(writeStream))
                        {
                            sr.Write(fileData);
                        }
                    }
                }

            }
            catch
            {

            }
        }

        /// <summary>
        /// Copies each value from the older key into the newer one only when the newer key lacks
        /// that name, keeping the original value kind. Values already in the newer key win, so
        /// running this again changes nothing.
        /// </summary>
        static void MigrateRegistry()
        {
            RegistryKey OldRegistry = Registry.CurrentUser.CreateSubKey(@"Software\BranoRen\ActiTray");
            RegistryKey NewRegistry = Registry.CurrentUser.CreateSubKey(@"Software\BranoRen\ActiSync");

            string[] NewValueNames = NewRegistry.GetValueNames();
            foreach (string s in OldRegistry.GetValueNames())
            {
                if (!NewValueNames.Contains(s))
                {
                    NewRegistry.SetValue(s, OldRegistry.GetValue(s), OldRegistry.GetValueKind(s));
                }
            }
        }
    }
}
