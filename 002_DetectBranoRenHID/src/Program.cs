/*
 * Runs the mount service as a console program when interactive, or hands it to the service control
 * manager otherwise.
 */
using System;
using System.ServiceProcess;

namespace DetectBranoRenHID
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            var service = new HIDMountService();
            if (Environment.UserInteractive)
            {
                service.Start();
                Console.WriteLine("Press Enter to terminate...");
                Console.Read();
                // Disposes the timer and unmounts every tracked device before the process exits.
                service.DoStop();
            }
            else
            {
                ServiceBase.Run(service);
            }
        }
    }
}
