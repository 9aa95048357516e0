extern alias Common;
using BELROTIA.Common;
using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using Xunit;
using CommonSettings = Common::BELROTIA.Common.AppSettings;

namespace BELROTIA.Tests
{
    public class HelpersTests
    {
        [Fact]
        public void ServiceInfoReadsItsKeyAndStartsAndStopsTheService()
        {
            // A unique name keeps runs from sharing a registry key.
            string name = "BELROTIA " + Support.Unique();
            Support.SetKey(Support.BASE_KEY + "\\" + name, "company_linked", "acme", "location_id", "5", "instance_name", "B");
            Support.UseNewRootKey();
            AppSettings.ReadSettings();

            ServiceInfo service = new ServiceInfo(name);

            // Substring(9) drops the 9 characters of "BELROTIA ".
            Assert.Equal(new object[] { "acme", 5, "B", name.Substring(9), "Stopped" }, new object[] { service.GetCompanyLinked(), service.GetLocationId(), service.GetInstanceName(), service.GetServiceNameFriendly(), service.GetStatus() });
            Assert.Equal("Service '" + name + "' started.", service.Start());
            Assert.Equal("Started", service.GetStatusActual());
            service.Stop();
            Assert.Equal("Stopped", service.GetStatusActual());
        }

        [Fact]
        public void DownloadFileSavesTheFileAndMovesBothBars()
        {
            byte[] package = new byte[50000];
            new Random(1).NextBytes(package);
            using (Server server = new Server("page.txt", "<p>page</p>"))
            {
                File.WriteAllBytes(Path.Combine(server.DataFolder, "pkg.zip"), package);
                string destination = Path.Combine(Support.NewFolder(), "pkg.zip");
                // With Tag "2#4", the total bar must end between 26 and 50, the second quarter of
                // its range.
                ProgressBar fileBar = new ProgressBar(), totalBar = new ProgressBar { Tag = "2#4" };

                Assert.True(new HTTP_DownloadFile(server.Url + "pkg.zip", fileBar, totalBar).DownloadFile(destination));
                Assert.Equal(package, File.ReadAllBytes(destination));
                Assert.Equal(100, fileBar.Value);
                Assert.InRange(totalBar.Value, 26, 50);

                // A missing file gives false rather than throwing.
                Assert.False(new HTTP_DownloadFile(server.Url + "missing.zip").DownloadFile(destination));

                HTTP_DownloadFile page = new HTTP_DownloadFile(server.Url + "page.txt");
                page.DownloadWebPage();
                // Each call appends to webPageString, so two calls give the page twice.
                page.DownloadWebPage();
                Assert.Equal("<p>page</p><p>page</p>", page.webPageString.ToString());
            }
        }

