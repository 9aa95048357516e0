using BELROTIA.Common;
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace BELROTIA
{
    /// <summary>
    /// Entry point that applies the instance name, auto-run switch and optional location and
    /// company values from the command line before showing the main form.
    /// </summary>
    internal static class Program
    {
        public static frm_Main theMainFrm;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
            [STAThread]
        static void Main(string[] args)
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // With no arguments, config.ini beside the executable supplies the instance: its
                // first line becomes the default, and more than one line opens a picker over all
                // lines.
                if (args.Length == 0)
                {
                    string local_path = Application.StartupPath + "\\config.ini";
                    if (File.Exists(local_path))
                    {
                        string[] lines = File.ReadAllLines(local_path);
                        if (lines.Length > 0)
                        {
                            AppSettings.default_instance_name = lines[0];
                        }

                        // A single line clears instance_name, so that install runs without an
                        // instance suffix even though a default was read.
                        if (lines.Length == 1)
                        {
                            AppSettings.instance_name = "";
                        }else if (lines.Length > 1)
                        {
                            frm_Startup frm_Startup = new frm_Startup(lines);
                            frm_Startup.ShowDialog();
                        }
                    }
                }

                // A non-empty fourth argument overrides any instance chosen from config.ini,
                // because it is applied afterwards.
                if (args.Length > 3)
                    if (args[3] != "")
                    {
                        AppSettings.instance_name = args[3];
                        General.LogInFile("BELROTIA started with instance: " + AppSettings.instance_name, false);
                    }

                // Must run after instance_name is final; these values are appended once, so a
                // second pass would add the suffix twice.
                AppSettings.APP_ROOT_KEY = AppSettings.APP_ROOT_KEY + (AppSettings.instance_name == "" ? "" : " " + AppSettings.instance_name);
                // The prefix gains "_instance" and a trailing space, for example "X " with
                // instance "B" becomes "X_B ". ServiceInfo strips this prefix by its length.
                AppSettings.SERVICES_PREFIX = (AppSettings.instance_name == "" ? AppSettings.SERVICES_PREFIX : AppSettings.SERVICES_PREFIX.Trim() + "_" + AppSettings.instance_name + " ");
                General.LogInFile("APP_ROOT_KEY:" + AppSettings.APP_ROOT_KEY);

                theMainFrm = new frm_Main();
                // Only the first argument selects an auto-run mode, matched case-insensitively;
                // "/update" sets the same flag as "/synch".
                if (args.Length > 0)
                    if (args[0].ToLower() == "/logs")
                        theMainFrm.m_autoProcessLogs = true;
                if (args.Length > 0)
                    if (args[0].ToLower() == "/settings")
                        theMainFrm.m_autoReadSettings = true;
                if (args.Length > 0)
                    if (args[0].ToLower() == "/synch")
                        theMainFrm.m_autoSynch = true;
                if (args.Length > 0)
                    if (args[0].ToLower() == "/update")
                        theMainFrm.m_autoSynch = true;

                if (args.Length > 0)
                    if (args[0].ToLower() == "/dooropen")
                        theMainFrm.m_autoDoorOpen = true;

                if (args.Length > 1)
                    if (args[1] != "")
                        AppSettings.location_id = args[1];

                if (args.Length > 2)
                    if (args[2] != "")
                        AppSettings.company_linked = args[2];

                // Runs after location and company are set so the startup log lines reflect the
                // final values.
                General.LogInFileServiceUNSET();
                General.LogInFile("Started BELROTIA Program with params:" + (args == null ? "" : string.Join("; ", args)));
                if (args.Length > 0) if (args[0] != "") General.LogInFile("ARGS0 = " + args[0]);
                if (args.Length > 1) if (args[1] != "") General.LogInFile("ARGS1 = " + args[1]);
                if (args.Length > 2) if (args[2] != "") General.LogInFile("ARGS2 = " + args[2]);
                if (args.Length > 3) if (args[3] != "") General.LogInFile("ARGS3 = " + args[3]);
                General.LogInFileSystemInfo();

                Application.Run(theMainFrm);
                theMainFrm = null;
            }
            catch (Exception ex)
            {
                // Any startup failure is only logged with the arguments, and the application exits
                // without showing an error.
                General.LogInFile("Exception occured [" + (args == null ? "" : string.Join("; ", args)) + "]: " + ex.Message);
                Application.Exit();
                theMainFrm = null;
            }
        }
    }
}
