/*
 * Keeps the program's settings in static fields and moves them between those fields and the
 * Windows registry under HKEY_LOCAL_MACHINE, with most values passing through General.Encrypt and
 * General.Decrypt. ReadSettingsService finds the service subkey whose decrypted location_id and
 * company_linked equal the current fields and loads synch, interval and device values from it.
 * ReadSettings loads the root key's values, then parses the log, door-open, settings and
 * clear-logs interval texts into integers. SaveSettings and the Save helpers write values back.
 * The per-device helpers read and write values named after a device id under APP_ROOT_KEY_BASE
 * joined with service_name, so ReadSettingsService has to have set both first. The other methods
 * build server API query URLs from site_url and MD5 hashes, turn intervals into timer
 * milliseconds, and decide whether update_version_info names a newer version than
 * local_version_info.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Win32;

namespace BELROTIA.Common
{
    /// <summary>
    /// All state is held in static fields, so every caller shares one copy, and each read or save
    /// overwrites it in place.
    /// </summary>
    internal class AppSettings
    {
        /// <summary>
        /// Registry path, under HKEY_LOCAL_MACHINE, of the root settings key. ReadSettings,
        /// SaveSettings and the root-key helpers open it and create it when it is missing.
        /// </summary>
        public static string APP_ROOT_KEY = "Software\\SydeDor International\\SCD";
        /// <summary>
        /// ReadSettingsService and ReadSettings set this to the first 30 characters of
        /// APP_ROOT_KEY. The per-service subkeys sit under this path, and the ForService helpers
        /// join it with service_name.
        /// </summary>
        public static string APP_ROOT_KEY_BASE = "";
        /// <summary>
        /// ReadSettingsService examines only subkeys whose name contains this text, trailing space
        /// included, compared case-insensitively.
        /// </summary>
        public static string SERVICES_PREFIX = "BELROTIA ";
        public static string SERVICES_PREFIX_MAIN = "BELROTIA";
        public static string m_BELROTIA_ServiceName = "BELROTIA Service";
        public static string instance_name = "";
        public static string default_instance_name = "";
        /// <summary>
        /// company_linked and location_id have to be set before ReadSettingsService runs, because
        /// together they pick which service subkey it reads.
        /// </summary>
        public static string company_linked = "";
        public static string location_id = "";
        /// <summary>
        /// ReadSettingsService sets this to the bare name of the matching subkey, not its full
        /// path.
        /// </summary>
        public static string service_name = ""; // name or registry for sync services

        public static string company = "";
        public static string scd_code = "";
        public static string site_url = "";
        /// <summary>
        /// These are the raw interval texts as stored. The integer fields below are parsed from
        /// them with unit letters stripped, so "5m" in timeinterval_logsM gives 5 minutes.
        /// </summary>
        public static string timeinterval_logsM = "";
        public static string timeinterval_logsS = "";
        public static string timeinterval_dooropenH = "";
        public static string timeinterval_settings = "";
        /// <summary>
        /// Stored as hours, optionally followed by '@' and a time of day, for example "4h@06:00".
        /// ReadSettingsService splits it into timeinterval_synch_hours and
        /// timeinterval_synch_startat.
        /// </summary>
        public static string timeinterval_synch = "";
        public static string devices = "";
        public static string devices_openclose = "";
        /// <summary>
        /// update_version_info is read as '#'-separated parts: a version, a dd.MM.yyyy date and a
        /// link. local_version_info is read as version and date in the same way.
        /// </summary>
        public static string update_version_info = "";
        public static string local_version_info = "";
        public static string scd_version_info = "";

        /// <summary>
        /// These defaults hold until the texts are parsed. ReadSettings raises a log minute count
        /// of 0 to 1, and the settings and synch hours turn 0 into 12 when their millisecond
        /// getters run.
        /// </summary>
        public static int timeinterval_logs_minutes = 1;
        public static int timeinterval_logs_seconds = 0;
        public static int timeinterval_dooropen_hours = 0;
        public static int timeinterval_settings_hours = 1;
        public static int timeinterval_synch_hours = 1;

        /// <summary>
        /// GetSynch_Timeinterval_Milliseconds uses only its hour and minute to anchor the synch
        /// schedule. The initial value is midnight of the day the static fields were initialized.
        /// </summary>
        public static DateTime timeinterval_synch_startat = DateTime.Now.Date;

        /// <summary>
        /// ReadSettingsService turns an empty stored value into "0", whether it came from the
        /// service subkey or from the root key.
        /// </summary>
        public static string total_sync_enabled = "0";

        /// <summary>
        /// When the stored values are empty, ReadSettings gives clear_logs_type "1",
        /// timeinterval_clearlogs "22-06" and clear_logs_periode "12". timeinterval_clearlogs is
        /// split on '-' into the two integers below.
        /// </summary>
        public static string clear_logs_type = "1";
        public static string timeinterval_clearlogs = "22-06";
        public static string clear_logs_periode = "";
        public static int start_ClearLogsInterval = 22;
        public static int end_ClearLogsInterval = 6;

        public static int time_devices_clock_synch = 5;

        /// <summary>
        /// The credentials are read and written in a try block of their own, so a failure here does
        /// not stop the other values from loading or saving.
        /// </summary>
        public static string service_user = "";
        public static string service_pwd = "";

        /// <summary>
        /// ReadSettings turns every stored value other than "0", the empty one included, into "1".
        /// </summary>
        public static string device_enable_disable = "";
        public static string location_cardDuress_enabled = "0";

        /// <summary>
        /// new DateTime() is DateTime.MinValue, and ReadSettings replaces it only when a stored
        /// date text exists. Unlike most values, this date and autoupdate_counter are stored
        /// unencrypted.
        /// </summary>
        public static DateTime autoupdate_lastdate = new DateTime();
        public static int autoupdate_counter = 0;

        public static DateTime delete_logs_lastdate = new DateTime();

        /// <summary>
        /// Scans the subkeys under APP_ROOT_KEY_BASE and loads intervals, sync flags and device
        /// lists from the one whose decrypted location_id and company_linked equal the current
        /// fields. The loop does not stop at a match, so when several subkeys match, the last one
        /// enumerated supplies the values. When none matches, or the base key is absent, the loaded
        /// fields keep their previous values.
        /// </summary>
        public static void ReadSettingsService()
        {
            General.LogInFile("READING SETTINGS FOR SERVICE with location_id=" + location_id + " company_linked=" + company_linked + " service_name=" + service_name);

            // The base key is the first 30 characters of APP_ROOT_KEY, the parent of the
            // per-service subkeys. A root key shorter than 30 characters makes Substring throw.
            APP_ROOT_KEY_BASE = APP_ROOT_KEY.Substring(0, 30);
            var registryKey = APP_ROOT_KEY_BASE;
            General.LogInFile("registryKey: " + registryKey + ", SERVICES_PREFIX: " + SERVICES_PREFIX);

            using (var baseRegistryKey = Registry.LocalMachine.OpenSubKey(registryKey))
            {
                if (baseRegistryKey != null)
                {
                    List<string> sSubKeyNames = new List<string>(baseRegistryKey.GetSubKeyNames());
                    foreach (string currSubKey in sSubKeyNames)
                    {
                        // LastIndexOf returns -1 only when the prefix appears nowhere in the name.
                        // A match at any position counts, so a subkey passes even when the prefix
                        // is not at its start.
                        if (currSubKey.LastIndexOf(SERVICES_PREFIX, StringComparison.OrdinalIgnoreCase) <= -1)
                            continue;

                        using (RegistryKey subRegistryKey = Registry.LocalMachine.OpenSubKey(registryKey + "\\" + currSubKey))
                        {
                            // These two values are read with no default, unlike the values further
                            // down. Each subkey that passes the prefix test is expected to hold
                            // both.
                            string currLocationID = General.Decrypt(subRegistryKey.GetValue("location_id").ToString());
                            string currCompanyLinked = General.Decrypt(subRegistryKey.GetValue("company_linked").ToString());

                            // Both decrypted values have to be equal under ordinal string
                            // comparison for this subkey to be used.
                            if (currLocationID != location_id || currCompanyLinked != company_linked)
                                continue;

                            General.LogInFile("Service name is = " + subRegistryKey.ToString());
                            General.LogInFile("currSubKey = " + currSubKey);
                            // The ForService helpers append this name to APP_ROOT_KEY_BASE, so
                            // every later per-device read and write goes to this subkey.
                            service_name = currSubKey;
                            General.LogInFile("SET service_name=" + service_name);
                        
                            timeinterval_logsM = General.Decrypt((string)subRegistryKey.GetValue("timeinterval_logsM", ""));
                            General.LogInFile("SET timeinterval_logsM=" + timeinterval_logsM);
                            timeinterval_logsS = General.Decrypt((string)subRegistryKey.GetValue("timeinterval_logsS", ""));
                            total_sync_enabled = General.Decrypt((string)subRegistryKey.GetValue("total_sync_enabled", ""));
                            timeinterval_synch = General.Decrypt((string)subRegistryKey.GetValue("timeinterval_synch", ""));
                            timeinterval_dooropenH = General.Decrypt((string)subRegistryKey.GetValue("timeinterval_dooropenH", ""));
                            General.LogInFile("SET timeinterval_dooropenH=" + timeinterval_dooropenH);
                            General.LogInFile("location_id = " + location_id);
                            General.LogInFile("total_sync_enabled = " + total_sync_enabled);
                            General.LogInFile("timeinterval_synch = " + timeinterval_synch);

                            // An empty synch interval in the subkey falls back to the values in
                            // APP_ROOT_KEY. ReadOldSettingsForSync also overwrites
                            // total_sync_enabled, so in that case the subkey's flag is replaced by
                            // the root one.
                            if (timeinterval_synch == "")
                            {
                                General.LogInFile("Reading sync settings from old registry entries.");
                                ReadOldSettingsForSync();
                            }

                            // This runs after the fallback, so an empty value from either place
                            // becomes "0".
                            if (total_sync_enabled == "")
                            {
                                total_sync_enabled = "0";
                            }

                            // For example, "4h@06:00" splits into "4h" and "06:00". Removing 'h'
                            // and 'm' leaves "4", so the hours are 4. Text with no '@' gives one
                            // part and leaves timeinterval_synch_startat unchanged.
                            string[] params_arr = timeinterval_synch.Split('@');
                            try
                            {
                                // A failed TryParse sets the hours to 0, which
                                // GetSynch_Timeinterval_Milliseconds later treats as 12.
                                int.TryParse(params_arr[0].Replace("h", "").Replace("m", ""), out timeinterval_synch_hours);
                            }
                            catch { }

                            try
                            {
                                if (params_arr.Length > 1)
                                {
                                    // A time-only text such as "06:00" parses to today's date at
                                    // that time. Only the hour and minute are used later.
                                    DateTime.TryParse(params_arr[1], out timeinterval_synch_startat);
                                }
                            }
                            catch { }

                            devices = General.Decrypt((string)subRegistryKey.GetValue("devices", ""));
                            devices_openclose = General.Decrypt((string)subRegistryKey.GetValue("devices_openclose", ""));
                            // This rereads the same stored value that was compared above, so
                            // company_linked keeps the matching text.
                            company_linked = General.Decrypt((string)subRegistryKey.GetValue("company_linked", ""));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the synch interval and the total-sync flag straight from APP_ROOT_KEY instead of
        /// the per-service subkey, and creates the key when it does not exist. Errors are logged
        /// under the name "ReadSettings", and a failing read leaves its field and the one after it
        /// as they were.
        /// </summary>
        public static void ReadOldSettingsForSync()
        {
            RegistryKey hklm = null;
            RegistryKey rkApp = null;
            try
            {
                General.LogInFile("ReadOldSettingsForSync : APP_ROOT_KEY = " + APP_ROOT_KEY);
                hklm = Registry.LocalMachine;
                rkApp = hklm.OpenSubKey(APP_ROOT_KEY, true);
                if (rkApp == null)
                {
                    rkApp = hklm.CreateSubKey(APP_ROOT_KEY, RegistryKeyPermissionCheck.ReadWriteSubTree);
                }

                timeinterval_synch = General.Decrypt((string)rkApp.GetValue("timeinterval_synch", ""));
                General.LogInFile("ReadOldSettingsForSync : timeinterval_synch = " + timeinterval_synch);
                total_sync_enabled = General.Decrypt((string)rkApp.GetValue("total_sync_enabled", ""));
            }
            catch (Exception ex)
            {
                General.LogError("ReadSettings", ex);
            }

            // The key is closed outside the try, so the handle is also released after a logged
            // error.
            if (rkApp != null)
            {
                rkApp.Close();
            }
        }

        /// <summary>
        /// Loads the root key's values, substituting defaults for several empty ones, then parses
        /// the interval texts into the integer fields. timeinterval_logsM, timeinterval_logsS and
        /// timeinterval_dooropenH are not read here; ReadSettingsService sets them, so their
        /// integers reflect the service subkey only when that method ran first. An exception in the
        /// first block is logged and skips the reads after it, but the parsing steps still run on
        /// whatever the fields hold.
        /// </summary>
        public static void ReadSettings()
        {
            // These locals are filled inside the try and parsed after the key is closed. If the
            // reads fail, they keep these starting values.
            string autoupdate_lastdate_str = "";
            string autoupdate_counter_str = "0";
            string time_devices_clock_synch_str = "";

            string delete_logs_lastdate_str = "";

            RegistryKey hklm = null;
            RegistryKey rkApp = null;
            try
            {
                // This is the same 30-character cut as in ReadSettingsService; it throws when
                // APP_ROOT_KEY is shorter, and then every value read after it keeps its earlier or
                // default value.
                APP_ROOT_KEY_BASE = APP_ROOT_KEY.Substring(0, 30);
 
                hklm = Registry.LocalMachine;
                rkApp = hklm.OpenSubKey(APP_ROOT_KEY, true);

                if (rkApp == null)
                {
                    rkApp = hklm.CreateSubKey(APP_ROOT_KEY, RegistryKeyPermissionCheck.ReadWriteSubTree);
                }

                company = General.Decrypt((string)rkApp.GetValue("company", ""));
                scd_code = General.Decrypt((string)rkApp.GetValue("scd_code", ""));
                site_url = General.Decrypt((string)rkApp.GetValue("site_url", ""));

                clear_logs_type = General.Decrypt((string)rkApp.GetValue("clear_logs_type", ""));
                if (clear_logs_type == "")
                {
                    clear_logs_type = "1";
                }

                timeinterval_clearlogs = General.Decrypt((string)rkApp.GetValue("timeinterval_clearlogs", ""));
                if (timeinterval_clearlogs == "")
                {
                    timeinterval_clearlogs = "22-06";
                }
                clear_logs_periode = General.Decrypt((string)rkApp.GetValue("clear_logs_periode", ""));
                if (clear_logs_periode == "")
                {
                    clear_logs_periode = "12";
                }

                // Only the text is kept here. It is parsed into time_devices_clock_synch further
                // down.
                time_devices_clock_synch_str = General.Decrypt((string)rkApp.GetValue("time_devices_clock_synch", ""));

                device_enable_disable = General.Decrypt((string)rkApp.GetValue("device_enable_disable", ""));

                if (device_enable_disable != "0")
                {
                    device_enable_disable = "1";
                }

                location_cardDuress_enabled = General.Decrypt((string)rkApp.GetValue("location_cardDuress_enabled", ""));
                if (location_cardDuress_enabled == "")
                {
                    location_cardDuress_enabled = "0";
                }

                update_version_info = General.Decrypt((string)rkApp.GetValue("update_version_info", ""));
                local_version_info = General.Decrypt((string)rkApp.GetValue("local_version_info", ""));
                General.LogInFile("Local_version_info:" + APP_ROOT_KEY + ":" + local_version_info);

                scd_version_info = General.Decrypt((string)rkApp.GetValue("scd_version_info", ""));

                timeinterval_settings = General.Decrypt((string)rkApp.GetValue("timeinterval_settings", ""));

                // These three values are read without Decrypt. SaveSettings,
                // SaveLastAutoUpdateTime and SaveDeleteLogsLastDate store them as plain text.
                autoupdate_lastdate_str = (string)rkApp.GetValue("autoupdate_lastdate", "");
                autoupdate_counter_str = (string)rkApp.GetValue("autoupdate_counter", "");

                delete_logs_lastdate_str = (string)rkApp.GetValue("delete_logs_lastdate", "");
            }
            catch (Exception ex)
            {
                General.LogError("ReadSettings", ex);
            }

            // If rkApp is still null after a failure above, the exception here is swallowed and
            // the credentials keep their previous values.
            try
            {
                service_user = General.Decrypt((string)rkApp.GetValue("service_user", ""));
                service_pwd = General.Decrypt((string)rkApp.GetValue("service_pwd", ""));
            }
            catch { }

            if (rkApp != null)
            {
                rkApp.Close();
            }

            try
            {
                // For example, "5m" becomes "5" and parses to 5. An empty or non-numeric text
                // makes TryParse set 0, which the next line raises to 1, so the log timer never
                // gets a zero interval.
                int.TryParse(timeinterval_logsM.Replace("m", ""), out timeinterval_logs_minutes);

                if (timeinterval_logs_minutes == 0) { timeinterval_logs_minutes = 1; } //Failsafe for NOT 0 minutes
            }
            catch { }

            try
            {
                // A failed parse sets 0 seconds, which is kept as is; the minutes alone then set
                // the log interval.
                int.TryParse(timeinterval_logsS.Replace("s", ""), out timeinterval_logs_seconds);
            }
            catch { }

            try
            {
                // Both 'h' and 'm' are stripped, so "2h" and "2m" both give 2. A failed parse
                // gives 0, which makes the door-open interval 0 milliseconds.
                int.TryParse(timeinterval_dooropenH.Replace("h", "").Replace("m", ""), out timeinterval_dooropen_hours);
            }
            catch
            {
                timeinterval_dooropen_hours = 0;
            }

            try
            {
                // A failed parse leaves 0 here, which GetSettings_Timeinterval_Milliseconds turns
                // into 12 hours.
                int.TryParse(timeinterval_settings.Replace("h", "").Replace("m", ""), out timeinterval_settings_hours);
            }
            catch { }

            // For example, "22-06" gives a start of 22 and an end of 6. With no '-' in the text,
            // params_arr[1] throws and the catch keeps the end at 6. A non-numeric part makes
            // TryParse set 0.
            string[] params_arr = timeinterval_clearlogs.Split('-');
            try
            {
                start_ClearLogsInterval = 22;
                int.TryParse(params_arr[0], out start_ClearLogsInterval);
            }
            catch
            { }
            try
            {
                end_ClearLogsInterval = 6;
                int.TryParse(params_arr[1], out end_ClearLogsInterval);
            }
            catch
            { }

            // time_devices_clock_synch
            try
            {
                // Int32.Parse throws on empty or non-numeric text, unlike TryParse, so the preset
                // 5 survives in that case.
                time_devices_clock_synch = 5;
                time_devices_clock_synch = Int32.Parse(time_devices_clock_synch_str);
            }
            catch { }

            // Parsed only when some text was stored, using the invariant-culture yyyy-MM-dd
            // HH:mm:ss format that SaveSettings and SaveLastAutoUpdateTime write.
            if (autoupdate_lastdate_str != "")
            {
                autoupdate_lastdate = new DateTime(2000, 1, 1, 0, 0, 0);
                try
                {
                    DateTime.TryParseExact(autoupdate_lastdate_str, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out autoupdate_lastdate);
                }
                catch
                {

                }
            }

            // An empty or non-numeric counter text gives 0.
            int.TryParse(autoupdate_counter_str, out autoupdate_counter);

            // Trim makes a blank stored value count as absent. The text comes from
            // SaveDeleteLogsLastDate in the same format.
            if (delete_logs_lastdate_str.Trim() != "")
            {
                delete_logs_lastdate = new DateTime(2000, 1, 1, 0, 0, 0);
                try
                {
                    DateTime.TryParseExact(delete_logs_lastdate_str, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out delete_logs_lastdate);
                }
                catch { }
            }


        }

        /// <summary>
        /// Writes the current root-level fields to APP_ROOT_KEY, creating the key if needed. Most
        /// values are encrypted, but the auto-update date and counter are plain text. It writes
        /// neither timeinterval_synch, total_sync_enabled, the device lists nor scd_version_info,
        /// and it writes to the root key rather than the service subkey. An exception skips the
        /// rest of the first block and is logged; the credentials are then tried on their own.
        /// </summary>
        public static void SaveSettings()
        {
            RegistryKey hklm = null;
            RegistryKey rkApp = null;
            try
            {
                hklm = Registry.LocalMachine;
                rkApp = hklm.OpenSubKey(APP_ROOT_KEY, true);

                if (rkApp == null)
                {
                    rkApp = hklm.CreateSubKey(APP_ROOT_KEY, RegistryKeyPermissionCheck.ReadWriteSubTree);
                }

                rkApp.SetValue("location_id", General.Encrypt(location_id));

                rkApp.SetValue("company", General.Encrypt(company));
                rkApp.SetValue("scd_code", General.Encrypt(scd_code));
                rkApp.SetValue("site_url", General.Encrypt(site_url));
                rkApp.SetValue("timeinterval_logsM", General.Encrypt(timeinterval_logsM));
                rkApp.SetValue("timeinterval_logsS", General.Encrypt(timeinterval_logsS));
                rkApp.SetValue("timeinterval_dooropenH", General.Encrypt(timeinterval_dooropenH));

                rkApp.SetValue("clear_logs_type", General.Encrypt(clear_logs_type));
                rkApp.SetValue("timeinterval_clearlogs", General.Encrypt(timeinterval_clearlogs));
                rkApp.SetValue("clear_logs_periode", General.Encrypt(clear_logs_periode));

                rkApp.SetValue("timeinterval_settings", General.Encrypt(timeinterval_settings));
                // Stored as the integer's text, so ReadSettings can parse it back with
                // Int32.Parse.
                rkApp.SetValue("time_devices_clock_synch", General.Encrypt(time_devices_clock_synch.ToString()));

                rkApp.SetValue("update_version_info", General.Encrypt(update_version_info));
                rkApp.SetValue("local_version_info", General.Encrypt(local_version_info));

                rkApp.SetValue("device_enable_disable", General.Encrypt(device_enable_disable));
                rkApp.SetValue("location_cardDuress_enabled", General.Encrypt(location_cardDuress_enabled));

                // Plain text in the invariant pattern that ReadSettings parses with TryParseExact.
                rkApp.SetValue("autoupdate_lastdate", autoupdate_lastdate.ToString("yyyy-MM-dd HH:mm:ss"));
                rkApp.SetValue("autoupdate_counter", autoupdate_counter.ToString());

                General.LogInFile("SaveSettings:" + APP_ROOT_KEY);
            }
            catch (Exception ex)
            {
                General.LogError("SaveSettings", ex);
            }

            try
            {
                rkApp.SetValue("service_user", General.Encrypt(service_user));
                rkApp.SetValue("service_pwd", General.Encrypt(service_pwd));
            }
            catch { }

            if (rkApp != null)
            {
                rkApp.Close();
            }

        }

        /// <summary>
        /// Returns the raw, undecrypted value reg_ValueName from APP_ROOT_KEY. It returns defValue
        /// when the value is missing or when an error is logged. The key is opened for writing and
        /// created when absent, so even this read can create it.
        /// </summary>
        private static string GetRegValue(string reg_ValueName, string defValue)
        {
            string reg_Value = defValue;

            RegistryKey hklm = null;
            RegistryKey rkApp = null;
            try
            {
                hklm = Registry.LocalMachine;
                rkApp = hklm.OpenSubKey(APP_ROOT_KEY, true);

                if (rkApp == null)
                {
                    rkApp = hklm.CreateSubKey(APP_ROOT_KEY, RegistryKeyPermissionCheck.ReadWriteSubTree);
                }

                reg_Value = (string)rkApp.GetValue(reg_ValueName, defValue);
            }
            catch (Exception ex)
            {
                General.LogError("GetRegValue:" + reg_ValueName + "::", ex);
            }

            if (rkApp != null)
            {
                rkApp.Close();
            }
            return reg_Value;
        }

        /// <summary>
        /// Writes reg_Value as given, so callers encrypt first when the value is to be stored
        /// encrypted, as SaveSCDVersionInfo does. Failures are logged with the key, name and value
        /// and are not rethrown.
        /// </summary>
        private static void SaveRegValue(string reg_ValueName, string reg_Value)
        {
            RegistryKey hklm = null;
            RegistryKey rkApp = null;
            try
            {
                hklm = Registry.LocalMachine;
                rkApp = hklm.OpenSubKey(APP_ROOT_KEY, true);

                if (rkApp == null)
                {
                    rkApp = hklm.CreateSubKey(APP_ROOT_KEY, RegistryKeyPermissionCheck.ReadWriteSubTree);
                }

                rkApp.SetValue(reg_ValueName, reg_Value);
            }
            catch (Exception ex)
            {
                General.LogError("SaveRegValue:" + APP_ROOT_KEY + ":" + reg_ValueName + "=" + reg_Value, ex);
            }

            if (rkApp != null)
            {
                rkApp.Close();
            }
        }

        /// <summary>
        /// Writes into the subkey APP_ROOT_KEY_BASE\service_name, which has to exist already. The
        /// subkey is neither created nor null-checked here, and no exception is caught, so failures
        /// reach the caller.
        /// </summary>
        private static void SaveRegValueForService(string reg_ValueName, string reg_Value)
        {
            RegistryKey rkApp = Registry.LocalMachine.OpenSubKey(APP_ROOT_KEY_BASE + "\\" + service_name, true);
            rkApp.SetValue(reg_ValueName, reg_Value);
            rkApp.Close();
        }

        /// <summary>
        /// Errors while reading the value do not throw. A missing value yields "ERROR -
        /// reg_ValueName not found: " plus the name, and a caught exception, including one from a
        /// missing subkey, yields "ERROR - " plus its message. Callers see these texts as results;
        /// the numeric getters turn them into 0 when the parse fails. With needsDecode, the result
        /// passes through General.Decrypt, error text included.
        /// </summary>
        private static string GetRegValueForService(string reg_ValueName, bool needsDecode)
        {
            string val_result;
            RegistryKey rkApp = Registry.LocalMachine.OpenSubKey(APP_ROOT_KEY_BASE + "\\" + service_name);
            try
            {
                var regValue = rkApp.GetValue(reg_ValueName);
                
                val_result = regValue == null ? "ERROR - reg_ValueName not found: " + reg_ValueName : regValue.ToString();
            }
            catch (Exception ex)
            {
                val_result = "ERROR - " + ex.Message;
            }
            if (rkApp != null)
            {
                rkApp.Close();
            }
            if (needsDecode)
            {
                return General.Decrypt(val_result);
            }
            else
            {
                return val_result;
            }
        }

        /// <summary>
        /// The URL builders below append "/" to site_url itself when it does not end in a slash, so
        /// after the first call the stored setting carries the slash. Of the query values only the
        /// synch result message is URL-escaped.
        /// </summary>
        public static string GetLogsSettingsURL(string v_exe)
        {
            if (!site_url.EndsWith("/") && !site_url.EndsWith("\\"))
            {
                site_url += "/";
            }

            // p is the MD5 of company and scd_code joined by ':'. This builder and
            // GetObtainRelaisURL hash company, while the other builders hash company_linked, but
            // all of them check only whether company is empty.
            string p = General.MD5("");

            if (company != "")
            {
                p = General.MD5(company + ":" + scd_code);
            }
            // location_id travels only as its MD5 hash, and t is the hash of the name of the
            // requested settings block, here "all_modules".
            return site_url + "API/getsettingsMULTI.php?location_id=" + General.MD5(location_id) + "&p=" + p + "&t=" + General.MD5("all_modules") + "&v_exe=" + v_exe + "&v=" + local_version_info;
        }

        /// <summary>
        /// Builds the module status query for one device. The device id is sent as the MD5 of its
        /// decimal text, so id 7 hashes "7".
        /// </summary>
        public static string GetModuleStatusURL(uint dev_id, string v_exe)
        {
            if (!site_url.EndsWith("/") && !site_url.EndsWith("\\"))
            {
                site_url += "/";
            }

            string p = General.MD5("");

            if (company != "")
            {
                p = General.MD5(company_linked + ":" + scd_code);
            }

            return site_url + "API/moduleStatus.php?device_id=" + General.MD5(dev_id.ToString()) + "&p=" + p;
        }

        /// <summary>
        /// Same query as the settings URL, with t set to the hash of "devices_list".
        /// </summary>
        public static string GetDevicesListURL(string v_exe)
        {
            if (!site_url.EndsWith("/") && !site_url.EndsWith("\\"))
            {
                site_url += "/";
            }

            string p = General.MD5("");
            if (company != "")
            {
                p = General.MD5(company_linked + ":" + scd_code);
            }
            return site_url + "API/getsettingsMULTI.php?location_id=" + General.MD5(location_id) + "&p=" + p + "&t=" + General.MD5("devices_list") + "&v_exe=" + v_exe + "&v=" + local_version_info;
        }

        /// <summary>
        /// Same query, with t set to the hash of "all_gzt".
        /// </summary>
        public static string GetSynchSettingsURL(string v_exe)
        {
            if (!site_url.EndsWith("/") && !site_url.EndsWith("\\"))
            {
                site_url += "/";
            }

            string p = General.MD5("");
            if (company != "")
            {
                p = General.MD5(company_linked + ":" + scd_code);
            }

            return site_url + "API/getsettingsMULTI.php?location_id=" + General.MD5(location_id) + "&p=" + p + "&t=" + General.MD5("all_gzt") + "&v_exe=" + v_exe + "&v=" + local_version_info;
        }

        /// <summary>
        /// slaveIds and total_sync_type are sent as given. Unlike the other getsettingsMULTI
        /// builders, this one adds no v parameter.
        /// </summary>
        public static string getSlavesInfoURL(string v_exe, string slaveIds, string total_sync_type)
        {
            if (!site_url.EndsWith("/") && !site_url.EndsWith("\\"))
            {
                site_url += "/";
            }

            string p = General.MD5("");
            if (company != "")
            {
                p = General.MD5(company_linked + ":" + scd_code);
            }

            return site_url + "API/getsettingsMULTI.php?location_id=" + General.MD5(location_id) + "&p=" + p + "&slaveIds=" + slaveIds + "&total_sync_type=" + total_sync_type + "&v_exe=" + v_exe + "&t=" + General.MD5("getSlavesInfo");
        }

        /// <summary>
        /// Same query, with t set to the hash of "door_ts".
        /// </summary>
        public static string GetDevicesOpenCloseTSSettingsURL(string v_exe)
        {
            if (!site_url.EndsWith("/") && !site_url.EndsWith("\\"))
            {
                site_url += "/";
            }

            string p = General.MD5("");
            if (company != "")
            {
                p = General.MD5(company_linked + ":" + scd_code);
            }

            return site_url + "API/getsettingsMULTI.php?location_id=" + General.MD5(location_id) + "&p=" + p + "&t=" + General.MD5("door_ts") + "&v_exe=" + v_exe + "&v=" + local_version_info;
        }

        /// <summary>
        /// extra_p defaults to the MD5 of location_id. A non-empty p_extraControl replaces it as
        /// given, without hashing.
        /// </summary>
        public static string GetSaveLogsURL(string p_extraControl, string v_exe)
        {
            string extraControl = General.MD5(location_id);
            if (p_extraControl != "")
            {
                extraControl = p_extraControl;
            }

            string p = General.MD5("");

            if (company != "")
            {
                p = General.MD5(company_linked + ":" + scd_code);
            }

            if (!site_url.EndsWith("/") && !site_url.EndsWith("\\"))
            {
                site_url += "/";
            }

            return site_url + "API/savelogs.php?location_id=" + General.MD5(location_id) + "&extra_p=" + extraControl + "&p=" + p + "&v_exe=" + v_exe + "&v=" + local_version_info;
        }

        public static string GetSaveSynchResultURL(string p_extraControl, string p_message, string v_exe)
        {
            // extra_p follows the same rule as in GetSaveLogsURL.
            string extraControl = General.MD5(location_id);
            if (p_extraControl != "")
            {
                extraControl = p_extraControl;
            }

            if (!site_url.EndsWith("/") && !site_url.EndsWith("\\"))
            {
                site_url += "/";
            }

            string p = General.MD5("");

            if (company != "")
            {
                p = General.MD5(company_linked + ":" + scd_code);
            }

            // p_message is escaped, so characters such as '&' or '#' in it reach the server as text.
            return site_url + "API/savesynchresult.php?location_id=" + General.MD5(location_id) + "&p=" + p + "&extra_p=" + extraControl + "&m=" + Uri.EscapeDataString(p_message) + "&v_exe=" + v_exe + "&v=" + local_version_info;
        }


        /// <summary>
        /// userInfoNeedsFaces is written as its decimal text, so 1 gives
        /// "&amp;userInfoNeedsFaces=1".
        /// </summary>
        public static string GetUserInfoBatchURL(string v_exe, int userInfoNeedsFaces)
        {
            if (!site_url.EndsWith("/") && !site_url.EndsWith("\\"))
            {
                site_url += "/";
            }

            string p = General.MD5("");
            if (company != "")
            {
                p = General.MD5(company_linked + ":" + scd_code);
            }
            return site_url + "API/getsettingsMULTI.php?location_id=" + General.MD5(location_id) + "&p=" + p + "&t=" + General.MD5("userInfoBatch") + "&v_exe=" + v_exe + "&userInfoNeedsFaces=" + userInfoNeedsFaces + "&v=" + local_version_info;
        }

        /// <summary>
        /// Unlike the log and result builders, extra_p here is always the MD5 of location_id, and
        /// ids and did are sent as given.
        /// </summary>
        public static string correctly_synched_user_idsURL(string ids, string did, string v_exe)
        {
            string extraControl = General.MD5(location_id);

            if (!site_url.EndsWith("/") && !site_url.EndsWith("\\"))
            {
                site_url += "/";
            }

            string p = General.MD5("");

            if (company != "")
            {
                p = General.MD5(company_linked + ":" + scd_code);
            }

            return site_url + "API/usersSetSynchTime.php?location_id=" + General.MD5(location_id) + "&p=" + p + "&extra_p=" + extraControl + "&ids=" + ids + "&did=" + did + "&v_exe=" + v_exe;
        }

        /// <summary>
        /// This builder and the three lock-module builders below send only p, v_exe and v, with no
        /// location_id.
        /// </summary>
        public static string getClearDeletebufferUrl(string v_exe)
        {
            if (!site_url.EndsWith("/") && !site_url.EndsWith("\\"))
            {
                site_url += "/";
            }

            string p = General.MD5("");

            if (company != "")
            {
                p = General.MD5(company_linked + ":" + scd_code);
            }

            return site_url + "API/apiClearDeleteBuffer.php?p=" + p + "&v_exe=" + v_exe + "&v=" + local_version_info;
        }

        public static string GetObtainRelaisURL(string p_extraControl, string v_exe)
        {
            string extraControl = General.MD5(location_id);
            if (p_extraControl != "")
            {
                extraControl = p_extraControl;
            }

            string p = General.MD5("");

            if (company != "")
            {
                // company is hashed here rather than company_linked, as in GetLogsSettingsURL.
                p = General.MD5(company + ":" + scd_code);
            }

            if (!site_url.EndsWith("/") && !site_url.EndsWith("\\"))
            {
                site_url += "/";
            }

            return site_url + "API/obtainrelais.php?location_id=" + General.MD5(location_id) + "&extra_p=" + extraControl + "&p=" + p + "&v_exe=" + v_exe + "&v=" + local_version_info;
        }

        public static string GetIsLockModulesEnabledURL(string v_exe)
        {
            if (!site_url.EndsWith("/") && !site_url.EndsWith("\\"))
            {
                site_url += "/";
            }

            string p = General.MD5("");

            if (company != "")
            {
                p = General.MD5(company_linked + ":" + scd_code);
            }

            return site_url + "API/apiIsLockModulesEnabled.php?p=" + p + "&v_exe=" + v_exe + "&v=" + local_version_info;
        }

        public static string GetLockModuleURL(string v_exe)
        {
            if (!site_url.EndsWith("/") && !site_url.EndsWith("\\"))
            {
                site_url += "/";
            }

            string p = General.MD5("");

            if (company != "")
            {
                p = General.MD5(company_linked + ":" + scd_code);
            }

            return site_url + "API/apiLockModule.php?p=" + p + "&v_exe=" + v_exe + "&v=" + local_version_info;
        }

        public static string GetUnlockModuleURL(string v_exe)
        {
            if (!site_url.EndsWith("/") && !site_url.EndsWith("\\"))
            {
                site_url += "/";
            }

            string p = General.MD5("");

            if (company != "")
            {
                p = General.MD5(company_linked + ":" + scd_code);
            }

            return site_url + "API/apiUnlockModule.php?p=" + p + "&v_exe=" + v_exe + "&v=" + local_version_info;
        }

        /// <summary>
        /// For example, 2 minutes and 30 seconds give (2*60+30)*1000 = 150,000 ms. The arithmetic
        /// is done in int and widened to double only on return.
        /// </summary>
        public static double GetLogs_Timeinterval_Milliseconds()
        {
            return ((timeinterval_logs_minutes * 60 + timeinterval_logs_seconds) * 1000);
        }

        /// <summary>
        /// For example, 24 hours give 86,400,000 ms, and 0 hours give 0.
        /// </summary>
        public static double GetDoorOpen_Timeinterval_Milliseconds()
        {
            return (timeinterval_dooropen_hours * 60 * 60 * 1000);
        }

        /// <summary>
        /// Replaces 0 hours with 12 in the field itself, so the change holds for later calls. 12
        /// hours give 43,200,000 ms.
        /// </summary>
        public static double GetSettings_Timeinterval_Milliseconds()
        {
            if (timeinterval_settings_hours == 0)
            {
                timeinterval_settings_hours = 12;
            }
            return (timeinterval_settings_hours * 60 * 60 * 1000);
        }

        /// <summary>
        /// Returns the milliseconds until the next synch slot. Slots are spaced hoursInMinutes
        /// apart and aligned to the hour and minute of timeinterval_synch_startat on today's date.
        /// The anchor moves by whole intervals until it lies within one interval of now. An anchor
        /// still ahead of now is the answer; one behind is pushed one interval further.
        /// </summary>
        public static double GetSynch_Timeinterval_Milliseconds()
        {
            // 0 hours, which is also what a failed parse leaves, becomes 12 and is stored back in
            // the field.
            if (timeinterval_synch_hours == 0)
            {
                timeinterval_synch_hours = 12;
            }

            // A positive value counts hours and a negative one counts minutes, so 4 gives 240
            // minutes and -30 gives 30.
            int hoursInMinutes = (timeinterval_synch_hours > 0) ? (timeinterval_synch_hours * 60) : (-1 * timeinterval_synch_hours);

            string s_times = "";
            DateTime startTime = timeinterval_synch_startat;
            DateTime nowTime = DateTime.Now;

           
            DateTime synchTime = nowTime.Date;

            

            double resultTime = 0;
            bool nextTimeFound = false;

            // The anchor is today's date at the start time's hour and minute; the start time's own
            // date is ignored.
            synchTime = synchTime.AddMinutes(startTime.Minute);
            synchTime = synchTime.AddHours(startTime.Hour);

            // With 240-minute slots, start 23:00 and now 13:10, the anchor 23:00 is 590 minutes
            // ahead, which is over 240. It steps back to 19:00 (350 minutes ahead), then 15:00
            // (110 minutes). That is within one interval, so the answer is 110 minutes.
            do
            {
                if (synchTime > nowTime)
                {
                    resultTime = synchTime.Subtract(nowTime).TotalMinutes;
                    if (resultTime > hoursInMinutes)
                    {
                        synchTime = synchTime.AddMinutes(-hoursInMinutes);
                        s_times += "Curr Synch Start Time:" + synchTime.ToString() + "\n";
                        continue;
                    }
                    else
                    {
                        resultTime = synchTime.Subtract(nowTime).TotalMinutes;
                        s_times += "Next Synch Start Time:" + nowTime.AddMinutes(resultTime).ToString() + "\n";
                        nextTimeFound = true;
                        break;
                    }
                }

                // With 240-minute slots, start 06:00 and now 13:10, the anchor 06:00 is 430
                // minutes behind, so it steps to 10:00. 190 minutes behind is within one interval,
                // so the loop stops with the anchor in the past.
                if (synchTime < nowTime)
                {
                    resultTime = nowTime.Subtract(synchTime).TotalMinutes;
                    if (resultTime > hoursInMinutes)
                    {
                        synchTime = synchTime.AddMinutes(hoursInMinutes);
                        s_times += "Curr Synch Start Time:" + synchTime.ToString() + "\n";
                        continue;
                    }
                    else
                    {
                        break;
                    }
                }
            } while (true);

            if (!nextTimeFound)
            {
                // An anchor left in the past moves one interval ahead: 10:00 becomes 14:00, which
                // is 50 minutes away and gives 3,000,000 ms.
                synchTime = synchTime.AddMinutes(hoursInMinutes);

                resultTime = synchTime.Subtract(nowTime).TotalMinutes;
                s_times += "Next Synch Start Time:" + DateTime.Now.AddMinutes(resultTime).ToString() + "\n";
            }

            General.LogInFile(resultTime + " minutes until the enxt sync");

            // A gap that is not positive falls back to one full interval in milliseconds.
            if (resultTime > 0)
            { 
                return (resultTime * 60 * 1000);
            }
            else
            {
                return (hoursInMinutes * 60 * 1000);
            }
        }

        public static DateTime GetLastSynchDeviceTime(string p_did)
        {
            // Per-device values are named with the device id at the end, so id 12 uses
            // "device_lastsynch_time_12". The text is parsed with the current culture, the same
            // culture SaveLastSynchDeviceTime uses to format it.
            string lastdate_str = GetRegValueForService("device_lastsynch_time_" + p_did, false);
            DateTime lastdate = new DateTime(2000, 1, 1, 0, 0, 0);
            DateTime.TryParse(lastdate_str, out lastdate);

            return lastdate;
        }

        public static void SaveLastSynchDeviceTime(string p_did, DateTime p_lastTime)
        {
            // Saved in the current culture's default DateTime format, so reading it back depends
            // on that same culture.
            SaveRegValueForService("device_lastsynch_time_" + p_did, p_lastTime.ToString());
        }

        public static void SaveAutoUpdateCounter()
        {
            // Writes only the counter, as plain text, to the root key and leaves the other values
            // untouched.
            SaveRegValue("autoupdate_counter", autoupdate_counter.ToString());
        }

        public static void SaveLastAutoUpdateTime()
        {
            // Uses the format that ReadSettings parses back into autoupdate_lastdate.
            SaveRegValue("autoupdate_lastdate", autoupdate_lastdate.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        public static string GetLastSynchDeviceResult(string p_did)
        {
            // Returns the stored text, or an "ERROR - ..." text when nothing was saved.
            return GetRegValueForService("device_lastsynch_result_" + p_did, false);
        }

        public static void SaveLastSynchDeviceResult(string p_did, string last_result)
        {
            SaveRegValueForService("device_lastsynch_result_" + p_did, last_result);
        }

        public static void SaveLastLogTimeFromDevice(string p_did, int p_lastTime)
        {
            // Stores the raw seconds. It also stores, under the same name with "_fmt" appended,
            // the time that many seconds after 1970-01-01 00:00:00, so 86400 gives "1970-01-02
            // 00:00:00". No time-zone conversion is applied, and a failure of this second write is
            // swallowed.
            SaveRegValueForService("device_lastlog_time_" + p_did, p_lastTime.ToString());
            try
             {
                DateTime localTime = new DateTime(1970, 1, 1).AddSeconds(p_lastTime);
                string localTimeStr = localTime.ToString("yyyy-MM-dd HH:mm:ss");

                SaveRegValueForService("device_lastlog_time_" + p_did + "_fmt", localTimeStr);
            }
            catch { }
        }

        public static void SaveLastEventIdFromDevice(string p_did, int p_lastEventId)
        {
            // Stored as decimal text. GetLastEventIdFromDevice reads it back as uint, so a
            // negative id would read back as 0.
            SaveRegValueForService("device_last_log_eventid_" + p_did, p_lastEventId.ToString());
        }

        public static void SaveLastClearLogPeriodeTime(string p_did, string timestamp)
        {
            // A null timestamp is stored as an empty string.
            SaveRegValueForService("device_lastclearlog_time_" + p_did, timestamp ?? "");
        }

        public static string GetDeviceLastClearLogPeriodeTime(string p_did)
        {
            string val_result = GetRegValueForService("device_lastclearlog_time_" + p_did, false);
            // Turns the "ERROR" texts of GetRegValueForService into "". The check expects at least
            // five characters, since Substring(0, 5) throws on shorter stored text.
            if (val_result.Substring(0, 5) == "ERROR")
            {
                return "";
            }
            else
            {
                return val_result;
            }
        }

        public static string GetDeviceLastOpenTime(string p_did)
        {
            // This getter and the next two return the stored text, or an "ERROR - ..." text,
            // without parsing it.
            return GetRegValueForService("device_lastopen_time_" + p_did, false);
        }

        public static string GetDeviceLastCloseTime(string p_did)
        {
            return GetRegValueForService("device_lastclose_time_" + p_did, false);
        }

        public static string GetDeviceLastClockSynch(string p_did)
        {
            return GetRegValueForService("device_last_clocksynch_" + p_did, false);
        }

        public static void SaveDeviceLastOpenTime(string p_did, string p_lastTime)
        {
            // The open, close and clock-synch time texts are stored exactly as the caller passes
            // them.
            SaveRegValueForService("device_lastopen_time_" + p_did, p_lastTime);
        }

        public static void SaveDeviceLastCloseTime(string p_did, string p_lastTime)
        {
            SaveRegValueForService("device_lastclose_time_" + p_did, p_lastTime);
        }

        public static void SaveDeviceLastClockSynchTime(string p_did, string p_lastTime)
        {
            SaveRegValueForService("device_last_clocksynch_" + p_did, p_lastTime);
        }

        public static int GetLastLogTimeFromDevice(string p_did)
        {
            string val_result = GetRegValueForService("device_lastlog_time_" + p_did, false);
            int localintval_result = 0;
            // An error text or an empty value fails to parse and yields 0.
            int.TryParse(val_result, out localintval_result);
            return localintval_result;
        }

        public static uint GetLastEventIdFromDevice(string p_did)
        {
            string val_result = GetRegValueForService("device_last_log_eventid_" + p_did, false);
            uint val_result_int = 0;
            // An error text, an empty value or a negative number fails uint.TryParse and yields 0.
            uint.TryParse(val_result, out val_result_int);
            return val_result_int;
        }

        public static void SaveDeleteLogsLastDate()
        {
            // Stores the current time, not the delete_logs_lastdate field, in the format that
            // ReadSettings parses back into that field.
            SaveRegValue("delete_logs_lastdate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        public static void SaveSCDVersionInfo()
        {
            // Encrypts before writing, because SaveRegValue stores its value as given;
            // ReadSettings decrypts it on load.
            SaveRegValue("scd_version_info", General.Encrypt(scd_version_info));
        }

        /// <summary>
        /// Does the same as SaveRegValue with an encrypted local_version_info, but logs errors
        /// under its own name.
        /// </summary>
        public static void SaveLocalVersionInfo()
        {
            RegistryKey hklm = null;
            RegistryKey rkApp = null;
            try
            {
                hklm = Registry.LocalMachine;
                rkApp = hklm.OpenSubKey(APP_ROOT_KEY, true);

                if (rkApp == null)
                {
                    rkApp = hklm.CreateSubKey(APP_ROOT_KEY, RegistryKeyPermissionCheck.ReadWriteSubTree);
                }

                rkApp.SetValue("local_version_info", General.Encrypt(local_version_info));
            }
            catch (Exception ex)
            {
                General.LogError("SaveLocalVersionInfo", ex);
            }

            if (rkApp != null)
            {
                rkApp.Close();
            }
        }

        public static string GetUpdateVersionInfo(bool shortForm)
        {
            // With shortForm, returns the first two '#'-separated parts joined by '#', so "A#B#C"
            // gives "A#B". Otherwise it returns the whole text.
            if (shortForm)
            {
                if (update_version_info != "")
                {
                    string[] v_split = update_version_info.Split('#');
                    if (v_split.Length > 0)
                    {
                        return (v_split[0] + "#" + v_split[1]);
                    }
                    else
                    {
                        return update_version_info;
                    }
                }
                else
                {
                    return "";
                }
            }
            else
            {
                return update_version_info;
            }
        }

        public static string GetUpdateLink()
        {
            // Returns the third '#'-separated part, or "" when there are fewer than three parts.
            string[] v_split = update_version_info.Split('#');

            if (v_split.Length > 2)
            {
                return v_split[2];
            }
            else
            {
                return "";
            }
        }

        /*Return 
         *          1 when new_version is higher (or either version is empty),
         *          0 when both versions are the same text,
         *          -1 otherwise; parts are compared as numbers (5.12.2 is higher than 4.9.1)
         * */
        public static int compareVersions(string curr_version, string new_version)
        {
            General.LogInFile("curr_version = " + curr_version);
            General.LogInFile("new_version = " + new_version);
            if (string.IsNullOrEmpty(curr_version) || string.IsNullOrEmpty(new_version))
            {
                General.LogInFile("compareVersions: TRUE | string.IsNullOrEmpty(curr_version) || string.IsNullOrEmpty(new_version)");
                return 1;
            }

            // Equality is checked on the lowercased, trimmed text, so "1.2" and "1.2.0" are not
            // equal here and go on to the part loop.
            if (curr_version.ToLower().Trim() == new_version.ToLower().Trim())
            {
                General.LogInFile("compareVersions: FALSE | curr_version.ToLower().Trim() == new_version.ToLower().Trim()");
                return 0;
            }

            string[] vrs1 = curr_version.ToLower().Trim().Split('.');
            string[] vrs2 = new_version.ToLower().Trim().Split('.');
            int dot_to_number = 0;

            // When splitting on '.' gives one part whose number is 0 or unparseable, the text is
            // split on ',' instead. "5,12,2" does not parse as an int, so it becomes the parts 5,
            // 12 and 2.
            int.TryParse(vrs1[0], out dot_to_number);
            if (vrs1.Length == 1 && dot_to_number == 0)
            {
                General.LogInFile("Using , as Split for curr_version");
                vrs1 = curr_version.ToLower().Trim().Split(',');
            }

            int.TryParse(vrs2[0], out dot_to_number);
            if (vrs2.Length == 1 && dot_to_number == 0)
            {
                General.LogInFile("Using , as Split for new_version");
                vrs2 = new_version.ToLower().Trim().Split(',');
            }

            // Parts are compared left to right, and a missing or non-numeric part counts as 0. For
            // example, "5.1" against "5.1.0" compares 5=5, 1=1 and 0=0, then reaches the final
            // return of -1.
            int max_index = vrs1.Length > vrs2.Length ? vrs1.Length : vrs2.Length;
            for (int i = 0; i < max_index; i++)
            {
                int new_vn = 0;
                int curr_vn = 0;
                if (i < vrs2.Length)
                {
                    int.TryParse(vrs2[i], out new_vn);
                }

                if (i < vrs1.Length)
                {
                    int.TryParse(vrs1[i], out curr_vn);
                }

                if (new_vn > curr_vn)
                {
                    General.LogInFile("compareVersions: TRUE | v[" + i + "] new_vn > curr_vn");
                    return 1;
                }
                else if (new_vn < curr_vn)
                {
                    General.LogInFile("compareVersions: FALSE | v[" + i + "] new_vn < curr_vn");
                    return -1;
                }
            }
            General.LogInFile("compareVersions: FALSE | Should not be here");
            return -1;
        }

        /// <summary>
        /// Both version texts are read as version#date, with any uppercase 'R' removed from the
        /// version. Equal versions count as an update only when the update's dd.MM.yyyy date is
        /// later than the local one; different versions defer to compareVersions. Any exception,
        /// such as a missing or malformed date part, is swallowed, and the answer is false.
        /// </summary>
        public static bool NewUpdateAvailable()
        {
            try
            {
                General.LogInFile("Compare versions:[" + local_version_info + "] vs [" + update_version_info + "]");
                if (String.IsNullOrEmpty(update_version_info))
                {
                    General.LogInFile("OK_NOT");
                    return false;
                }

                string[] vi_arr = update_version_info.Split('#');
                string[] vl_arr = local_version_info.Split('#');

                vi_arr[0] = vi_arr[0].Replace("R", "").Trim();
                vl_arr[0] = vl_arr[0].Replace("R", "").Trim();

                if (vi_arr[0] == vl_arr[0])
                {
                    // ParseExact with a null provider uses the current culture, while the
                    // dd.MM.yyyy pattern fixes the order of day, month and year.
                    DateTime d1 = DateTime.ParseExact(vi_arr[1], "dd.MM.yyyy", null);
                    DateTime d2 = DateTime.ParseExact(vl_arr[1], "dd.MM.yyyy", null);
                    if (d1 > d2)
                    {
                        General.LogInFile("OK_1");
                        return true;
                    }
                }
                else
                {
                    // compareVersions returns 1 when either text is empty. An empty update text
                    // already returned false above, so this case means an empty local version,
                    // which counts as older.
                    if (compareVersions(vl_arr[0], vi_arr[0]) > 0)
                    {
                        return true;
                    }
                }
            }
            catch
            {

            }

            General.LogInFile("FALSE");
            return false;
        }
    }
}
