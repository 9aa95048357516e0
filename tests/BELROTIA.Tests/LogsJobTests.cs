using BELROTIA.Common;
using System;
using System.IO;
using System.Linq;
using System.Web;
using Xunit;

namespace BELROTIA.Tests
{
    public class LogsJobTests
    {
        const string DEVICES = "<device><info>21!127.0.0.1!4370!1</info></device><device><info>22!127.0.0.2!4370!1</info></device>";
        /// <summary>
        /// Fields are eventId;unixTime;userId, with a trailing newline after the last event.
        /// </summary>
        const string EVENTS = "1;1700000100;7\n2;1700000200;8\n3;1700000300;7\n";

        static string[] SentLogs(Server server) => server.Received().Where(line => line.StartsWith("POST /API/savelogs.php")).ToArray();

        [Fact]
        public void LogsRunSendsEachDevicesNewEventsOnce()
        {
            using (Server server = new Server("devices_list.txt", DEVICES))
            {
                string app = Support.CopyProgram(), registry = Support.SiteRegistry(server), devices = Support.NewFolder();
                string events = Path.Combine(devices, "127.0.0.1_4370", "events.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(events));
                File.WriteAllText(events, EVENTS);

                Support.RunProgram(app, registry, devices, "/logs", "5", "acme");

                string post = Assert.Single(SentLogs(server));
                // The events are joined with "\n" and carry no trailing newline, hence TrimEnd.
                Assert.EndsWith(" did=21&logs=" + HttpUtility.UrlEncode(EVENTS.TrimEnd()), post);
                var values = Support.ReadKey(registry, Support.SERVICE_KEY);
                Assert.Equal("3", values["device_last_log_eventid_21"]);
                Assert.Equal("1700000300", values["device_lastlog_time_21"]);
                Assert.Equal("2023-11-14 22:18:20", values["device_lastlog_time_21_fmt"]);

                // No new events, so nothing more is posted.
                Support.RunProgram(app, registry, devices, "/logs", "5", "acme");
                Assert.Single(SentLogs(server));

                // Only the event after id 3 is sent next.
                File.AppendAllText(events, "4;1700000400;9\n");
                Support.RunProgram(app, registry, devices, "/logs", "5", "acme");
                Assert.EndsWith(" did=21&logs=" + HttpUtility.UrlEncode("4;1700000400;9"), SentLogs(server).Last());
                Assert.Equal("4", Support.ReadKey(registry, Support.SERVICE_KEY)["device_last_log_eventid_21"]);
            }
        }

        [Fact]
        public void EventsTheServerDidNotTakeAreSentAgain()
        {
            using (Server server = new Server("devices_list.txt", DEVICES))
            {
                string devices = Support.NewFolder();
                Directory.CreateDirectory(Path.Combine(devices, "127.0.0.1_4370"));
                File.WriteAllText(Path.Combine(devices, "127.0.0.1_4370", "events.txt"), EVENTS);
                Environment.SetEnvironmentVariable("BELROTIA_DEVICES", devices);
                Support.UseSite(server);
                // The stand-in fails every call it can't log.
                Directory.CreateDirectory(Path.Combine(server.DataFolder, "received.log"));
                using (frm_Main main = new frm_Main())
                {
                    // Show raises Load, which reads the settings; no m_auto flag is set, so Shown
                    // runs no job.
                    main.Show();
                    main.ProcessLogs();
                    // The post failed, so the last id stays 0.
                    Assert.Equal(0u, AppSettings.GetLastEventIdFromDevice("21"));
                    Assert.Equal("Process logs: 0 events sent.", main.lbl_Status.Text);

                    // Once posts succeed again, all three events go out in one post.
                    Directory.Delete(Path.Combine(server.DataFolder, "received.log"));
                    main.ProcessLogs();
                    Assert.Equal(3u, AppSettings.GetLastEventIdFromDevice("21"));
                    Assert.Single(SentLogs(server));
                }
            }
        }
    }
}
