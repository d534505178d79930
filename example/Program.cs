using System;
using HIDXpress;

namespace HIDXpressExample
{
    /// <summary>
    /// Lists the attached devices, writes the subject name given on the command line to each and
    /// reads it back.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            string subjectName = args.Length > 0 ? args[0] : "Subject 1";
            Console.WriteLine("Devices: " + HIDXpressManager.GetNumberDevices());
            foreach (HIDXpressDevice device in HIDXpressManager.GetDevices())
            {
                Console.WriteLine(device.Path);
                Console.WriteLine("  volume: " + device.VolumePath);
                Console.WriteLine("  serial number: " + device.GetSerialNumber());
                int status = device.HIDWrite(NeoParameters.SUBJECT_NAME, subjectName);
                object name;
                int type;
                device.HIDRead(NeoParameters.SUBJECT_NAME, out name, out type);
                Console.WriteLine("  subject name: " + name + " (write status " + status + ")");
                device.Close();
            }
        }
    }
}
