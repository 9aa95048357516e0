using BELROTIA.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using System.Windows.Forms;

namespace BELROTIA
{
    /// <summary>
    /// The main window: the site settings and the jobs. Program sets the m_auto flags from the
    /// command line.
    /// </summary>
    public class frm_Main : Form
    {
        /// <summary>
        /// Shown checks these in the order read settings, synch, logs, door open; only the first
        /// one set runs.
        /// </summary>
        public bool m_autoProcessLogs = false;
        public bool m_autoReadSettings = false;
        public bool m_autoSynch = false;
        public bool m_autoDoorOpen = false;

        // The settings that SaveSettings writes and the server sends; location_id, company,
        // scd_code, site_url and the service user and password stay as they are set here.
        private static readonly string[] SERVER_SETTINGS = { "timeinterval_logsM", "timeinterval_logsS", "timeinterval_dooropenH", "clear_logs_type", "timeinterval_clearlogs", "clear_logs_periode", "timeinterval_settings", "time_devices_clock_synch", "update_version_info", "local_version_info", "device_enable_disable", "location_cardDuress_enabled", "autoupdate_lastdate", "autoupdate_counter" };

        /// <summary>
        /// Sent with every server URL.
        /// </summary>
        private string v_exe = Application.ProductVersion;

        internal TextBox txt_SiteUrl = new TextBox();
        internal TextBox txt_Company = new TextBox();
        internal TextBox txt_ScdCode = new TextBox();
        internal Button btn_Save = new Button();
        internal Button btn_ReadSettings = new Button();
        internal Button btn_Synch = new Button();
        internal Button btn_ProcessLogs = new Button();
        internal Button btn_DoorOpen = new Button();
        internal FlowLayoutPanel pnl_Jobs = new FlowLayoutPanel();
        internal Label lbl_Status = new Label();

        public frm_Main()
        {
            Text = "BELROTIA";
            Width = 520;
            Height = 260;

            TableLayoutPanel pnl_Settings = new TableLayoutPanel();
            pnl_Settings.Dock = DockStyle.Top;
            pnl_Settings.Height = 100;
            pnl_Settings.ColumnCount = 2;
            pnl_Settings.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            pnl_Settings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            pnl_Settings.Controls.Add(new Label { Text = "Site URL" }, 0, 0);
            pnl_Settings.Controls.Add(txt_SiteUrl, 1, 0);
            pnl_Settings.Controls.Add(new Label { Text = "Company" }, 0, 1);
            pnl_Settings.Controls.Add(txt_Company, 1, 1);
            pnl_Settings.Controls.Add(new Label { Text = "SCD code" }, 0, 2);
            pnl_Settings.Controls.Add(txt_ScdCode, 1, 2);
            txt_SiteUrl.Dock = txt_Company.Dock = txt_ScdCode.Dock = DockStyle.Fill;

            btn_Save.Text = "Save";
            btn_Save.Click += btn_Save_Click;
            pnl_Jobs.Dock = DockStyle.Fill;
            pnl_Jobs.Controls.Add(btn_Save);
            AddJobButton(btn_ReadSettings, "Read settings", ReadSettingsFromServer);
            AddJobButton(btn_Synch, "Synch", SynchDevices);
            AddJobButton(btn_ProcessLogs, "Process logs", ProcessLogs);
            AddJobButton(btn_DoorOpen, "Door open", DoorOpen);

            lbl_Status.Dock = DockStyle.Bottom;
            lbl_Status.Height = 40;

            // Docking is laid out from the last control added to the first, so the Fill panel is
            // added first and takes only the space the top and bottom ones leave.
            Controls.Add(pnl_Jobs);
            Controls.Add(pnl_Settings);
            Controls.Add(lbl_Status);

            Load += frm_Main_Load;
            Shown += frm_Main_Shown;
        }

        private void AddJobButton(Button button, string job, Action run)
        {
            button.Text = job;
            button.AutoSize = true;
            // The delegate captures this call's job and run, so each button runs its own job.
            button.Click += delegate { RunJob(job, run); };
            pnl_Jobs.Controls.Add(button);
        }

        /// <summary>
        /// A job that fails is logged and shown in the status label, so that a run started with a
        /// flag still ends.
        /// </summary>
        private void RunJob(string job, Action run)
        {
            try
            {
                run();
            }
            catch (Exception ex)
            {
                General.LogError(job, ex);
                lbl_Status.Text = job + ": " + ex.Message;
            }
        }

