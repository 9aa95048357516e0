/*
 * Holds the program's configuration as static fields, loads it from and saves it to encrypted
 * values under a Local Machine registry key, and builds the web API URLs and timer intervals that
 * depend on it. ReadSettingsService finds the per-service subkey whose decrypted location_id and
 * company_linked match the fields already set, records it as service_name and fills the log and
 * synch settings from it. ReadSettings reads the shared root key and turns the text settings into
 * integer intervals. The per-device Get/Save helpers work under the subkey chosen by
 * ReadSettingsService, so that method must run first. compareVersions and NewUpdateAvailable
 * decide whether the advertised update is newer than the installed one.
 */
using System;
using System.Linq;
using BELROTIA.Common;
using Microsoft.Win32;
using System.Globalization;

namespace BELROTIA.Common
{
    /// <summary>
    /// Static holder shared by the whole process. Every member is static, so a value set by one
    /// caller is seen by all others, and there is no instance state.
    /// </summary>
    class AppSettings
    {
        /// <summary>
        /// Root key under HKEY_LOCAL_MACHINE for the shared settings. ReadSettings, SaveSettings
        /// and the GetRegValue/SaveRegValue helpers open it, and create it with read-write access
        /// when it is missing.
        /// </summary>
        public static string APP_ROOT_KEY = "Software\\SydeDor International\\SCD";
        /// <summary>
        /// Parent of the per-service subkeys. It is filled by cutting APP_ROOT_KEY in
        /// ReadSettingsService or ReadSettings, and it stays empty until one of them runs, so the
        /// per-service helpers depend on that call.
        /// </summary>
        public static string APP_ROOT_KEY_BASE = "";

        /// <summary>
        /// ReadSettingsService looks for this text anywhere in a subkey name, ignoring case, to
        /// pick candidate service subkeys. Because of the trailing space, a subkey named exactly
        /// SERVICES_PREFIX_MAIN does not match.
        /// </summary>
        public static string SERVICES_PREFIX = "BELROTIA ";
        public static string SERVICES_PREFIX_MAIN = "BELROTIA";
        public static string m_BELROTIA_ServiceName = "BELROTIA Service";

        public static string instance_name = "";
        public static string default_instance_name = "";

        /// <summary>
        /// Together with location_id, this is the pair ReadSettingsService compares with each
        /// service subkey's decrypted values, so the caller must set both before calling it.
        /// </summary>
        public static string company_linked = "";
        public static string location_id = "";

        /// <summary>
        /// Name of the matched subkey. ReadSettingsService sets it, and the per-service registry
        /// helpers append it to APP_ROOT_KEY_BASE.
        /// </summary>
        public static string service_name = "";

        public static string company = "";
        public static string scd_code = "";

        public static string site_url = "";

        public static string timeinterval_logsM = "";       // minutes - time interval for reading logs from device
        public static string timeinterval_logsS = "";      // seconds - time interval for reading logs from device

        public static string timeinterval_dooropenH = "";		//hours, minutes //zero = no valid

        public static string timeinterval_settings = "";    // hours or minutes
        /// <summary>
        /// Text made of a count, possibly with 'h' or 'm' letters, then '@' and a start time.
        /// ReadSettingsService splits it into timeinterval_synch_hours and
        /// timeinterval_synch_startat.
        /// </summary>
        public static string timeinterval_synch = "";

        public static string devices = "";
        public static string devices_openclose = "";

        /// <summary>
        /// The fields of this value are separated by '#': a version, a dd.MM.yyyy date and a link.
        /// NewUpdateAvailable, GetUpdateVersionInfo and GetUpdateLink read it in that layout.
        /// </summary>
        public static string update_version_info = "";
        public static string local_version_info = "";
        public static string scd_version_info = "";

        /// <summary>
        /// Integer values derived from the text settings by ReadSettings or ReadSettingsService.
        /// The defaults here hold only until that parse runs.
        /// </summary>
        public static int timeinterval_logs_minutes = 1;
        public static int timeinterval_logs_seconds = 0;

        public static int timeinterval_dooropen_hours = 0;

        public static int timeinterval_settings_hours = 1;

        /// <summary>
        /// GetSynch_Timeinterval_Milliseconds reads a positive value as hours and a negative one as
        /// minutes. It turns zero into 12 hours.
        /// </summary>
        public static int timeinterval_synch_hours = 1;

        /// <summary>
        /// Only the hour and minute are used. They give the daily anchor from which
        /// GetSynch_Timeinterval_Milliseconds steps in jumps of one interval.
        /// </summary>
        public static DateTime timeinterval_synch_startat = DateTime.Now.Date;

        /// <summary>
        /// Kept as text. ReadSettingsService turns an empty value into "0".
        /// </summary>
        public static string total_sync_enabled = "0";

        public static string clear_logs_type = "1";	//1=every n-periode, 2 = at periods everyday
        /// <summary>
        /// Two hours joined by '-'. ReadSettings splits them into start_ClearLogsInterval and
        /// end_ClearLogsInterval.
        /// </summary>
        public static string timeinterval_clearlogs = "22-06";
        public static string clear_logs_periode = "";		//0, 6, 12, 24 hours                

        public static int start_ClearLogsInterval = 22;
        public static int end_ClearLogsInterval = 6;

        /// <summary>
        /// ReadSettings parses this with int.Parse, so any text that fails to parse leaves it at 5.
        /// </summary>
        public static int time_devices_clock_synch = 5; //time interval for synch devices times
        
        /// <summary>
        /// Stored encrypted in the root key. They are read and written in their own try blocks, so
        /// a failure on them does not undo the other settings.
        /// </summary>
        public static string service_user = "";
        public static string service_pwd = "";

        public static string device_enable_disable = "";

        public static string location_cardDuress_enabled = "0";

        /// <summary>
        /// Stored unencrypted in the invariant "yyyy-MM-dd HH:mm:ss" format, which ReadSettings
        /// parses exactly.
        /// </summary>
        public static DateTime autoupdate_lastdate = new DateTime();
        public static int autoupdate_counter = 0;

        /// <summary>
        /// SaveDeleteLogsLastDate writes the current time here, and ReadSettings reads it back in
        /// the same fixed format.
        /// </summary>
        public static DateTime delete_logs_lastdate = new DateTime(); //used for clear logs on device

