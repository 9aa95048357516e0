using BELROTIA.Common;
using Microsoft.Win32;
using System;
using System.IO;
using Xunit;

namespace BELROTIA.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartWithAnInstanceOpensTheInstancesKey()
        {
            string app = Support.CopyProgram(), registry = Support.NewFolder();
            // The emulated registry is a folder tree with lower-case names, while the log shows
            // the key with its original casing.
            string instanceKey = Path.Combine(registry, "LocalMachine", "software", "sydedor international", "scd b");

            // The fourth argument is the instance name; wait until its key exists and the log
            // holds "registryKey:".
            Support.Run(app, registry, Support.NewFolder(), "BELROTIA.exe", new[] { "", "", "", "B" }, () => Directory.Exists(instanceKey) && Support.ReadLog(app).Contains("registryKey:"));

            Assert.True(Directory.Exists(instanceKey));
            Assert.Contains("APP_ROOT_KEY:Software\\SydeDor International\\SCD B", Support.ReadLog(app));
        }

        [Fact]
        public void ThePickerMakesTheChosenLineTheInstance()
        {
            AppSettings.instance_name = "";
            // With no instance name set, the picker preselects default_instance_name before it is
            // shown.
            AppSettings.default_instance_name = "A";
            using (frm_Startup picker = new frm_Startup(new[] { "A", "B" }))
            {
                Assert.Equal("A", picker.lst_Instances.SelectedItem);
                picker.Show();
                picker.lst_Instances.SelectedItem = "B";
                picker.btn_OK.PerformClick();
                Assert.Equal("B", AppSettings.instance_name);
            }
        }

        [Fact]
        public void SaveStoresTheSiteSettingsEncryptedAndTheNextStartShowsThem()
        {
            string key = Support.UseNewRootKey();
            using (frm_Main main = new frm_Main())
            {
                main.Show();
                main.txt_SiteUrl.Text = "http://127.0.0.1:1/";
                main.txt_Company.Text = "acme";
                main.txt_ScdCode.Text = "X1";
                main.btn_Save.PerformClick();
            }
            // The raw value must not be the plain company name, yet it must decrypt to it.
            string stored = (string)Registry.LocalMachine.OpenSubKey(key).GetValue("company");
            Assert.NotEqual("acme", stored);
            Assert.Equal("acme", General.Decrypt(stored));

            // Clear the in-memory settings, so the second form can only show the values it loads
            // from the registry.
            AppSettings.site_url = AppSettings.company = AppSettings.scd_code = "";
            using (frm_Main main = new frm_Main())
            {
                main.Show();
                Assert.Equal("http://127.0.0.1:1/", main.txt_SiteUrl.Text);
                Assert.Equal("acme", main.txt_Company.Text);
                Assert.Equal("X1", main.txt_ScdCode.Text);
            }
        }

        [Fact]
        public void EncryptDecryptRoundTripAndUndecryptableText()
        {
            Assert.Equal("acme:5", General.Decrypt(General.Encrypt("acme:5")));
            Assert.Equal("", General.Decrypt(General.Encrypt("")));
            // Empty text, text that is not base64, and base64 that does not decrypt all give ""
            // instead of throwing.
            Assert.Equal("", General.Decrypt(""));
            Assert.Equal("", General.Decrypt("not base64!"));
            // Eight bytes are valid base64 input but no valid ciphertext.
            Assert.Equal("", General.Decrypt(Convert.ToBase64String(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 })));
        }

        [Fact]
        public void MD5IsTheLowerCaseHexThatWebRequestMineHolds()
        {
            // The hash is 32 lower-case hex digits with no separators.
            Assert.Equal("1e3fc2e7d57cd3950899ce1cb039582b", General.MD5("userInfoBatch"));
        }

        [Fact]
        public void ReadSettingsServiceTakesTheKeyOfTheLocationAndCompany()
        {
            string company = Support.Unique();
            Support.UseNewRootKey();
            // Two service keys share the company. Only location_id picks the one whose name and
            // intervals are used. "6h@08:30" splits into 6 hours and an 08:30 start time.
            Support.SetKey(Support.BASE_KEY + "\\BELROTIA " + company + "a", "location_id", "5", "company_linked", company, "timeinterval_logsM", "7m", "timeinterval_synch", "6h@08:30");
            Support.SetKey(Support.BASE_KEY + "\\BELROTIA " + company + "b", "location_id", "6", "company_linked", company, "timeinterval_logsM", "9m", "timeinterval_synch", "2h");
            AppSettings.location_id = "5";
            AppSettings.company_linked = company;

            AppSettings.ReadSettingsService();

            // The service name is compared ignoring case, because the emulated registry stores key
            // names in lower case.
            Assert.Equal("belrotia " + company + "a", AppSettings.service_name, ignoreCase: true);
            Assert.Equal("7m", AppSettings.timeinterval_logsM);
            Assert.Equal(6, AppSettings.timeinterval_synch_hours);
            Assert.Equal(new TimeSpan(8, 30, 0), AppSettings.timeinterval_synch_startat.TimeOfDay);
        }

        [Fact]
        public void ReadSettingsServiceReadsTheSynchSettingsOfTheRootKeyWhenItsOwnAreEmpty()
        {
            string company = Support.Unique();
            string rootKey = Support.UseNewRootKey();
            // The service key's own timeinterval_synch is empty, so it and total_sync_enabled come
            // from the root key. "3h" gives 3 hours.
            Support.SetKey(rootKey, "timeinterval_synch", "3h", "total_sync_enabled", "1");
            Support.SetKey(Support.BASE_KEY + "\\BELROTIA " + company, "location_id", "5", "company_linked", company, "timeinterval_synch", "");
            AppSettings.location_id = "5";
            AppSettings.company_linked = company;

            AppSettings.ReadSettingsService();

            Assert.Equal("3h", AppSettings.timeinterval_synch);
            Assert.Equal("1", AppSettings.total_sync_enabled);
            Assert.Equal(3, AppSettings.timeinterval_synch_hours);
        }
    }
}
