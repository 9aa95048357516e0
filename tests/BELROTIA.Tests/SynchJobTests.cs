using BELROTIA.Common;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BELROTIA.Tests
{
    public class SynchJobTests
    {
        /// <summary>
        /// Each device info is id!ip!port!type. Two devices on one port give two separate users.txt
        /// folders.
        /// </summary>
        const string DEVICES = "<device><info>11!127.0.0.1!4370!1</info></device><device><info>12!127.0.0.2!4370!1</info></device>";

        /// <summary>A user record of 34 "_|_" fields.</summary>
        static string Record(string fingerprints, string card, string name, string faces1 = "", string faces2 = "", string cardCustom = "")
        {
            // Thirty-four empty fields. Fingerprints go at index 0, card at 10, custom card at 11,
            // name at 12, and faces at 14 and 15.
            string[] fields = Enumerable.Repeat("", 34).ToArray();
            fields[0] = fingerprints;
            fields[10] = card;
            fields[11] = cardCustom;
            fields[12] = name;
            fields[14] = faces1;
            fields[15] = faces2;
            return string.Join("_|_", fields);
        }

        static string User(string id, string info) => "<user><id>" + id + "</id><info>" + info + "</info></user>";

        [Fact]
        public void SynchRunWritesEveryUserToEveryDevice()
        {
            // Bob has two fingerprints joined by "~!~" and one face of five "!!!!!" fields. His
            // line on the device is still only id;name;card.
            string users = User("7", Record("", "1001", "Ann")) + User("8", Record("fp1~!~fp2", "1002", "Bob", "t!!!!!i!!!!!h!!!!!x!!!!!m")) + User("9", Record("", "1003", "Cid"));
            using (Server server = new Server("all_gzt.txt", DEVICES, "userInfoBatch.txt", users))
            {
                string app = Support.CopyProgram(), registry = Support.SiteRegistry(server), devices = Support.NewFolder();

                Support.RunProgram(app, registry, devices, "/synch", "5", "acme");

                foreach (string device in new[] { "127.0.0.1_4370", "127.0.0.2_4370" })
                {
                    Assert.Equal(new[] { "7;Ann;1001", "8;Bob;1002", "9;Cid;1003" }, File.ReadAllLines(Path.Combine(devices, device, "users.txt")));
                }
                var values = Support.ReadKey(registry, Support.SERVICE_KEY);
                Assert.True(values.ContainsKey("device_lastsynch_time_11") && values.ContainsKey("device_lastsynch_time_12"));
                Assert.Equal("OK - 3 users synched", values["device_lastsynch_result_11"]);
                Assert.Equal("OK - 3 users synched", values["device_lastsynch_result_12"]);
                // usersSetSynchTime is sent once per device, each time with all three ids.
                Assert.Equal(2, server.Received().Count(line => line.Contains("/API/usersSetSynchTime.php") && line.Contains("&ids=7,8,9&")));
                // The synch result is posted once per run, not once per device.
                Assert.Single(server.Received(), line => line.Contains("/API/savesynchresult.php"));
            }
        }

        [Fact]
        public void ADeviceThatFailsGetsAnErrorAndAnEmptyUserListIsSaid()
        {
            using (Server server = new Server("all_gzt.txt", DEVICES, "userInfoBatch.txt", User("7", Record("", "1001", "Ann"))))
            {
                string devices = Support.NewFolder();
                // A file in place of the device folder makes writes to device 11 fail, while
                // device 12 goes on.
                File.WriteAllText(Path.Combine(devices, "127.0.0.1_4370"), "not a folder");
                // BELROTIA_DEVICES points the program at the folder that stands for the devices.
                Environment.SetEnvironmentVariable("BELROTIA_DEVICES", devices);
                Support.UseSite(server);
                using (frm_Main main = new frm_Main())
                {
                    main.Show();
                    main.SynchDevices();
                    Assert.StartsWith("ERROR", AppSettings.GetLastSynchDeviceResult("11"));
                    Assert.Equal("OK - 1 users synched", AppSettings.GetLastSynchDeviceResult("12"));

                    // An empty user batch gives "no users to synch". Device 11, still blocked by
                    // the file, then counts as synched too.
                    File.WriteAllText(Path.Combine(server.DataFolder, "userInfoBatch.txt"), "");
                    main.SynchDevices();
                    Assert.Equal("OK - no users to synch", AppSettings.GetLastSynchDeviceResult("12"));
                    Assert.Equal("Synch: 2 of 2 devices synched with 0 users.", main.lbl_Status.Text);
                }
            }
        }

        [Fact]
        public void DeviceInfoReadsItsFields()
        {
            DeviceInfo onlyId = new DeviceInfo("<info>15</info><ts>x</ts>");
            // With only the id field, ip is null and ts is "" even though a ts tag is present.
            Assert.Equal(15u, onlyId.did);
            Assert.Null(onlyId.ip);
            Assert.Equal("", onlyId.ts);

            // Twenty-six "!" fields. did is at 0, ip at 1, port at 2, type at 3, and zone at the
            // last.
            string[] infos = { "16", "10.1.1.1", "4370", "2", "full", "", "", "3", "4,5", "77", "8", "9", "apb", "ex", "0", "1,2", "1", "1", "g1", "", "", "", "6", "", "", "zone" };
            DeviceInfo full = new DeviceInfo("<info>" + string.Join("!", infos) + "</info><ts>1!!~~!!n!!~~!!1^8:00-9:00</ts><groups>gr</groups><acs>ac</acs>");
            Assert.Equal(new object[] { "2", "full", "3", "4,5", 77u, 8u, 9u, "apb", "ex", 0u, "1,2", "1", "1", "g1", 6u, "zone", "1!!~~!!n!!~~!!1^8:00-9:00", "gr", "ac" },
                new object[] { full.type, full.total_sync_type, full.moduletype_id, full.slaveIds, full.io_serial_number, full.apb_id, full.apb_type, full.apb_details, full.apb_excludes, full.relay_active, full.user_ids_to_delete, full.exit_button, full.exit_button_switch, full.matchinggroups, full.auto_lock_timeout, full.scheduledLockUnlockZone, full.ts, full.groups, full.acs });
            // toString joins type, ip, id, port, an empty field and moduletype_id with "^^".
            Assert.Equal("2^^10.1.1.1^^16^^4370^^^^3", full.toString());
        }

        [Fact]
        public void UserInfoReadsFingerprintsFacesAndCards()
        {
            UserInfo none = new UserInfo("7", Record("", "1001", "Ann"));
            // No fingerprints and no custom card give hasfingerprint 0, one fake user and
            // card_custom "0".
            Assert.Equal(0, none.hasfingerprint);
            Assert.Equal(1, none.fakeUsers);
            Assert.Equal("0", none.card_custom);
            Assert.Equal(new uint[] { 0, 0 }, none.hasfaces);

            UserInfo three = new UserInfo("x", Record("a~!~b~!~c", "1002", "Bob", "", "t!!!!!i!!!!!h!!!!!x!!!!!m~!~t2!!!!!i2!!!!!h2!!!!!x!!!!!m2", "55"));
            // A non-numeric id gives userID 0.
            Assert.Equal(0, three.userID);
            Assert.Equal(1, three.hasfingerprint);
            Assert.False(three.oneFingerprint);
            // Three fingerprints give 2 fake users and clear oneFingerprint.
            Assert.Equal(2, three.fakeUsers);
            Assert.Equal("55", three.card_custom);
            // Only the second face field holds faces, here 2. Its meta info is the last of the
            // five "!!!!!" fields of each face.
            Assert.Equal(new uint[] { 0, 1 }, three.hasfaces);
            Assert.Equal(2u, three.countfaces[1]);
            Assert.Null(three.user_faceTemplatesArray[0]);
            Assert.Equal(new object[] { "m", "m2" }, three.user_faceMetaInfoArray[1].ToArray());
        }
    }
}