        /// <summary>
        /// Scans the subkeys of APP_ROOT_KEY_BASE and, for each whose name contains
        /// SERVICES_PREFIX, decrypts location_id and company_linked and compares them with the
        /// current fields. On a match it takes that subkey as service_name and loads the log,
        /// door-open, synch and device settings from it. If several subkeys match, the last one in
        /// GetSubKeyNames order wins, because the loop keeps going. If the base key is missing, no
        /// field changes.
        /// </summary>
        public static  void ReadSettingsService()
        {
            BELROTIA.Common.General.LogInFile("READING SETTINGS FOR SERVICE with location_id=" + location_id + " company_linked=" + company_linked + " service_name=" + service_name, false);

            // The base key is the first 30 characters of APP_ROOT_KEY, which is the parent of the
            // per-service subkeys. Changing APP_ROOT_KEY needs this length changed to match.
            BELROTIA.Common.AppSettings.APP_ROOT_KEY_BASE = BELROTIA.Common.AppSettings.APP_ROOT_KEY.Substring(0, 30);
            string registryKey = APP_ROOT_KEY_BASE;

            BELROTIA.Common.General.LogInFile("registryKey: " + registryKey + ", SERVICES_PREFIX: " + BELROTIA.Common.AppSettings.SERVICES_PREFIX, false);

            // Opened read-only, because this method only reads.
            using (RegistryKey actRegistryKey = Registry.LocalMachine.OpenSubKey(registryKey))
            {
                if (actRegistryKey != null)
                {
                    string[] keys = actRegistryKey.GetSubKeyNames();
                    foreach (string currSubKey in keys)
                    {
                        // A LastIndexOf result above -1 is a plain contains test; the position
                        // itself is not used.
                        if (currSubKey.LastIndexOf(BELROTIA.Common.AppSettings.SERVICES_PREFIX, StringComparison.OrdinalIgnoreCase) > -1)
                        {
                            using (RegistryKey currKey = Registry.LocalMachine.OpenSubKey(registryKey + "\\" + currSubKey))
                            {
                                string lid = BELROTIA.Common.General.Decrypt(currKey.GetValue("location_id").ToString(), true);
                                string clinked = BELROTIA.Common.General.Decrypt(currKey.GetValue("company_linked").ToString(), true);

                                // This is plain string equality after decryption, so the values
                                // must match exactly, case included.
                                if(lid == location_id && clinked == company_linked)
                                {

                                    General.LogInFile("Service name is = " + currKey.ToString(), false);
                                    General.LogInFile("currSubKey = " + currSubKey, false);

                                    service_name = currSubKey;
                                    General.LogInFile("SET service_name=" + service_name, false);

                                    // The (string) casts require the values to be stored as
                                    // registry strings.
                                    timeinterval_logsM = BELROTIA.Common.General.Decrypt((string)currKey.GetValue("timeinterval_logsM", ""), true);
                                    General.LogInFile("SET timeinterval_logsM=" + timeinterval_logsM, false);
                                    timeinterval_logsS = BELROTIA.Common.General.Decrypt((string)currKey.GetValue("timeinterval_logsS", ""), true);

                                    total_sync_enabled = BELROTIA.Common.General.Decrypt((string)currKey.GetValue("total_sync_enabled", ""), true);
                                    timeinterval_synch = BELROTIA.Common.General.Decrypt((string)currKey.GetValue("timeinterval_synch", ""), true);
                                
                                    timeinterval_dooropenH = BELROTIA.Common.General.Decrypt((string)currKey.GetValue("timeinterval_dooropenH", ""), true);
                                    General.LogInFile("SET timeinterval_dooropenH=" + timeinterval_dooropenH, false);


                                    BELROTIA.Common.General.LogInFile("location_id = " + location_id, false);
                                    BELROTIA.Common.General.LogInFile("total_sync_enabled = " + total_sync_enabled, false);
                                    BELROTIA.Common.General.LogInFile("timeinterval_synch = " + timeinterval_synch, false);

                                    // An empty synch interval means the subkey has no synch
                                    // settings. Both synch values are then reloaded from the root
                                    // key, which replaces the total_sync_enabled read above.
                                    if (timeinterval_synch == "")
                                    {
                                        BELROTIA.Common.General.LogInFile("Reading sync settings from old registry entries.", false);
                                        ReadOldSettingsForSync();
                                    }

                                    // This default comes after the fallback read, so an empty
                                    // value from either source becomes "0".
                                    if (total_sync_enabled == "")
                                    {
                                        total_sync_enabled = "0";
                                    }

                                    // Example: "2h@08:30" splits into "2h" and "08:30", giving 2
                                    // hours and a start of 08:30 today. Text without '@' has one
                                    // part, and the start time keeps its previous value.
                                    string[] timeinterval_synch_parts = timeinterval_synch.Split('@');
                                    //first part - hours, minutes

                                    try
                                    {
                                        // Both letters are removed, so values written with either
                                        // letter parse, and "-30m" gives -30. A failed parse sets
                                        // the hours to 0, which GetSynch_Timeinterval_Milliseconds
                                        // later treats as 12.
                                        int.TryParse(timeinterval_synch_parts[0].Replace("h", "").Replace("m", ""), out timeinterval_synch_hours);
                                    
                                    }
                                    catch
                                    { 
                                    }

                                    try
                                    {
                                        //second part - start_at                                    
                                        if (timeinterval_synch_parts.Length > 1)
                                        {
                                            // A failed parse sets the start to DateTime.MinValue,
                                            // whose hour and minute are both zero, so synchs are
                                            // then anchored at midnight.
                                            DateTime.TryParse(timeinterval_synch_parts[1], out timeinterval_synch_startat);
                                        }
                                    }
                                    catch
                                    {
                                    }

                                    devices = BELROTIA.Common.General.Decrypt((string)currKey.GetValue("devices", ""), true);
                                    devices_openclose = BELROTIA.Common.General.Decrypt((string)currKey.GetValue("devices_openclose", ""), true);
                                    // Read again from the same subkey, where it already equals the
                                    // matched value.
                                    company_linked = BELROTIA.Common.General.Decrypt((string)currKey.GetValue("company_linked", ""), true);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fallback that reads the synch interval and enable flag straight from APP_ROOT_KEY, for
        /// service subkeys that lack them. The key is opened for writing and created if missing, so
        /// this call needs write access there. An error is logged under the name ReadSettings and
        /// stops the remaining reads.
        /// </summary>
        public static void ReadOldSettingsForSync()
        {
            RegistryKey hk = null;
            RegistryKey k = null;
            

            try
            {
                BELROTIA.Common.General.LogInFile("ReadOldSettingsForSync : APP_ROOT_KEY = " + APP_ROOT_KEY, false);

                hk = Registry.LocalMachine;
                k = hk.OpenSubKey(APP_ROOT_KEY, true);

                if (k == null)
                {
                    k = hk.CreateSubKey(APP_ROOT_KEY, RegistryKeyPermissionCheck.ReadWriteSubTree);
                }

                timeinterval_synch = BELROTIA.Common.General.Decrypt((string)k.GetValue("timeinterval_synch", ""), true);
                BELROTIA.Common.General.LogInFile("ReadOldSettingsForSync : timeinterval_synch = " + timeinterval_synch, false);

                total_sync_enabled = BELROTIA.Common.General.Decrypt((string)k.GetValue("total_sync_enabled", ""), true);
            }
            catch (Exception ex)
            { BELROTIA.Common.General.LogError("ReadSettings", ex); }

            // Closed outside the try, so the handle is released even when a read threw.
            if (k != null)
            {
                k.Close();
            }
        }

        /// <summary>
        /// Loads the shared settings from APP_ROOT_KEY, gives defaults to empty values, then
        /// converts the text intervals into the integer fields. The log and door-open texts it
        /// parses are assigned only by ReadSettingsService, so that call must come first for them
        /// to hold saved values. Each conversion sits in its own try, so one bad value does not
        /// stop the rest.
        /// </summary>
        public static void ReadSettings()
        {
            string autoupdate_lastdate_str = "";
            string autoupdate_counter_str = "0";

            string delete_logs_lastdate_str = "";

            string time_devices_clock_synch_str = "";
            RegistryKey hk = null;
            RegistryKey k = null;

            string[] timeinterval_clearlogs_parts;
                        
            try
            {
                // The base key is cut to a fixed length here, the same as in ReadSettingsService.
                APP_ROOT_KEY_BASE = APP_ROOT_KEY.Substring(0, 30);
                hk = Registry.LocalMachine;                
                // Opened writable and created when missing, the same pattern used by every
                // root-key helper here.
                k = hk.OpenSubKey(APP_ROOT_KEY, true);

                if (k == null)
                {
                    k = hk.CreateSubKey(APP_ROOT_KEY, RegistryKeyPermissionCheck.ReadWriteSubTree);
                }
                                
                company = BELROTIA.Common.General.Decrypt((string)k.GetValue("company", ""), true);
                scd_code = BELROTIA.Common.General.Decrypt((string)k.GetValue("scd_code", ""), true);

                site_url = BELROTIA.Common.General.Decrypt((string)k.GetValue("site_url", ""), true);
                              
                clear_logs_type = BELROTIA.Common.General.Decrypt((string)k.GetValue("clear_logs_type", ""), true);
                // An empty value means the setting was never saved, and each such setting gets its
                // own default.
                if (clear_logs_type == "")
                    clear_logs_type = "1";
                                    
                timeinterval_clearlogs = BELROTIA.Common.General.Decrypt((string)k.GetValue("timeinterval_clearlogs", ""), true);
                if (timeinterval_clearlogs == "") timeinterval_clearlogs = "22-06";                                

                clear_logs_periode = BELROTIA.Common.General.Decrypt((string)k.GetValue("clear_logs_periode", ""), true);
                // The default period is 12.
                if (clear_logs_periode == "") clear_logs_periode = "12";
                
                time_devices_clock_synch_str = BELROTIA.Common.General.Decrypt((string)k.GetValue("time_devices_clock_synch", ""), true);

                device_enable_disable = BELROTIA.Common.General.Decrypt((string)k.GetValue("device_enable_disable", ""), true);
                // Any value other than "0", including an empty one, becomes "1", so only an
                // explicit "0" survives.
                if (device_enable_disable != "0")
                    device_enable_disable = "1";

                location_cardDuress_enabled = BELROTIA.Common.General.Decrypt((string)k.GetValue("location_cardDuress_enabled", ""), true);
                if (location_cardDuress_enabled == "")
                    location_cardDuress_enabled = "0";

                update_version_info = BELROTIA.Common.General.Decrypt((string)k.GetValue("update_version_info", ""), true);
                local_version_info = BELROTIA.Common.General.Decrypt((string)k.GetValue("local_version_info", ""), true);
                General.LogInFile("Local_version_info:" + APP_ROOT_KEY + ":" + local_version_info, false);
                scd_version_info = BELROTIA.Common.General.Decrypt((string)k.GetValue("scd_version_info", ""), true);

                timeinterval_settings = BELROTIA.Common.General.Decrypt((string)k.GetValue("timeinterval_settings", ""), true);
                // These three values are stored unencrypted, unlike the ones above, and are parsed
                // after the key is closed.
                autoupdate_lastdate_str = (string)k.GetValue("autoupdate_lastdate", "");
                autoupdate_counter_str = (string)k.GetValue("autoupdate_counter", "");                                
                
                delete_logs_lastdate_str = (string)k.GetValue("delete_logs_lastdate", "");
                
            }
            catch (Exception ex)
            { BELROTIA.Common.General.LogError("ReadSettings", ex); }

            try
            {
                // This is a separate try. If the first block failed before k was opened, k is null
                // here, the exception is swallowed, and both fields keep their previous values.
                service_user = BELROTIA.Common.General.Decrypt((string)k.GetValue("service_user", ""), true);
                service_pwd = BELROTIA.Common.General.Decrypt((string)k.GetValue("service_pwd", ""), true);
            }
            catch
            { }

            if (k != null)
            {
                k.Close();
            }
          
            try
            {
                // timeinterval_logsM is filled by ReadSettingsService. An empty value, a failed
                // parse or a zero all give a one-minute interval.
                int.TryParse(timeinterval_logsM.Replace("m", ""), out timeinterval_logs_minutes);
                if (timeinterval_logs_minutes == 0)
                {
                    timeinterval_logs_minutes = 1;
                }
            }
            catch {
            }

            try
            {
                // A failed parse gives 0 seconds. Example: "2m" and "30s" give 2 and 30, which
                // GetLogs_Timeinterval_Milliseconds turns into 150,000 ms.
                int.TryParse(timeinterval_logsS.Replace("s", ""), out timeinterval_logs_seconds);
            }
            catch { }


            try
            {
                // An empty value gives 0 hours, which makes GetDoorOpen_Timeinterval_Milliseconds
                // return 0.
                int.TryParse(timeinterval_dooropenH.Replace("h", "").Replace("m", ""), out timeinterval_dooropen_hours);
            }
            catch {
                timeinterval_dooropen_hours = 0;
            }


            try
            {
                // A failed parse gives 0, which GetSettings_Timeinterval_Milliseconds replaces
                // with 12 hours.
                int.TryParse(timeinterval_settings.Replace("h", "").Replace("m", ""), out timeinterval_settings_hours);
            }
            catch { }

            //----------
            //CLEAN LOGS
            //----------                     
            timeinterval_clearlogs_parts = timeinterval_clearlogs.Split('-');
            try
            {                
                start_ClearLogsInterval = 22;
                // Example: "22-06" gives 22 and 6. TryParse writes 0 on failure, so text such as
                // "x-06" gives 0 rather than 22.
                int.TryParse(timeinterval_clearlogs_parts[0], out start_ClearLogsInterval);
            }
            catch {
            }

            try
            {
                end_ClearLogsInterval = 6;
                // When the text has no '-', the index throws before TryParse runs, so the end
                // keeps the 6 assigned just above.
                int.TryParse(timeinterval_clearlogs_parts[1], out end_ClearLogsInterval);
            }
            catch {
            }

            try
            {
                time_devices_clock_synch = 5;

                // int.Parse throws on empty or bad text, so the 5 set above stays.
                time_devices_clock_synch = int.Parse(time_devices_clock_synch_str);
              
            }
            catch { }

            if (autoupdate_lastdate_str != "")
            {
                autoupdate_lastdate = new DateTime(2000, 1, 1, 0, 0, 0);
                // Parsed with the same fixed format and invariant culture that SaveSettings and
                // SaveLastAutoUpdateTime write, so the stored text reads back the same whatever
                // the machine's culture. An empty string skips this and keeps the field's earlier
                // value.
                DateTime.TryParseExact(autoupdate_lastdate_str, "yyyy-MM-dd HH:mm:ss",
                                       System.Globalization.CultureInfo.InvariantCulture,
                                       DateTimeStyles.None,
                                       out autoupdate_lastdate);
            }

            // An empty or bad counter gives 0.
            int.TryParse(autoupdate_counter_str, out autoupdate_counter);

            
            if (delete_logs_lastdate_str.Trim() != "")
            {
                delete_logs_lastdate = new DateTime(2000, 1, 1, 0, 0, 0);
                DateTime.TryParseExact(delete_logs_lastdate_str, "yyyy-MM-dd HH:mm:ss",
                                       System.Globalization.CultureInfo.InvariantCulture,
                                       DateTimeStyles.None,
                                       out delete_logs_lastdate);
            }
        }

        /// <summary>
        /// Writes the shared settings back to APP_ROOT_KEY, encrypting each text value and storing
        /// the auto-update date and counter as plain text. The synch interval, the enable flag and
        /// the device lists that ReadSettingsService reads from the service subkey are not written
        /// here, and neither is delete_logs_lastdate. Failures are logged, and the credentials are
        /// written in a second try so a failure there does not stop the rest.
        /// </summary>
        public static void SaveSettings()
        {
            RegistryKey hk = null;
            RegistryKey k = null;
                        
            try
            {
                hk = Registry.LocalMachine;
                k = hk.OpenSubKey(APP_ROOT_KEY, true);

                if (k == null)
                {
                    k = hk.CreateSubKey(APP_ROOT_KEY, RegistryKeyPermissionCheck.ReadWriteSubTree);
                }
         
                k.SetValue("location_id", BELROTIA.Common.General.Encrypt(location_id, true));
                k.SetValue("company", BELROTIA.Common.General.Encrypt(company, true));
                k.SetValue("scd_code", BELROTIA.Common.General.Encrypt(scd_code, true));
                k.SetValue("site_url", BELROTIA.Common.General.Encrypt(site_url, true));
                                                
                k.SetValue("timeinterval_logsM", BELROTIA.Common.General.Encrypt(timeinterval_logsM, true));
                k.SetValue("timeinterval_logsS", BELROTIA.Common.General.Encrypt(timeinterval_logsS, true));
                k.SetValue("timeinterval_dooropenH", BELROTIA.Common.General.Encrypt(timeinterval_dooropenH, true));
                k.SetValue("clear_logs_type", BELROTIA.Common.General.Encrypt(clear_logs_type, true));
                k.SetValue("timeinterval_clearlogs", BELROTIA.Common.General.Encrypt(timeinterval_clearlogs, true));
                k.SetValue("clear_logs_periode", BELROTIA.Common.General.Encrypt(clear_logs_periode, true));
                k.SetValue("timeinterval_settings", BELROTIA.Common.General.Encrypt(timeinterval_settings, true));
                // The clock-synch interval is saved as text, which ReadSettings parses back with
                // int.Parse.
                k.SetValue("time_devices_clock_synch", BELROTIA.Common.General.Encrypt(time_devices_clock_synch.ToString(), true));
                k.SetValue("update_version_info", BELROTIA.Common.General.Encrypt(update_version_info, true));
                k.SetValue("local_version_info", BELROTIA.Common.General.Encrypt(local_version_info, true));
                k.SetValue("device_enable_disable", BELROTIA.Common.General.Encrypt(device_enable_disable, true));
                k.SetValue("location_cardDuress_enabled", BELROTIA.Common.General.Encrypt(location_cardDuress_enabled, true));

                // Uses the same fixed format that ReadSettings expects.
                k.SetValue("autoupdate_lastdate", autoupdate_lastdate.ToString("yyyy-MM-dd HH:mm:ss"));
                k.SetValue("autoupdate_counter", autoupdate_counter.ToString());

                General.LogInFile("SaveSettings:" + APP_ROOT_KEY, false);
            }
            catch (Exception ex)
            { BELROTIA.Common.General.LogError("SaveSettings", ex); }

            
            try
            {                
                k.SetValue("service_user", BELROTIA.Common.General.Encrypt(service_user, true));
                k.SetValue("service_pwd", BELROTIA.Common.General.Encrypt(service_pwd, true));

            }
            catch { }

            if (k != null)
            {
                k.Close();
            }
        }

        /// <summary>
        /// Returns one raw value from APP_ROOT_KEY without decrypting it. It returns defValue when
        /// the value is missing or when any step fails, including a non-string value that fails the
        /// cast.
        /// </summary>
        private static string GetRegValue(string reg_ValueName, string defValue)
        {

            string reg_Value = defValue;

            RegistryKey hk = null;
            RegistryKey k = null;
            

            try
            {
                hk = Registry.LocalMachine;
                k = hk.OpenSubKey(APP_ROOT_KEY, true);

                if (k == null)
                {
                    k = hk.CreateSubKey(APP_ROOT_KEY, RegistryKeyPermissionCheck.ReadWriteSubTree);
                }

                reg_Value = (string)k.GetValue(reg_ValueName, defValue);
            }
            catch (Exception ex)
            { BELROTIA.Common.General.LogError("GetRegValue:" + reg_ValueName+"::", ex);}

            if (k != null)
            {
                k.Close();
            }

            return reg_Value;
        }

        /// <summary>
        /// Writes one value to APP_ROOT_KEY exactly as given. Callers must encrypt first when the
        /// value is meant to be stored encrypted, as SaveSCDVersionInfo does. Failures are logged
        /// with the name and the value.
        /// </summary>
        private static void SaveRegValue(string reg_ValueName, string reg_Value)
        {
           
            RegistryKey hk = null;
            RegistryKey k = null;
        
            try
            {
                hk = Registry.LocalMachine;
                k = hk.OpenSubKey(APP_ROOT_KEY, true);

                if (k == null)
                {
                    k = hk.CreateSubKey(APP_ROOT_KEY, RegistryKeyPermissionCheck.ReadWriteSubTree);
                }

                k.SetValue(reg_ValueName, reg_Value);
            }
            catch (Exception ex)
            { BELROTIA.Common.General.LogError("SaveRegValue:" + APP_ROOT_KEY + ":"+reg_ValueName + "=" + reg_Value, ex);}

            if (k != null)
            {
                k.Close();
            }
        }

        /// <summary>
        /// Writes a value under the service subkey chosen by ReadSettingsService. There is no try
        /// here, so a missing subkey or a failed write throws to the caller.
        /// </summary>
        private static void SaveRegValueForService(string reg_ValueName, string reg_Value)
        {
            RegistryKey k = Registry.LocalMachine.OpenSubKey(APP_ROOT_KEY_BASE + "\\" + service_name, true);
            k.SetValue(reg_ValueName, reg_Value);
            k.Close();
        }

        /// <summary>
        /// Reads a value from the service subkey. A missing value, or any exception inside the try,
        /// becomes text beginning with "ERROR - ". Callers either test for that prefix, as
        /// GetDeviceLastClearLogPeriodeTime does, or rely on parsing to fail on it. With
        /// needsDecode set, the result is passed through Decrypt, error text included.
        /// </summary>
        private static string GetRegValueForService(string reg_ValueName, bool needsDecode)
        {
            string res;

            // If the subkey is missing, k is null, and GetValue throws inside the try.
            RegistryKey k = Registry.LocalMachine.OpenSubKey(APP_ROOT_KEY_BASE + "\\" + service_name);
            try
            {
                object valObj = k.GetValue(reg_ValueName);
                if (valObj == null)
                {
                    res = "ERROR - reg_ValueName not found: " + reg_ValueName;
                }
                else
                {
                    res = valObj.ToString();
                }
            }
            catch (Exception ex)
            {
                res = "ERROR - " + ex.Message;
            }
            if (k != null)
            {
                k.Close();
            }

            if (needsDecode)
            {
                return BELROTIA.Common.General.Decrypt(res, true);
            }

            return res;        
        }        

        /// <summary>
        /// The URL builders share one scheme: site_url gets a trailing slash, location_id is sent
        /// as its MD5 hash, p is the MD5 of a name joined to scd_code with ':' when company is set,
        /// and t names the request as the MD5 of a fixed label. This method and GetObtainRelaisURL
        /// hash company; the others hash company_linked, although all of them test company.
        /// </summary>
        public static string GetLogsSettingsURL(string v_exe)
        {
            // This appends to the shared field itself, so the slash is added once and stays for
            // later callers. A trailing backslash also counts as present.
            if (!site_url.EndsWith("/") && !site_url.EndsWith("\\"))
                site_url = site_url + "/";

            // This hash is what p holds when company is empty.
            string p = BELROTIA.Common.General.MD5("");
            if (company != "")
                p = BELROTIA.Common.General.MD5(company + ":" + scd_code);

            // Arguments such as v_exe and local_version_info are joined as given, with no URL
            // encoding.
            return site_url + "API/getsettingsMULTI.php?location_id=" + BELROTIA.Common.General.MD5(location_id) + "&p=" + p + "&t=" + BELROTIA.Common.General.MD5("all_modules") + "&v_exe=" + v_exe+"&v="+local_version_info;
        }

        /// <summary>
        /// Sends only the MD5 of the device id as a decimal string, plus p.
        /// </summary>
        public static string GetModuleStatusURL(uint dev_id, string v_exe)
        {
            if (!site_url.EndsWith("/") && !site_url.EndsWith("\\"))
                site_url = site_url + "/";

            string p = BELROTIA.Common.General.MD5("");
            if (company != "")
                p = BELROTIA.Common.General.MD5(company_linked + ":" + scd_code);

            return site_url + "API/moduleStatus.php?device_id=" + BELROTIA.Common.General.MD5(dev_id.ToString()) + "&p=" + p;
        }

        /// <summary>
        /// Same request form as GetLogsSettingsURL, but with the devices-list label and p built
        /// from company_linked.
        /// </summary>
        public static string GetDevicesListURL(string v_exe)
        {
            if (!site_url.EndsWith("/") && !site_url.EndsWith("\\"))
                site_url = site_url + "/";

            string p = BELROTIA.Common.General.MD5("");
            if (company != "")
                p = BELROTIA.Common.General.MD5(company_linked + ":" + scd_code);

            return site_url + "API/getsettingsMULTI.php?location_id=" + BELROTIA.Common.General.MD5(location_id) + "&p=" + p + "&t=" + BELROTIA.Common.General.MD5("devices_list")+ "&v_exe=" + v_exe+ "&v=" + local_version_info;
        }

        /// <summary>
        /// The label hashed into t is the only difference from GetDevicesListURL.
        /// </summary>
        public static string GetSynchSettingsURL(string v_exe)
        {
            if (!site_url.EndsWith("/") && !site_url.EndsWith("\\"))
                site_url = site_url + "/";

            string p = BELROTIA.Common.General.MD5("");
            if (company != "")
                p = BELROTIA.Common.General.MD5(company_linked + ":" + scd_code);

            return site_url + "API/getsettingsMULTI.php?location_id=" + BELROTIA.Common.General.MD5(location_id) + "&p=" + p + "&t=" + BELROTIA.Common.General.MD5("all_gzt") + "&v_exe=" + v_exe + "&v=" + local_version_info;
        }

        /// <summary>
        /// slaveIds and total_sync_type are passed as given. Unlike the other getsettingsMULTI
        /// builders, this one sends no v parameter.
        /// </summary>
        public static string getSlavesInfoURL(string v_exe, string slaveIds, string total_sync_type)
        {
            if (!site_url.EndsWith("/") && !site_url.EndsWith("\\"))
                site_url = site_url + "/";

            string p = BELROTIA.Common.General.MD5("");
            if (company != "")
                p = BELROTIA.Common.General.MD5(company_linked + ":" + scd_code);

            return site_url + "API/getsettingsMULTI.php?location_id=" + BELROTIA.Common.General.MD5(location_id) + "&p=" + p + "&slaveIds=" + slaveIds + "&total_sync_type=" + total_sync_type + "&v_exe=" + v_exe + "&t=" + BELROTIA.Common.General.MD5("getSlavesInfo");
        }

        /// <summary>
        /// Same form as GetSynchSettingsURL, with its own label.
        /// </summary>
        public static string GetDevicesOpenCloseTSSettingsURL(string v_exe)
        {
            if (!site_url.EndsWith("/") && !site_url.EndsWith("\\"))
                site_url = site_url + "/";

            string p = BELROTIA.Common.General.MD5("");
            if (company != "")
                p = BELROTIA.Common.General.MD5(company_linked + ":" + scd_code);

            return site_url + "API/getsettingsMULTI.php?location_id=" + BELROTIA.Common.General.MD5(location_id) + "&p=" + p + "&t=" + BELROTIA.Common.General.MD5("door_ts") + "&v_exe=" + v_exe+ "&v=" + local_version_info;
        }        

        /// <summary>
        /// extra_p defaults to the hashed location_id and is replaced by p_extraControl when that
        /// differs from "". A null p_extraControl is not equal to "", so it replaces it too and
        /// adds nothing to the URL.
        /// </summary>
        public static string GetSaveLogsURL(string p_extraControl, string v_exe)
        {
            string extra_p = BELROTIA.Common.General.MD5(location_id);
            if (p_extraControl != "")
                extra_p = p_extraControl;

            string p = BELROTIA.Common.General.MD5("");
            if (company != "")
                p = BELROTIA.Common.General.MD5(company_linked + ":" + scd_code);

            if (!site_url.EndsWith("/") && !site_url.EndsWith("\\"))
                site_url = site_url + "/";

            return site_url + "API/savelogs.php?location_id=" + BELROTIA.Common.General.MD5(location_id) + "&extra_p=" + extra_p + "&p=" + p + "&v_exe=" + v_exe + "&v=" + local_version_info;
        }

        /// <summary>
        /// p_message goes into m unencoded, so characters such as '&amp;' or spaces reach the URL
        /// unchanged.
        /// </summary>
        public static string GetSaveSynchResultURL(string p_extraControl, string p_message, string v_exe)
        {
            string extra_p = BELROTIA.Common.General.MD5(location_id);
            if (p_extraControl != "")
                extra_p = p_extraControl;                        

            if (!site_url.EndsWith("/") && !site_url.EndsWith("\\"))
                site_url = site_url + "/";

            string p = BELROTIA.Common.General.MD5("");
            if (company != "")
                p = BELROTIA.Common.General.MD5(company_linked + ":" + scd_code);

            return site_url + "API/savesynchresult.php?location_id=" + BELROTIA.Common.General.MD5(location_id) + "&p=" + p + "&extra_p=" + extra_p + "&m=" + p_message + "&v_exe=" + v_exe + "&v=" + local_version_info;
        }

        /// <summary>
        /// userInfoNeedsFaces is written as a decimal integer.
        /// </summary>
        public static string GetUserInfoBatchURL(string v_exe, int userInfoNeedsFaces)
        {
            if (!site_url.EndsWith("/") && !site_url.EndsWith("\\"))
                site_url = site_url + "/";

            string p = BELROTIA.Common.General.MD5("");
            if (company != "")
                p = BELROTIA.Common.General.MD5(company_linked + ":" + scd_code);

            return site_url + "API/getsettingsMULTI.php?location_id=" + BELROTIA.Common.General.MD5(location_id) + "&p=" + p + "&t=" + BELROTIA.Common.General.MD5("userInfoBatch") + "&v_exe=" + v_exe + "&userInfoNeedsFaces=" + userInfoNeedsFaces + "&v=" + local_version_info;
        }

        /// <summary>
        /// extra_p here is always the hashed location_id. ids and did are passed as given, and no v
        /// parameter is sent.
        /// </summary>
        public static string correctly_synched_user_idsURL(string ids, string did, string v_exe)
        {
            string extra_p = BELROTIA.Common.General.MD5(location_id);

            if (!site_url.EndsWith("/") && !site_url.EndsWith("\\"))
                site_url = site_url + "/";

            string p = BELROTIA.Common.General.MD5("");
            if (company != "")
                p = BELROTIA.Common.General.MD5(company_linked + ":" + scd_code);

            return site_url + "API/usersSetSynchTime.php?location_id=" + BELROTIA.Common.General.MD5(location_id) + "&p=" + p + "&extra_p=" + extra_p + "&ids=" + ids + "&did=" + did + "&v_exe=" + v_exe;
        }

        /// <summary>
        /// Sends only p, v_exe and v; no location is included.
        /// </summary>
        public static string getClearDeletebufferUrl(string v_exe)
        {
            if (!site_url.EndsWith("/") && !site_url.EndsWith("\\"))
                site_url = site_url + "/";

            string p = BELROTIA.Common.General.MD5("");
            if (company != "")
                p = BELROTIA.Common.General.MD5(company_linked + ":" + scd_code);

            return site_url + "API/apiClearDeleteBuffer.php?p=" + p + "&v_exe=" + v_exe + "&v=" + local_version_info;
        }

        /// <summary>
        /// Like GetSaveLogsURL, but p hashes company rather than company_linked.
        /// </summary>
        public static string GetObtainRelaisURL(string p_extraControl, string v_exe)
        {
            string extra_p = BELROTIA.Common.General.MD5(location_id);
            if (p_extraControl != "")
                extra_p = p_extraControl;

            string p = BELROTIA.Common.General.MD5("");
            if (company != "")
                p = BELROTIA.Common.General.MD5(company + ":" + scd_code);

            if (!site_url.EndsWith("/") && !site_url.EndsWith("\\"))
                site_url = site_url + "/";

            return site_url + "API/obtainrelais.php?location_id=" + BELROTIA.Common.General.MD5(location_id) + "&extra_p=" + extra_p + "&p=" + p + "&v_exe=" + v_exe + "&v=" + local_version_info;
        }

        /// <summary>
        /// The lock-status, lock and unlock URLs all carry only p, v_exe and v, and differ only by
        /// endpoint.
        /// </summary>
        public static string GetIsLockModulesEnabledURL(string v_exe)
        {
            if (!site_url.EndsWith("/") && !site_url.EndsWith("\\"))
                site_url = site_url + "/";

            string p = BELROTIA.Common.General.MD5("");
            if (company != "")
                p = BELROTIA.Common.General.MD5(company_linked + ":" + scd_code);

            return site_url + "API/apiIsLockModulesEnabled.php?p=" + p + "&v_exe=" + v_exe+"&v=" + local_version_info;    
        }

        public static string GetLockModuleURL(string v_exe)
        {
            if (!site_url.EndsWith("/") && !site_url.EndsWith("\\"))
                site_url = site_url + "/";

            string p = BELROTIA.Common.General.MD5("");
            if (company != "")
                p = BELROTIA.Common.General.MD5(company_linked + ":" + scd_code);

            return site_url + "API/apiLockModule.php?p=" + p + "&v_exe=" + v_exe + "&v=" + local_version_info;
        }

        public static string GetUnlockModuleURL(string v_exe)
        {
            if (!site_url.EndsWith("/") && !site_url.EndsWith("\\"))
                site_url = site_url + "/";

            string p = BELROTIA.Common.General.MD5("");
            if (company != "")
                p = BELROTIA.Common.General.MD5(company_linked + ":" + scd_code);

            return site_url + "API/apiUnlockModule.php?p=" + p + "&v_exe=" + v_exe + "&v=" + local_version_info;
        }

        /// <summary>
        /// Example: 1 minute and 30 seconds gives (60 + 30) * 1000 = 90,000 ms. The product is
        /// computed as int before it becomes a double.
        /// </summary>
        public static double GetLogs_Timeinterval_Milliseconds()
        {
            return (timeinterval_logs_minutes * 60 + timeinterval_logs_seconds) * 1000;
        }

        public static double GetDoorOpen_Timeinterval_Milliseconds()
        {
            // Zero hours gives 0 ms; 2 hours gives 7,200,000 ms.
            return (timeinterval_dooropen_hours * 60 * 60) * 1000;
        }

        public static double GetSettings_Timeinterval_Milliseconds()
        {
            // Zero is rewritten to 12 in the shared field, so later calls see 12. Twelve hours
            // gives 43,200,000 ms.
            if (timeinterval_settings_hours == 0)
            {
                timeinterval_settings_hours = 12;
            }

            return (timeinterval_settings_hours * 60 * 60) * 1000;
        }

        /// <summary>
        /// Returns the time until the next synch on a daily grid that starts at the hour and minute
        /// of timeinterval_synch_startat today and repeats every interval. The loop moves the grid
        /// point toward now by whole intervals from either side until it is within one interval of
        /// now. Example with 2 hours, start 08:30 and now 13:10: 08:30 steps to 10:30 and then
        /// 12:30, which is 40 minutes back, so the loop stops. The next point, 14:30, is 80 minutes
        /// away, giving 4,800,000 ms.
        /// </summary>
        public static double GetSynch_Timeinterval_Milliseconds()
        {
            if (timeinterval_synch_hours == 0)
            {
                // Zero, including a failed parse, becomes 12 hours and is stored back into the
                // field.
                timeinterval_synch_hours = 12;
            }

            int timeinterval_synch_hours_min = timeinterval_synch_hours;            

            // Positive values are hours turned into minutes. Negative values are minutes with the
            // sign removed, so -30 gives a 30-minute grid.
            if (timeinterval_synch_hours > 0)
            {
                timeinterval_synch_hours_min = timeinterval_synch_hours * 60; //to minutes
            }
            else{
                timeinterval_synch_hours_min = -1 * timeinterval_synch_hours;
            }

            string s = "";

            DateTime synch_startat_time = timeinterval_synch_startat;
            // Rebuilds the anchor on today's date, so a start time parsed on another day still
            // applies today.
            DateTime next_synch = DateTime.Now.Date;
            next_synch = next_synch.AddMinutes(synch_startat_time.Minute);
            next_synch = next_synch.AddHours(synch_startat_time.Hour);

            DateTime now = DateTime.Now;
            double minutesToStart = 0;
            bool nextFound = false;

            while (true)
            {
                // The anchor is in the future, so step back by intervals until it is no more than
                // one interval ahead; that point is the next synch. Example with start 23:00, 2
                // hours and now 13:10: it steps to 21:00, 19:00, 17:00 and 15:00, which is 110
                // minutes ahead.
                if (next_synch > now)
                {
                    minutesToStart = next_synch.Subtract(now).TotalMinutes;

                    if (minutesToStart > timeinterval_synch_hours_min)
                    {
                        next_synch = next_synch.AddMinutes(-1 * timeinterval_synch_hours_min);
                        s = s + "Curr Synch Start Time:" + next_synch + "\n";
                    }
                    else
                    {
                        minutesToStart = next_synch.Subtract(now).TotalMinutes;
                        s = s + "Next Synch Start Time:" + now.AddMinutes(minutesToStart) + "\n";
                        nextFound = true;
                        break;
                    }

                }
                else if (next_synch < now)
                {
                    // The anchor is in the past, so step forward until it is no more than one
                    // interval behind. The next synch is one interval after it, added below.
                    minutesToStart = now.Subtract(next_synch).TotalMinutes;

                    if (minutesToStart > timeinterval_synch_hours_min)
                    {
                        next_synch = next_synch.AddMinutes(timeinterval_synch_hours_min);
                        s = s + "Curr Synch Start Time:" + next_synch + "\n";
                    }
                    else
                        break;
                }
            }

            // Reached only from the past-anchor branch, whose last point is at or before now.
            if (!nextFound)
            {
                next_synch = next_synch.AddMinutes(timeinterval_synch_hours_min);
                minutesToStart = next_synch.Subtract(now).TotalMinutes;
                s = s + "Next Synch Start Time:" + DateTime.Now.AddMinutes(minutesToStart) + "\n";
            }

            BELROTIA.Common.General.LogInFile(minutesToStart + " minutes until the enxt sync", false);
            // A wait that is not positive falls back to one full interval.
            if (minutesToStart > 0)
            {
                return (minutesToStart * 60) * 1000;
            }

            return (timeinterval_synch_hours_min * 60) * 1000;
        }

        #region Save/Get logs settings

        /// <summary>
        /// Parses the stored text with the current culture, matching the ToString in
        /// SaveLastSynchDeviceTime. A missing value comes back as error text, which fails to parse
        /// and gives DateTime.MinValue.
        /// </summary>
        public static DateTime GetLastSynchDeviceTime(string p_did)
        {
            string lastTime = GetRegValueForService("device_lastsynch_time_" + p_did, false);
            DateTime res = new DateTime(2000, 1, 1, 0, 0, 0);
            DateTime.TryParse(lastTime, out res);

            return res;
        }

        /// <summary>
        /// Written in the current culture's default format, which GetLastSynchDeviceTime reads back
        /// under the same culture.
        /// </summary>
        public static void SaveLastSynchDeviceTime(string p_did, DateTime p_lastTime)
        {
            SaveRegValueForService("device_lastsynch_time_" + p_did, p_lastTime.ToString());
        }


        /// <summary>
        /// Writes the counter unencrypted to the root key, where ReadSettings reads it with
        /// int.TryParse.
        /// </summary>
        public static void SaveAutoUpdateCounter()
        {
            SaveRegValue("autoupdate_counter", autoupdate_counter.ToString());
        }
        public static void SaveLastAutoUpdateTime()
        {
            // Uses the fixed format that ReadSettings parses.
            SaveRegValue("autoupdate_lastdate", autoupdate_lastdate.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        /// <summary>
        /// Returns either the stored text or, when the value is missing, the "ERROR - " text from
        /// GetRegValueForService, so callers must tell the two apart.
        /// </summary>
        public static string GetLastSynchDeviceResult(string p_did)
        {
            return GetRegValueForService("device_lastsynch_result_" + p_did, false);
        }


        public static void SaveLastSynchDeviceResult(string p_did, string last_result)
        {
            SaveRegValueForService("device_lastsynch_result_" + p_did, last_result);
        }       
        

        /// <summary>
        /// Stores the time as seconds since the Unix epoch, plus a readable copy under the same
        /// name with "_fmt" added. Example: 90 gives a copy ending in "00:01:30". Only the second
        /// write is wrapped in a try, so a failure in the first still throws.
        /// </summary>
        public static void SaveLastLogTimeFromDevice(string p_did, int p_lastTime)
        {
            SaveRegValueForService("device_lastlog_time_" + p_did, p_lastTime.ToString());

            try
            {
                System.DateTime currCSTime = new System.DateTime(1970, 1, 1).AddSeconds(p_lastTime);
                string itime_fmt = currCSTime.ToString("yyyy-MM-dd HH:mm:ss");

                SaveRegValueForService("device_lastlog_time_" + p_did + "_fmt", itime_fmt);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Saved as a signed int but read back as uint by GetLastEventIdFromDevice, so a negative
        /// value reads as 0.
        /// </summary>
        public static void SaveLastEventIdFromDevice(string p_did, int p_lastEventId)
        {
            SaveRegValueForService("device_last_log_eventid_" + p_did, p_lastEventId.ToString());
        }


        /// <summary>
        /// A null timestamp is stored as an empty string, because a registry value cannot be null.
        /// </summary>
        public static void SaveLastClearLogPeriodeTime(string p_did, string timestamp)
        {
            SaveRegValueForService("device_lastclearlog_time_" + p_did, timestamp != null ? timestamp : "");
        }

        /// <summary>
        /// Turns the error text from GetRegValueForService into an empty string. Callers therefore
        /// get "" both for a missing value and for a saved empty one.
        /// </summary>
        public static string GetDeviceLastClearLogPeriodeTime(string p_did)
        {
            string lastTime =  GetRegValueForService("device_lastclearlog_time_" + p_did, false);
            if (lastTime.StartsWith("ERROR"))
            {
                return "";
            }

            return lastTime;
        }

        public static string GetDeviceLastOpenTime(string p_did)
        {
            // This getter and the two below it return the stored text, or the "ERROR - " text,
            // unchanged.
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


        /// <summary>
        /// A missing or unparsable value, error text included, gives 0.
        /// </summary>
        public static int GetLastLogTimeFromDevice(string p_did)
        {
            string lastTime = GetRegValueForService("device_lastlog_time_" + p_did, false);
            int res = 0;
            int.TryParse(lastTime, out res);

            return res;
        }


        public static uint GetLastEventIdFromDevice(string p_did)
        {
            string lastEventId = GetRegValueForService("device_last_log_eventid_" + p_did, false);
            uint res = 0;
            uint.TryParse(lastEventId, out res);

            return res;
        }

        #endregion


        #region "Clean Logs"

       
        /// <summary>
        /// Records the current local time in the fixed format that ReadSettings parses into
        /// delete_logs_lastdate.
        /// </summary>
        public static void SaveDeleteLogsLastDate()
        {
            SaveRegValue("delete_logs_lastdate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }
               

        #endregion

        #region Save/Get Versions Info
        public static void SaveSCDVersionInfo()
        {
            // Encrypted before SaveRegValue, which stores text as given, so that ReadSettings can
            // decrypt it.
            SaveRegValue("scd_version_info", BELROTIA.Common.General.Encrypt(scd_version_info, true));
        }

        /// <summary>
        /// Does the same write as SaveRegValue would, but logs failures under its own name.
        /// </summary>
        public static void SaveLocalVersionInfo()
        {
            RegistryKey hk = null;
            RegistryKey k = null;

            try
            {
                hk = Registry.LocalMachine;
                k = hk.OpenSubKey(APP_ROOT_KEY, true);

                if (k == null)
                {
                    k = hk.CreateSubKey(APP_ROOT_KEY, RegistryKeyPermissionCheck.ReadWriteSubTree);
                }

                k.SetValue("local_version_info", BELROTIA.Common.General.Encrypt(local_version_info, true));
            }
            catch (Exception ex)
            { BELROTIA.Common.General.LogError("SaveLocalVersionInfo", ex); }

            if (k != null)
            {
                k.Close();
            }
        }

        /// <summary>
        /// The short form keeps the first two '#' fields. Example: "A#B#C" gives "A#B". Text with
        /// no '#' comes back whole, and an empty value gives "".
        /// </summary>
        public static string GetUpdateVersionInfo(bool shortForm)
        {
            if (shortForm)
            {
                if (update_version_info != "")
                {
                    string[] spl = update_version_info.Split('#');
                    if (spl.Length > 1)
                        return spl[0] + "#" + spl[1];
                    else
                        return update_version_info;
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

        /// <summary>
        /// Returns the third '#' field, or "" when there are fewer than three.
        /// </summary>
        public static string GetUpdateLink()
        {
            string[] spl = update_version_info.Split('#');
            if (spl.Length > 2)           
                return spl[2];            
            else
                return "";            
        }
        #endregion

        #region AUTO UPDATE
        /// <summary>
        /// Returns 1 when new_version is newer or either side is empty, 0 when both are equal
        /// ignoring case and surrounding spaces, and -1 otherwise. Parts are compared as integers
        /// from the left, and missing or non-numeric parts count as 0. Example: "2.3.1" against
        /// "2.4" gives 1 at the second part. Versions that differ only in text, such as "1.0" and
        /// "1.0.0", get -1, because the loop finds no difference.
        /// </summary>
        public static int compareVersions(string curr_version, string new_version)
        {
            General.LogInFile("curr_version = " + curr_version, false);
            General.LogInFile("new_version = " + new_version, false);

            if (String.IsNullOrEmpty(curr_version) || String.IsNullOrEmpty(new_version))
            {
                General.LogInFile("compareVersions: TRUE | string.IsNullOrEmpty(curr_version) || string.IsNullOrEmpty(new_version)", false);
                return 1;
            }

            if (curr_version.ToLower().Trim() == new_version.ToLower().Trim())
            {
                General.LogInFile("compareVersions: FALSE | curr_version.ToLower().Trim() == new_version.ToLower().Trim()", false);
                return 0;
            }


            string[] oldParts = curr_version.ToLower().Trim().Split('.');
            string[] newParts = new_version.ToLower().Trim().Split('.');

            int v;
            int.TryParse(oldParts[0], out v);
            // Example: "2,5" has no dot, and "2,5" does not parse as an int, so v is 0 and the
            // text is split on commas into 2 and 5. A plain "0" also goes through the comma split,
            // which leaves it unchanged.
            if (oldParts.Length == 1 && v == 0)
            {
                //if there is no dot - trying for comma
                General.LogInFile("Using , as Split for curr_version", false);
                oldParts = curr_version.ToLower().Trim().Split(',');
            }

            int.TryParse(newParts[0], out v);
            if (newParts.Length == 1 && v == 0)
            {
                //if there is no dot - trying for comma
                General.LogInFile("Using , as Split for new_version", false);
                newParts = new_version.ToLower().Trim().Split(',');
            }

            // Runs to the longer list, so extra parts on one side are compared against 0.
            int cnt = oldParts.Length > newParts.Length ? oldParts.Length : newParts.Length;
            for (int i = 0; i < cnt; i++)
            {
                int new_vn = 0;
                int curr_vn = 0;

                if (i < newParts.Length)
                {
                    int.TryParse(newParts[i], out new_vn);
                }

                if (i < oldParts.Length)
                {
                    int.TryParse(oldParts[i], out curr_vn);
                }

                if (new_vn > curr_vn)
                {
                    General.LogInFile("compareVersions: TRUE | v[" + i + "] new_vn > curr_vn", false);
                    return 1;
                }

                if (new_vn < curr_vn)
                {
                    General.LogInFile("compareVersions: FALSE | v[" + i + "] new_vn < curr_vn", false);
                    return -1;
                }


            }

            General.LogInFile("compareVersions: FALSE | Should not be here", false);
            return -1;
        }

        /// <summary>
        /// Compares the '#' fields of update_version_info with local_version_info after removing
        /// every 'R' from the version field. Equal versions fall back to the dd.MM.yyyy date field
        /// and report true only for a later upload date; different versions go to compareVersions.
        /// Any exception, such as a missing date field, gives false. Example: an empty local
        /// version against "R5#..." compares "" with "5", and compareVersions returns 1, so an
        /// update is reported.
        /// </summary>
        public static bool NewUpdateAvailable()
        {
            try
            {
                General.LogInFile("Compare versions:[" + local_version_info + "] vs [" + update_version_info + "]", false);

                if (string.IsNullOrEmpty(update_version_info))
                {
                    General.LogInFile("OK_NOT", false);
                    return false;
                }

                string[] new_parts = update_version_info.Split('#');
                string[] old_parts = local_version_info.Split('#');

                new_parts[0] = new_parts[0].Replace("R", "").Trim();
                old_parts[0] = old_parts[0].Replace("R", "").Trim();

                if (new_parts[0] == old_parts[0])
                {
                    // ParseExact with a null provider uses the current culture. A date in another
                    // form throws, and the method returns false.
                    DateTime uploaded_dt = DateTime.ParseExact(new_parts[1], "dd.MM.yyyy", null);
                    DateTime local_dt = DateTime.ParseExact(old_parts[1], "dd.MM.yyyy", null);

                    if (uploaded_dt > local_dt)
                    {                        
                        General.LogInFile("OK_1", false);
                        return true;
                    }
                }
                else
                {
                    // The installed version goes first, matching the parameter order of
                    // compareVersions.
                    if (AppSettings.compareVersions(old_parts[0], new_parts[0]) > 0)
                    {                        
                        return true;
                    }
                }
            }
            catch
            {
            }

            General.LogInFile("FALSE", false);
            return false;
        }
        #endregion

    }
}
