using BELROTIA.Common;
using Microsoft.Win32;
using System;

namespace BELROTIA
{
    /// <summary>
    /// Snapshot of one background service, with its instance, company and location read from its
    /// registry key under HKLM.
    /// </summary>
    public class ServiceInfo
    {
        private string ServiceName;
        private string ServiceNameFriendly;
        private string InstanceName;
        private string CompanyLinked;
        private int LocationId;
        private string Status;
        private int Started;

        public ServiceInfo(string ServiceName)
        {
            this.ServiceName = ServiceName;
            // Assumes the name starts with SERVICES_PREFIX; a shorter name makes Substring throw.
            this.ServiceNameFriendly = ServiceName.Substring(AppSettings.SERVICES_PREFIX.Length);

            string local_path = AppSettings.APP_ROOT_KEY_BASE + "\\" + ServiceName;

            // A missing key leaves instance, company and location unset and Status null.
            using (RegistryKey local_key = Registry.LocalMachine.OpenSubKey(local_path))
            {
                if (local_key == null)
                {
                    
                }
                else
                {
                    foreach (string value_name in local_key.GetValueNames())
                    {
                        // Matches any value name containing the text, not only an exact name, so
                        // several matching values mean the last one read wins.
                        if (value_name.LastIndexOf("company_linked") > -1)
                        {
                            this.CompanyLinked = General.Decrypt(local_key.GetValue(value_name).ToString(),true);
                        }

                        if (value_name.LastIndexOf("location_id") > -1)
                        {
                            // Throws if the decrypted text is not an integer, which aborts the
                            // constructor.
                            this.LocationId = int.Parse(General.Decrypt(local_key.GetValue(value_name).ToString(), true));
                        }

                        if (value_name.LastIndexOf("instance_name") > -1)
                        {
                            this.InstanceName = General.Decrypt(local_key.GetValue(value_name).ToString(), true);
                        }

                        // Status is only read inside the loop, so a key with no values leaves it
                        // null and Started at 0.
                        this.Status = ServiceGetStatus(ServiceName);
                        this.Started = ServiceGetStarted(this.Status);
                    }
                }
                
            }
        }
        private string ServiceGetStatus(string ServiceName)
        {
            return ServiceTools.ServiceInstaller.GetServiceStatus(ServiceName).ToString();
        }

        private int ServiceGetStarted(string Status)
        {
            // Any status other than "Started" counts as not running.
            if (Status == "Started")
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }

        public int GetLocationId()
        {
            return this.LocationId;
        }

        public string GetCompanyLinked()
        {
            return this.CompanyLinked;
        }

        public string GetServiceName()
        {
            return this.ServiceName;
        }

        public string GetInstanceName()
        {
            return this.InstanceName;
        }

        public string GetServiceNameFriendly()
        {
            return this.ServiceNameFriendly;
        }

        public string GetStatus()
        {
            return this.Status;
        }

        /// <summary>
        /// Queries the service again, unlike GetStatus, which returns the value cached at
        /// construction.
        /// </summary>
        public string GetStatusActual()
        {
            return ServiceTools.ServiceInstaller.GetServiceStatus(ServiceName).ToString();
        }

        public string Start()
        {
            return ServiceTools.ServiceInstaller.StartService(ServiceName).ToString();
        }

        public string Stop()
        {
            return ServiceTools.ServiceInstaller.StopService(ServiceName).ToString();
        }
    }
}