        /// <summary>
        /// Started with a flag, the window runs that job once and closes, so the program ends.
        /// </summary>
        private void frm_Main_Shown(object sender, EventArgs e)
        {
            // Running in Shown rather than Load lets the window appear and Load read the settings
            // before the job starts.
            if (m_autoReadSettings)
            {
                RunJob("Read settings", ReadSettingsFromServer);
                Close();
            }
            else if (m_autoSynch)
            {
                RunJob("Synch", SynchDevices);
                Close();
            }
            else if (m_autoProcessLogs)
            {
                RunJob("Process logs", ProcessLogs);
                Close();
            }
            else if (m_autoDoorOpen)
            {
                RunJob("Door open", DoorOpen);
                Close();
            }
        }

        private void frm_Main_Load(object sender, EventArgs e)
        {
            AppSettings.ReadSettings();
            AppSettings.ReadSettingsService();
            txt_SiteUrl.Text = AppSettings.site_url;
            txt_Company.Text = AppSettings.company;
            txt_ScdCode.Text = AppSettings.scd_code;
        }

        private void btn_Save_Click(object sender, EventArgs e)
        {
            AppSettings.site_url = txt_SiteUrl.Text;
            AppSettings.company = txt_Company.Text;
            AppSettings.scd_code = txt_ScdCode.Text;
            AppSettings.SaveSettings();
            lbl_Status.Text = "Settings saved.";
        }

        /// <summary>
        /// Reads the location's settings from the server and saves them; nothing is saved when the
        /// server can't be reached.
        /// </summary>
        internal void ReadSettingsFromServer()
        {
            // -1 means no attempt reached the server; any other value is the count ProcessSettings
            // returned.
            int settingsRead = new WebRequestMine().CallWebUrl(AppSettings.GetLogsSettingsURL(v_exe), ProcessSettings);
            if (settingsRead == -1)
            {
                lbl_Status.Text = "Read settings: the server could not be reached.";
                return;
            }
            // Saved even when 0 settings were read, writing back the values already held.
            AppSettings.SaveSettings();
            lbl_Status.Text = "Read settings: " + settingsRead + " settings read.";
        }

        /// <summary>
        /// Each &lt;name&gt;value&lt;/name&gt; of a server setting replaces that AppSettings value;
        /// returns how many did.
        /// </summary>
        private int ProcessSettings(string response)
        {
            int settingsRead = 0;
            foreach (string name in SERVER_SETTINGS)
            {
                // When a name appears more than once, only the first value is used.
                ArrayList values = SynchStructure.ExtractSynchElements(response, name);
                if (values.Count > 0)
                {
                    // Each name in SERVER_SETTINGS must be a public static field of AppSettings;
                    // for any other name GetField gives null and the next line throws.
                    FieldInfo setting = typeof(AppSettings).GetField(name);
                    // The invariant culture makes a number read the same on any regional settings.
                    // A value that doesn't convert throws, and the fields set before it stay
                    // changed in memory.
                    setting.SetValue(null, Convert.ChangeType(values[0], setting.FieldType, CultureInfo.InvariantCulture));
                    settingsRead++;
                }
            }
            return settingsRead;
        }

        /// <summary>
        /// The devices that the server lists at the URL, one &lt;device&gt; block each.
        /// </summary>
        private ArrayList GetDevices(string url)
        {
            ArrayList devices = new ArrayList();
            // The count is ignored; an unreachable server leaves the list empty, so the job
            // touches no device.
            new WebRequestMine().CallWebUrl(url, delegate (string response)
            {
                foreach (string device in SynchStructure.ExtractSynchElements(response, "device"))
                {
                    devices.Add(new DeviceInfo(device));
                }
                return devices.Count;
            });
            return devices;
        }