        [Fact]
        public void CallWebUrlGivesTheProcessorsValueOrMinusOneAfterTwoAttempts()
        {
            using (Server server = new Server("reply.txt", "abc\n"))
            {
                // The reply "abc\n" gives 3, so the trailing newline is gone before the processor
                // sees it.
                Assert.Equal(3, new WebRequestMine().CallWebUrl(server.Url + "reply.txt", response => response.Length));
            }
            int calls = 0;
            string url = "http://127.0.0.1:" + Support.ClosedPort() + "/API/x.php";
            // On a closed port the processor is never called and -1 comes back once the second
            // attempt has failed and been logged.
            Assert.Equal(-1, new WebRequestMine().CallWebUrl(url, response => ++calls));
            Assert.Equal(0, calls);
            Assert.Contains("CallWebUrl EXCEPTION nr. 2", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", DateTime.Now.ToString("yyyy-MM-dd") + ".log")));
        }

        [Fact]
        public void CompareVersionsComparesPartsAsNumbers()
        {
            // A missing part counts as lower: "2.1" is below "2.1.0".
            Assert.Equal(-1, AppSettings.compareVersions("2.1", "2.1.0"));
            // Surrounding spaces are ignored.
            Assert.Equal(0, AppSettings.compareVersions("2.1 ", "2.1"));
            // A comma separates parts like a dot, so 5 against 4 decides this.
            Assert.Equal(-1, AppSettings.compareVersions("2,1,5", "2.1.4"));
            Assert.Equal(1, AppSettings.compareVersions("2.1.4", "2,1,5"));
            // An empty or null version on either side gives 1.
            Assert.Equal(1, AppSettings.compareVersions("", "2.1"));
            Assert.Equal(1, AppSettings.compareVersions("2.1", null));
        }

        [Fact]
        public void NewUpdateAvailableDecidesSameNumbersByTheDate()
        {
            Func<string, string, bool> available = (local, update) =>
            {
                AppSettings.local_version_info = local;
                AppSettings.update_version_info = update;
                return AppSettings.NewUpdateAvailable();
            };
            // The leading "R" and the link are ignored; with equal numbers, the later dd.MM.yyyy
            // date wins.
            Assert.True(available("5.3#01.01.2026", "R5.3#01.02.2026#http://127.0.0.1/pkg.zip"));
            Assert.False(available("5.3#01.02.2026", "5.3#01.01.2026"));
            // A date in another format never counts as newer.
            Assert.False(available("5.3#01.01.2026", "5.3#2026-02-01"));
            // Parts compare as numbers: 10 is above 3 whatever the dates.
            Assert.True(available("5.3#01.02.2026", "5.10#01.01.2026"));
            Assert.False(available("5.3#01.01.2026", ""));
        }

        [Fact]
        public void UpdateVersionInfoAndLinkAreItsFields()
        {
            AppSettings.update_version_info = "5.3#01.02.2026#http://127.0.0.1/pkg.zip";
            Assert.Equal("http://127.0.0.1/pkg.zip", AppSettings.GetUpdateLink());
            // true leaves out the link field.
            Assert.Equal("5.3#01.02.2026", AppSettings.GetUpdateVersionInfo(true));
            AppSettings.update_version_info = "5.3#01.02.2026";
            Assert.Equal("", AppSettings.GetUpdateLink());
        }

        [Fact]
        public void VersionInfoIsSavedEncryptedAndReadBack()
        {
            Support.UseNewRootKey();
            AppSettings.local_version_info = "5.3#01.02.2026";
            AppSettings.scd_version_info = "7.1";
            AppSettings.SaveLocalVersionInfo();
            AppSettings.SaveSCDVersionInfo();
            AppSettings.local_version_info = AppSettings.scd_version_info = "";
            AppSettings.ReadSettings();
            Assert.Equal("5.3#01.02.2026", AppSettings.local_version_info);
            Assert.Equal("7.1", AppSettings.scd_version_info);
        }

        static double MillisecondsToNextSlot(int intervalMinutes)
        {
            // Slots every intervalMinutes from 8:00 two days back; the result is the wait until
            // the first slot after now.
            DateTime now = DateTime.Now, slot = DateTime.Today.AddHours(8).AddDays(-2);
            while (slot <= now)
            {
                slot = slot.AddMinutes(intervalMinutes);
            }
            return (slot - now).TotalMilliseconds;
        }

        [Fact]
        public void SynchIntervalIsTheTimeToTheNextSlot()
        {
            AppSettings.timeinterval_synch_startat = DateTime.Today.AddHours(8);
            // 6 hours is 360 minutes; -30 is taken as 30 minutes; 0 falls back to 12 hours, 720
            // minutes.
            foreach (var (hours, minutes) in new[] { (6, 360), (-30, 30), (0, 720) })
            {
                AppSettings.timeinterval_synch_hours = hours;
                double milliseconds = AppSettings.GetSynch_Timeinterval_Milliseconds();
                Assert.InRange(milliseconds, 1, minutes * 60000);
                Assert.InRange(milliseconds - MillisecondsToNextSlot(minutes), -5000, 5000);
            }
            // The fallback for 0 is also stored in the field.
            Assert.Equal(12, AppSettings.timeinterval_synch_hours);
        }

        [Fact]
        public void TimerIntervalsInMilliseconds()
        {
            AppSettings.timeinterval_logs_minutes = 2;
            AppSettings.timeinterval_logs_seconds = 30;
            AppSettings.timeinterval_dooropen_hours = 2;
            AppSettings.timeinterval_settings_hours = 0;
            // 2 min 30 s is 150000 ms; 2 h is 7200000 ms; 0 settings hours falls back to 12 h,
            // 43200000 ms.
            Assert.Equal(150000, AppSettings.GetLogs_Timeinterval_Milliseconds());
            Assert.Equal(7200000, AppSettings.GetDoorOpen_Timeinterval_Milliseconds());
            Assert.Equal(43200000, AppSettings.GetSettings_Timeinterval_Milliseconds());
        }

        [Fact]
        public void SynchDataClassesReadTheirParts()
        {
            SlaveInfo slave = new SlaveInfo(new Hashtable { { "slaveId", "4" }, { "gName", "hall" }, { "relay_active", "1" }, { "auto_lock_timeout", 5 }, { "other", "x" } });
            // The int 5 still reads as 5u, a missing tsId stays null and an unknown key is
            // ignored.
            Assert.Equal(new object[] { "4", "hall", 1u, 5u, null }, new object[] { slave.slaveId, slave.gName, slave.relay_active, slave.auto_lock_timeout, slave.tsId });

            GroupInfo group = new GroupInfo("3!!~~!!staff!!~~!!all staff");
            Assert.Equal(new[] { "3", "staff", "all staff" }, new[] { group.id, group.name, group.description });
            // A text with only two parts leaves description null.
            Assert.Null(new GroupInfo("3!!~~!!staff").description);

            Assert.Equal(12, new UserModifiedInfo("<id>12</id>").userID);
            Assert.Equal("5", new UserModifiedInfo(5).id);
            UserInfoJustId notNumeric = new UserInfoJustId("<id>abc</id>");
            // A non-numeric id gives userID 0 but keeps id as it is.
            Assert.Equal(new object[] { 0, "abc" }, new object[] { notNumeric.userID, notNumeric.id });
        }

        [Fact]
        public void TheCommonPartSavesReadsAndBuildsUrls()
        {
            string company = Support.Unique();
            // CommonSettings is the type from the assembly aliased Common, with its own static
            // fields apart from AppSettings.
            CommonSettings.APP_ROOT_KEY = Support.BASE_KEY + "\\SCD " + Support.Unique();
            CommonSettings.company = "acme";
            CommonSettings.scd_code = "X1";
            CommonSettings.site_url = "http://127.0.0.1:1";
            CommonSettings.location_id = "5";
            CommonSettings.SaveSettings();
            CommonSettings.company = CommonSettings.scd_code = CommonSettings.site_url = "";
            CommonSettings.ReadSettings();
            Assert.Equal(new[] { "acme", "X1", "http://127.0.0.1:1" }, new[] { CommonSettings.company, CommonSettings.scd_code, CommonSettings.site_url });
            // The location id, "company:scd_code" and "all_modules" are sent as MD5 hex; v is
            // empty here.
            Assert.Equal("http://127.0.0.1:1/API/getsettingsMULTI.php?location_id=" + General.MD5("5") + "&p=" + General.MD5("acme:X1") + "&t=" + General.MD5("all_modules") + "&v_exe=1.0&v=", CommonSettings.GetLogsSettingsURL("1.0"));

            Support.SetKey(Support.BASE_KEY + "\\BELROTIA " + company, "location_id", "5", "company_linked", company, "timeinterval_synch", "2h");
            CommonSettings.company_linked = company;
            CommonSettings.ReadSettingsService();
            // The service name may come back in another case.
            Assert.Equal("belrotia " + company, CommonSettings.service_name, ignoreCase: true);

            CommonSettings.service_name = "BELROTIA " + Support.Unique();
            // A service with no saved result gives a result starting "ERROR - ".
            Assert.StartsWith("ERROR - ", CommonSettings.GetLastSynchDeviceResult("11"));
        }
    }
}
