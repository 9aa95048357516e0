using BELROTIA.Common;
using Microsoft.Win32;
using Xunit;

namespace BELROTIA.Tests
{
    public class SettingsJobTests
    {
        const string SCD_KEY = Support.BASE_KEY + "\\SCD";

        [Fact]
        public void SettingsRunSavesTheServersSettingsEncrypted()
        {
            using (Server server = new Server("all_modules.txt", "<timeinterval_settings>6h</timeinterval_settings><clear_logs_periode>24</clear_logs_periode><update_version_info>5.3#01.02.2026#http://127.0.0.1/pkg.zip</update_version_info><site_url>http://elsewhere/</site_url>"))
            {
                string app = Support.CopyProgram(), registry = Support.SiteRegistry(server);

                Support.RunProgram(app, registry, Support.NewFolder(), "/settings", "5", "acme");

                // The raw registry value must differ from the plain "6h", so the setting is stored
                // encrypted; ReadSettings below gets it back as plain text.
                Assert.NotEqual("6h", Support.ReadKey(registry, SCD_KEY)["timeinterval_settings"]);
                // Point AppSettings at the key the run wrote, so ReadSettings reads what was saved
                // and not the test's own root key.
                AppSettings.APP_ROOT_KEY = Support.LoadKey(registry, SCD_KEY);
                AppSettings.ReadSettings();
                Assert.Equal("6h", AppSettings.timeinterval_settings);
                Assert.Equal("24", AppSettings.clear_logs_periode);
                Assert.Equal("5.3#01.02.2026#http://127.0.0.1/pkg.zip", AppSettings.update_version_info);
                Assert.Equal(server.Url, AppSettings.site_url);
                Assert.Contains("CallWebUrl GET " + server.Url + "API/getsettingsMULTI.php", Support.ReadLog(app));
            }
        }

        [Fact]
        public void AnUnreachableServerSavesNothing()
        {
            string key = Support.UseNewRootKey();
            // A closed port makes the request fail, so the status text and the absent location_id
            // below show that a failed read writes nothing.
            Support.SetKey(key, "site_url", "http://127.0.0.1:" + Support.ClosedPort() + "/");
            AppSettings.location_id = "5";
            using (frm_Main main = new frm_Main())
            {
                main.Show();
                main.ReadSettingsFromServer();
                Assert.Equal("Read settings: the server could not be reached.", main.lbl_Status.Text);
            }
            Assert.Null(Registry.LocalMachine.OpenSubKey(key).GetValue("location_id"));
        }

        [Fact]
        public void ReadSettingsDerivesTheIntervals()
        {
            string key = Support.UseNewRootKey();
            Support.SetKey(key, "timeinterval_settings", "6h");
            // "0m" is read as 1 minute, not 0.
            AppSettings.timeinterval_logsM = "0m";
            AppSettings.ReadSettings();
            Assert.Equal(1, AppSettings.timeinterval_logs_minutes);
            Assert.Equal(6, AppSettings.timeinterval_settings_hours);
            // With no timeinterval_clearlogs stored, "22-06" is used and split into start 22 and
            // end 6.
            Assert.Equal("22-06", AppSettings.timeinterval_clearlogs);
            Assert.Equal(22, AppSettings.start_ClearLogsInterval);
            Assert.Equal(6, AppSettings.end_ClearLogsInterval);

            // A stored "20-05" replaces that default and gives start 20 and end 5.
            Support.SetKey(key, "timeinterval_clearlogs", "20-05");
            AppSettings.timeinterval_logsM = "5m";
            AppSettings.ReadSettings();
            Assert.Equal(5, AppSettings.timeinterval_logs_minutes);
            Assert.Equal(20, AppSettings.start_ClearLogsInterval);
            Assert.Equal(5, AppSettings.end_ClearLogsInterval);
        }
    }
}
