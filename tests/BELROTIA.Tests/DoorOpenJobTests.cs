using System;
using System.Collections;
using System.IO;
using Xunit;

namespace BELROTIA.Tests
{
    public class DoorOpenJobTests
    {
        /// <summary>
        /// Minutes are not zero-padded, e.g. 8:5 for 8:05; the schedule test below shows the parser
        /// takes this.
        /// </summary>
        static string Time(TimeSpan time) => time.Hours + ":" + time.Minutes;

        static string Door(int did, int day, TimeSpan begin, TimeSpan end) =>
            "<device><info>" + did + "!127.0.0." + did + "!4370!1</info><ts>1!!~~!!office!!~~!!" + day + "^" + Time(begin) + "-" + Time(end) + "</ts></device>";

        [Fact]
        public void DoorOpenRunOpensTheDoorsWhoseScheduleSpansNow()
        {
            DateTime now = DateTime.Now;
            TimeSpan hour = TimeSpan.FromHours(1), first = TimeSpan.Zero, last = new TimeSpan(23, 59, 0);
            // Keeps both ends within the day, since only times of day are compared.
            Func<TimeSpan, TimeSpan> clamp = t => t < first ? first : t > last ? last : t;
            // Door 32 ends an hour before now, so it must be closed. Door 33 spans the whole day
            // but on another day of the month: now.Day % 28 + 1 is never now.Day, e.g. 28 gives 1
            // and 5 gives 6.
            string doors = Door(31, now.Day, clamp(now.TimeOfDay - hour), clamp(now.TimeOfDay + hour))
                + Door(32, now.Day, clamp(now.TimeOfDay - hour - hour - hour), clamp(now.TimeOfDay - hour))
                + Door(33, now.Day % 28 + 1, first, last);
            using (Server server = new Server("door_ts.txt", doors))
            {
                string app = Support.CopyProgram(), registry = Support.SiteRegistry(server), devices = Support.NewFolder();

                Support.RunProgram(app, registry, devices, "/dooropen", "5", "acme");

                Assert.Equal("open", File.ReadAllText(Path.Combine(devices, "127.0.0.31_4370", "door.txt")));
                Assert.Equal("closed", File.ReadAllText(Path.Combine(devices, "127.0.0.32_4370", "door.txt")));
                Assert.Equal("closed", File.ReadAllText(Path.Combine(devices, "127.0.0.33_4370", "door.txt")));
                // An open door gets only its open time and a closed one only its close time.
                var values = Support.ReadKey(registry, Support.SERVICE_KEY);
                Assert.True(values.ContainsKey("device_lastopen_time_31"));
                Assert.False(values.ContainsKey("device_lastclose_time_31"));
                Assert.True(values.ContainsKey("device_lastclose_time_32"));
                Assert.False(values.ContainsKey("device_lastopen_time_32"));
            }
        }

        static TimeSpan[] Intervals(ArrayList dayTS)
        {
            var times = new System.Collections.Generic.List<TimeSpan>();
            foreach (DateTime[] interval in dayTS)
            {
                times.Add(interval[0].TimeOfDay);
                times.Add(interval[1].TimeOfDay);
            }
            return times.ToArray();
        }

        [Fact]
        public void GetDayTSFindsTheIntervalsOfTheDay()
        {
            // "|" separates days, "^" splits the day from its intervals, "," separates intervals
            // and "-" separates begin from end.
            TSInfo schedule = new TSInfo("1!!~~!!office!!~~!!11^8:5-9:00|2^8:00-12:00,13:00-17:30");
            Assert.Empty(schedule.getDayTS(1));
            Assert.Equal(new[] { new TimeSpan(8, 5, 0), new TimeSpan(9, 0, 0) }, Intervals(schedule.getDayTS(11)));
            Assert.Equal(new[] { new TimeSpan(8, 0, 0), new TimeSpan(12, 0, 0), new TimeSpan(13, 0, 0), new TimeSpan(17, 30, 0) }, Intervals(schedule.getDayTS(2)));
            Assert.Empty(schedule.getDayTS(3));
            // An empty schedule gives no intervals rather than throwing.
            Assert.Empty(new TSInfo("").getDayTS(1));
        }
    }
}
