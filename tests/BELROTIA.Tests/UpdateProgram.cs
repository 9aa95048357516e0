using BELROTIA.Common;
using System;

namespace BELROTIA.Tests
{
    /// <summary>
    /// Runs cls_Update as the system's update program does, in a process of its own, so that
    /// Application.StartupPath, where cls_Update.log writes, is the folder this exe was copied to.
    /// Each argument is a call, and each call prints its result on a line.
    /// </summary>
    static class UpdateProgram
    {
        static void Main(string[] calls)
        {
            foreach (string call in calls)
            {
                string[] parts = call.Split(':');
                switch (parts[0])
                {
                    case "stopServices":
                        Console.WriteLine(cls_Update.stopServices());
                        break;
                    case "startServices":
                        Console.WriteLine(cls_Update.startServices(true));
                        break;
                    case "sendMessageToServer":
                        Console.WriteLine(cls_Update.sendMessageToServer(parts[1]));
                        break;
                    case "start":
                        Console.WriteLine(ServiceTools.ServiceInstaller.StartService(parts[1]));
                        break;
                    default:
                        Console.WriteLine(ServiceTools.ServiceInstaller.GetServiceStatus(parts[1]));
                        break;
                }
            }
        }
    }
}