        /// <summary>
        /// Writes every user of the location to every device; a device that fails gets an error
        /// result and the others go on.
        /// </summary>
        internal void SynchDevices()
        {
            WebRequestMine webRequest = new WebRequestMine();
            ArrayList devices = GetDevices(AppSettings.GetSynchSettingsURL(v_exe));
            ArrayList users = new ArrayList();
            webRequest.CallWebUrl(AppSettings.GetUserInfoBatchURL(v_exe, 0), delegate (string response)
            {
                foreach (string user in SynchStructure.ExtractSynchElements(response, "user"))
                {
                    users.Add(new UserInfo((string)SynchStructure.ExtractSynchElements(user, "id")[0], (string)SynchStructure.ExtractSynchElements(user, "info")[0]));
                }
                return users.Count;
            });

            int devicesSynched = 0;
            foreach (DeviceInfo device in devices)
            {
                string did = device.did.ToString();
                // Kept per device; if SetUser fails partway, the ids written before the failure
                // are still reported.
                List<string> synchedIds = new List<string>();
                string result;
                try
                {
                    Device door = new Device(device.ip, device.port);
                    foreach (UserInfo user in users)
                    {
                        door.SetUser(user);
                        synchedIds.Add(user.id);
                    }
                    result = users.Count == 0 ? "OK - no users to synch" : "OK - " + synchedIds.Count + " users synched";
                    devicesSynched++;
                }
                catch (Exception ex)
                {
                    General.LogError("SynchDevices " + device.toString(), ex);
                    result = "ERROR - " + ex.Message;
                }
                // Time and result are saved for a failed device too, with the error as the result.
                AppSettings.SaveLastSynchDeviceTime(did, DateTime.Now);
                AppSettings.SaveLastSynchDeviceResult(did, result);
                // With no users, or a failure on the first one, the id list sent is empty.
                webRequest.CallWebUrl(AppSettings.correctly_synched_user_idsURL(string.Join(",", synchedIds), did, v_exe), null);
            }

            // E.g. "2_of_3_devices_synched_with_10_users"; the label shows it with spaces.
            string message = devicesSynched + "_of_" + devices.Count + "_devices_synched_with_" + users.Count + "_users";
            webRequest.CallWebUrl(AppSettings.GetSaveSynchResultURL("", message, v_exe), null);
            lbl_Status.Text = "Synch: " + message.Replace('_', ' ') + ".";
        }

        /// <summary>
        /// Sends each device's events after the last one sent to the server; the newest event is
        /// remembered only when the server took them.
        /// </summary>
        internal void ProcessLogs()
        {
            int eventsSent = 0;
            foreach (DeviceInfo device in GetDevices(AppSettings.GetDevicesListURL(v_exe)))
            {
                string did = device.did.ToString();
                // A device never read has last id 0, so all of its events are read.
                string[] events = new Device(device.ip, device.port).GetEvents(AppSettings.GetLastEventIdFromDevice(did));
                if (events.Length == 0)
                {
                    continue;
                }

                byte[] postData = Encoding.UTF8.GetBytes("did=" + did + "&logs=" + HttpUtility.UrlEncode(string.Join("\n", events)));
                // Only the exact reply "OK" counts as taken. Any other reply, or no reply, leaves
                // the last id as it was, so the same events are sent again next run.
                if (new WebRequestMine().CallWebUrl(AppSettings.GetSaveLogsURL("", v_exe), postData, response => response == "OK" ? 1 : 0) == 1)
                {
                    // Fields of an event: eventId;unixTime;userId.
                    string[] newest = events.Select(line => line.Split(';')).OrderBy(fields => uint.Parse(fields[0])).Last();
                    // The newest event is the highest id by number, not the last line. For ids 1,
                    // 2, 3 it is 3, and its time 1700000300 is saved.
                    AppSettings.SaveLastEventIdFromDevice(did, int.Parse(newest[0]));
                    AppSettings.SaveLastLogTimeFromDevice(did, int.Parse(newest[1]));
                    eventsSent += events.Length;
                }
            }
            lbl_Status.Text = "Process logs: " + eventsSent + " events sent.";
        }

        /// <summary>
        /// Opens each door while now lies in one of its schedule's intervals for today, and closes
        /// it otherwise.
        /// </summary>
        internal void DoorOpen()
        {
            DateTime now = DateTime.Now;
            int doorsOpen = 0;
            ArrayList devices = GetDevices(AppSettings.GetDevicesOpenCloseTSSettingsURL(v_exe));
            foreach (DeviceInfo device in devices)
            {
                bool open = false;
                // The schedule is keyed by day of the month, 1 to 31, so the same intervals come
                // back on that day of every month.
                foreach (DateTime[] interval in new TSInfo(device.ts).getDayTS(now.Day))
                {
                    // Both ends are inclusive and any one interval opens the door. A day with no
                    // intervals leaves it closed. An interval whose end is before its begin
                    // matches no time.
                    open |= now.TimeOfDay >= interval[0].TimeOfDay && now.TimeOfDay <= interval[1].TimeOfDay;
                }

                // Every device is set on every run, so a door outside its intervals is actively
                // closed.
                new Device(device.ip, device.port).SetDoor(open);
                if (open)
                {
                    // Each run writes only one of the open or close times for a device.
                    AppSettings.SaveDeviceLastOpenTime(device.did.ToString(), now.ToString("yyyy-MM-dd HH:mm:ss"));
                    doorsOpen++;
                }
                else
                {
                    AppSettings.SaveDeviceLastCloseTime(device.did.ToString(), now.ToString("yyyy-MM-dd HH:mm:ss"));
                }
            }
            lbl_Status.Text = "Door open: " + doorsOpen + " of " + devices.Count + " doors open.";
        }
    }
}
