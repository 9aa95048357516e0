/*
 * Stops running processes whose names start with "lorritor" and stops or starts Windows services
 * named by registry subkeys under HKEY_LOCAL_MACHINE. It also posts hashed company names to a
 * server URL read from the same registry area. The stop, start and send methods each rebuild
 * AppSettings.APP_ROOT_KEY_BASE and enumerate the subkeys of that key, picking those whose names
 * contain SERVICES_PREFIX_MAIN. Every step reports success as a bool instead of throwing and
 * writes its progress through log to the shared static logFileName. Lines logged before
 * logFilenameSet is called land in a file named by the prefix alone.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Windows.Forms;

namespace BELROTIA.Common
{
    public class cls_Update
    {
        /// <summary>
        /// Set once, when the class is first used: the startup folder, "/Logs/", the date of that
        /// moment as yyyy-MM-dd, then a fixed suffix. A run that passes midnight keeps the first
        /// day's name, and logFilenameSet appends to it.
        /// </summary>
        private static string logFileName = (Application.StartupPath + "/Logs/" + DateTime.Now.ToString("yyyy-MM-dd") + "-LORRITOR-SCD_Update_");

        /*************/
        /*           */
        /*   STOP    */
        /*           */
        /*************/

        public static bool stopProcesses(string except)
        {
            // Kills each process whose lowercased name starts with "lorritor", except the one
            // named by except. The first kill that throws returns false at once and leaves the
            // rest of the list untouched.
            log("in stopProcesses()");
            try
            {
                string processName;
                foreach (Process theprocess in System.Diagnostics.Process.GetProcesses())
                {
                    processName = theprocess.ProcessName.ToLower();
                    // The name is lowercased before comparing, so except only spares a process
                    // when it is given in lowercase and without the ".exe" extension.
                    if (processName.StartsWith("lorritor") && processName != except)
                    {
                        try
                        {
                            // Kill only asks the process to end and does not wait for it to exit,
                            // so a true result does not mean the processes are already gone.
                            theprocess.Kill();
                            log("killed process " + theprocess.ProcessName + " PID " + theprocess.Id.ToString());
                        }
                        catch(Exception ex2)
                        {
                            log("ERROR theprocess.Kill() Exception for process " + theprocess.ProcessName + " : " + ex2.Message);
                            return false;
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                log("Unexpected Exception " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Stops each running service listed under the root key, then one fixed service that is not
        /// in the registry. A service that fails to stop returns false and leaves the services
        /// after it running.
        /// </summary>
        public static bool stopServices()
        {
            log("in stopServices()");
            try
            {
                // Rebuilt from the first 30 characters of APP_ROOT_KEY on every call; an
                // APP_ROOT_KEY shorter than that throws and the method returns false.
                AppSettings.APP_ROOT_KEY_BASE = AppSettings.APP_ROOT_KEY.Substring(0, 30);

                string result;

                string firstKey = AppSettings.APP_ROOT_KEY_BASE;
                using (RegistryKey componentsKey = Registry.LocalMachine.OpenSubKey(firstKey))
                {
                    if (componentsKey != null)
                    {
                        //go through all keys that start with SERVICES_PREFIX_MAIN
                        foreach (string thisKey in componentsKey.GetSubKeyNames())
                        {
                            // LastIndexOf above -1 matches the prefix anywhere in the subkey name,
                            // ignoring case, not just at its start.
                            if (thisKey.LastIndexOf(AppSettings.SERVICES_PREFIX_MAIN, StringComparison.OrdinalIgnoreCase) > -1)
                            {
                                using (RegistryKey currentKey = Registry.LocalMachine.OpenSubKey(firstKey + @"\" + thisKey))
                                {
                                    ServiceInfo si = new ServiceInfo(thisKey);
                                    if (si.GetStatus() != "Stopped")
                                    {
                                        result = si.Stop();

                                        // Success is judged only by the result text starting with
                                        // "Service '". A result shorter than nine characters makes
                                        // Substring throw, and the outer catch returns false.
                                        string part1 = result.Substring(0, 9);
                                        if (part1 == "Service '")
                                        {
                                            log("stopped service " + si.GetServiceName());
                                        }
                                        else
                                        {
                                            log("ERROR si.Stop() for service " + si.GetServiceName() + " : " + result);
                                            return false;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                //aditional services outside the registry 
                try
                {
                    // Stopping this service is best effort: any error, such as the service not
                    // being installed, is only logged and the method still returns true.
                    String serviceName = "IdentySoft Service Monitor";
                    using (ServiceController service = new ServiceController())
                    {
                        service.ServiceName = serviceName;
                        if (service.Status != ServiceControllerStatus.Stopped)
                        {
                            service.Stop();
                            log("stopped service " + serviceName);
                        }
                    }
                }
                catch (Exception e)
                {
                    log(e.Message);
                }

                return true;
            }
            catch (Exception ex)
            {
                log("Unexpected Exception " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Collects the distinct decrypted company names from the registry, together with the site
        /// URL stored under the "SCD" subkey. It then POSTs them as JSON to
        /// site_url/api/methodName/major/minor/build. It returns true only when the reply body
        /// starts with "Array".
        /// </summary>
        public static bool sendMessageToServer(string methodName)
        {
            // methodName = "SendUpdateBegin"
            // methodName = "SendUpdateEnd"

            log("in sendMessageToServer()");
            try
            {
                string site_url = "";
                List<string> companyNamesList = new List<string>();
                List<string> jsonList = new List<string>();
                Random rnd = new Random();

                AppSettings.APP_ROOT_KEY_BASE = AppSettings.APP_ROOT_KEY.Substring(0, 30);

                string firstKey = AppSettings.APP_ROOT_KEY_BASE;
                using (RegistryKey componentsKey = Registry.LocalMachine.OpenSubKey(firstKey))
                {
                    if (componentsKey != null)
                    {
                        //go through all keys that start with SERVICES_PREFIX_MAIN
                        foreach (string thisKey in componentsKey.GetSubKeyNames())
                        {
                            // Prefix subkeys supply company_linked; a subkey with that value
                            // missing makes GetValue return null, so ToString throws and the
                            // method returns false.
                            if (thisKey.LastIndexOf(AppSettings.SERVICES_PREFIX_MAIN, StringComparison.OrdinalIgnoreCase) > -1)
                            {

                                // get company
                                using (RegistryKey currentKey = Registry.LocalMachine.OpenSubKey(firstKey + @"\" + thisKey))
                                {
                                    string company = General.Decrypt(currentKey.GetValue("company_linked").ToString(), true);
                                    if (!companyNamesList.Contains(company))
                                    {
                                        companyNamesList.Add(company);
                                    }
                                }

                            }
                            else
                            {
                                // Only the subkey named exactly "SCD" (ignoring case) supplies
                                // site_url and a further company name. If several names qualify,
                                // the last one read sets the URL.
                                if (thisKey.Equals("SCD", StringComparison.OrdinalIgnoreCase))
                                {
                                    // get site url
                                    using (RegistryKey currentKey = Registry.LocalMachine.OpenSubKey(firstKey + @"\" + thisKey))
                                    {

                                        //get & set company
                                        string company = General.Decrypt(currentKey.GetValue("company").ToString(), true);
                                        if (!companyNamesList.Contains(company))
                                        {
                                            companyNamesList.Add(company);
                                        }

                                        // get & set site url
                                        site_url = General.Decrypt(currentKey.GetValue("site_url").ToString(), true);
                                    }
                                }
                            }
                        }

                        // if at least one to send...
                        if (companyNamesList.Count > 0)
                        {
                            //jsonify each to be sent
                            string companyNamesString = "";
                            int randomNumber;
                            foreach (string companyName in companyNamesList)
                            {
                                companyNamesString += companyName + ", ";

                                var dictionary = new Dictionary<string, string>();

                                // company pt ccmce
                                dictionary["c"] = General.MD5(companyName);

                                // generate random number and set s
                                randomNumber = rnd.Next(1, 1000);
                                // rnd.Next(1, 1000) yields 1 to 999. For 250 this gives s as the
                                // MD5 of "750" followed by "250", so the two parts add up to 1000.
                                dictionary["s"] = General.MD5((1000 - randomNumber).ToString()) + randomNumber.ToString();

                                //add to list to be sent as json array
                                jsonList.Add(JsonConvert.SerializeObject(dictionary));
                            }

                            // jsonify companynames
                            string companyNamesJson = JsonConvert.SerializeObject(jsonList);

                            if (site_url != "")
                            {
                                // Adds a separator so that "api/" is not glued onto the last path
                                // segment.
                                if (!site_url.EndsWith("/") && !site_url.EndsWith(@"\"))
                                {
                                    site_url += @"/";
                                }

                                var version = Assembly.GetCallingAssembly().GetName().Version.ToString().Split(new string[] { "." }, StringSplitOptions.None);

                                site_url += "api/" + methodName + "/" + version[0] + "/" + version[1] + "/" + version[2];

                                // Set the Security Protocol to 1.2
                                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                                // The TLS 1.2 setting above is process-wide, so later requests in
                                // this process, including those made through WebRequestMine, use
                                // it too.
                                log("site_url = " + site_url);
                                log("companyNamesList = " + companyNamesString);
                                log("companyNamesJson = " + companyNamesJson);

                                // HttpWebRequest
                                HttpWebRequest httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(site_url);
                                httpWebRequest.ContentType = "application/json";
                                    httpWebRequest.Method = "POST";

                                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                                {
                                    streamWriter.Write(companyNamesJson);
                                    streamWriter.Flush();
                                    streamWriter.Close();
                                }

                                // A non-success HTTP status makes GetResponse throw a
                                // WebException, which ends in the outer catch and returns false.
                                HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                                string result;
                                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                                {
                                    result = streamReader.ReadToEnd();
                                }

                                // A reply shorter than five characters makes Substring throw,
                                // which also ends in a false return.
                                if (result.Substring(0, 5) == "Array")
                                {
                                    log("sendMessageToServer result = " + result);
                                    return true;
                                }
                                else
                                {
                                    log("ERROR sendMessageToServer() " + result);
                                    return false;
                                }

                            }
                        }
                    }
                }

                // Reached when the root key is missing, no company names were found, or no "SCD"
                // subkey supplied site_url.
                log("Unexpected ERROR");
                return false;
            }
            catch (Exception ex)
            {
                log("Unexpected Exception " + ex.Message);
                return false;
            }
        }

        /*************/
        /*           */
        /*   START   */
        /*           */
        /*************/

        public static bool startServices(bool onlyStartFirstOne)
        {
            // Starts each stopped service listed under the root key, checking the result text the
            // same way as stopServices. A failed start returns false at once, and services that
            // are already running are left alone.
            log("in startFirstService()");
            try
            {
                AppSettings.APP_ROOT_KEY_BASE = AppSettings.APP_ROOT_KEY.Substring(0, 30);

                string result;

                string firstKey = AppSettings.APP_ROOT_KEY_BASE;
                using (RegistryKey componentsKey = Registry.LocalMachine.OpenSubKey(firstKey))
                {
                    if (componentsKey != null)
                    {
                        //go through all keys that start with SERVICES_PREFIX_MAIN
                        foreach (string thisKey in componentsKey.GetSubKeyNames())
                        {
                            if (thisKey.LastIndexOf(AppSettings.SERVICES_PREFIX_MAIN, StringComparison.OrdinalIgnoreCase) > -1)
                            {
                                using (RegistryKey currentKey = Registry.LocalMachine.OpenSubKey(firstKey + @"\" + thisKey))
                                {
                                    ServiceInfo si = new ServiceInfo(thisKey);
                                    if (si.GetStatus() == "Stopped")
                                    {
                                        result = si.Start();

                                        string part1 = result.Substring(0, 9);
                                        if (part1 == "Service '")
                                        {
                                            log("started service " + si.GetServiceName());
                                        }
                                        else
                                        {
                                            log("ERROR si.Start() for service " + si.GetServiceName() + " : " + result);
                                            return false;
                                        }

                                        // The break happens only after a service has actually been
                                        // started. With onlyStartFirstOne set, that one service is
                                        // started and the method returns true.
                                        if (onlyStartFirstOne) { break; }
                                    }
                                }
                            }
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                log("Unexpected Exception " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Appends rather than replaces, so two calls join both suffixes onto the dated prefix.
        /// </summary>
        public static void logFilenameSet(string filename)
        {
            logFileName += filename;
        }

        public static void log(string text)
        {
            // A missing Logs folder or a locked file loses the line, so that the steps still return
            // false instead of throwing.
            try
            {
                // Each call opens, appends to and closes the file, adding a timestamp and a CRLF
                // to every line.
                File.AppendAllText(logFileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " : " + text + "\r\n");
            }
            catch { }
        }
    }
}
