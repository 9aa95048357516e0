// Stand-in for an access-control door device, which this machine does not have. Its state is the
// folder <ip>_<port> under the folder that BELROTIA_DEVICES names (default: devices beside the
// exe): users.txt holds the users written to it, events.txt its events (eventId;unixTime;userId,
// written by whoever plays the device) and door.txt whether its door is open or closed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BELROTIA
{
    class Device
    {
        private readonly string folder;

        public Device(string ip, int port)
        {
            string devices = Environment.GetEnvironmentVariable("BELROTIA_DEVICES");
            if (string.IsNullOrEmpty(devices))
            {
                devices = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices");
            }
            folder = Path.Combine(devices, ip + "_" + port);
        }

        /// <summary>
        /// Writes the user as a line of users.txt (id;name;card); a user written again replaces its
        /// line.
        /// </summary>
        public void SetUser(UserInfo user)
        {
            Directory.CreateDirectory(folder);
            string usersFile = Path.Combine(folder, "users.txt");
            List<string> lines = File.Exists(usersFile) ? File.ReadAllLines(usersFile).Where(line => line.Split(';')[0] != user.id).ToList() : new List<string>();
            lines.Add(user.id + ";" + user.user_name + ";" + user.card_id);
            File.WriteAllLines(usersFile, lines);
        }

        /// <summary>
        /// The lines of events.txt whose event id is above afterEventId.
        /// </summary>
        public string[] GetEvents(uint afterEventId)
        {
            string eventsFile = Path.Combine(folder, "events.txt");
            if (!File.Exists(eventsFile))
            {
                return new string[0];
            }
            return File.ReadAllLines(eventsFile).Where(line => line.Trim() != "" && uint.Parse(line.Split(';')[0]) > afterEventId).ToArray();
        }

        public void SetDoor(bool open)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "door.txt"), open ? "open" : "closed");
        }
    }
}
