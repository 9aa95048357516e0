/*
 * Parses delimited strings from synchronization data into plain objects describing slaves, time
 * schedules, groups, users and devices. Each class reads its input once in its constructor,
 * splitting on fixed separators and copying parts into public fields by position or by key, so
 * field values depend entirely on part order. Optional or unparsable numeric parts mostly fall
 * back to zero or to a field default, while missing required parts raise index exceptions.
 * TSInfo.getDayTS is the one method that works on stored state afterwards, turning the schedule
 * text kept in description into time intervals.
 */
using System;
using System.Collections;
using System.Globalization;

namespace BELROTIA
{
    /// <summary>
    /// Holds one day of a schedule, identified by day of month, together with any number of
    /// intervals for that day.
    /// </summary>
    class TSItem
    {
        public string dayIndex = "";     //data jako dzien miesiaca
        public ArrayList intervals = new ArrayList(); //wszystkie interwały, mozliwe kilka
    }

    /// <summary>
    /// Plain holder whose fields are filled from a Hashtable whose keys match the field names.
    /// </summary>
    class SlaveInfo
    {
        public string slaveId;
        public string gId;
        public string gName;
        public string tsId;
        public string tsName;
        public string tsDetails;
        public string userIds;
        public string userIdsModified;
        public string userInfos;

        public uint relay_active;
        public string user_ids_to_delete;
        public string exit_button;
        public string exit_button_switch;
        public uint auto_lock_timeout;

        public string scheduledLockUnlockZone;

        /// <summary>
        /// Keys outside the switch are ignored and absent keys leave fields null or zero;
        /// Convert.ToUInt32 throws on non-numeric text, and a null value stops the constructor at
        /// ToString.
        /// </summary>
        public SlaveInfo(Hashtable slaveInfo)
        {
            foreach (DictionaryEntry part in slaveInfo)
            {
                switch (part.Key.ToString())
                {
                    case "slaveId":
                        this.slaveId = part.Value.ToString();
                        break;
                    case "gId":
                        gId = part.Value.ToString();
                        break;
                    case "gName":
                        gName = part.Value.ToString();
                        break;
                    case "tsId":
                        this.tsId = part.Value.ToString();
                        break;
                    case "tsName":
                        this.tsName = part.Value.ToString();
                        break;
                    case "tsDetails":
                        this.tsDetails = part.Value.ToString();
                        break;
                    case "userIds":
                        this.userIds = part.Value.ToString();
                        break;
                    case "userIdsModified":
                        this.userIdsModified = part.Value.ToString();
                        break;
                    case "userInfos":
                        this.userInfos = part.Value.ToString();
                        break;
                    case "relay_active":
                        relay_active = Convert.ToUInt32(part.Value);
                        break;
                    case "user_ids_to_delete":
                        user_ids_to_delete = part.Value.ToString();
                        break;
                    case "exit_button":
                        exit_button = part.Value.ToString();
                        break;
                    case "exit_button_switch":
                        exit_button_switch = part.Value.ToString();
                        break;
                    case "auto_lock_timeout":
                        auto_lock_timeout = Convert.ToUInt32(part.Value);
                        break;
                    case "scheduledLockUnlockZone":
                        this.scheduledLockUnlockZone = part.Value.ToString();
                        break; 
                }

            }
        }
    }

    /// <summary>
    /// Time schedule whose description holds day entries in the form "day^begin-end,begin-end"
    /// joined by "|".
    /// </summary>
    class TSInfo
    {
        public string id;
        public string name;
        public string description;

        /// <summary>
        /// Input is "id!!~~!!name!!~~!!description"; a null p_info throws at Split, before the try
        /// block.
        /// </summary>
        public TSInfo(string p_info)
        {
            string[] tabInfo = p_info.Split(new string[] { "!!~~!!" }, StringSplitOptions.None);

            // With fewer than three parts the index exception is swallowed, so "5!!~~!!Night"
            // gives id "5", name "Night" and description null.
            try
            {
                this.id = tabInfo[0];
                this.name = tabInfo[1];
                this.description = tabInfo[2];
            }
            catch
            {
            }
        }

        public void setSchedule(string p_desc)
        {

            string[] dayParts = this.description.Split(new string[] { "|" }, StringSplitOptions.None);

            foreach (string dayPart in dayParts)
            {
                string[] dayPartsData = dayPart.Split(new string[] { "^", "-" }, StringSplitOptions.None);
            }
        }

        /// <summary>
        /// Returns a list of two-element DateTime arrays {begin, end} for the given day, or an
        /// empty list when the day is not in description; e.g.
        /// "1^8:00-12:00,13:00-17:00|2^9:0-10:30" with dayIndex 2 yields one pair, 09:00 to 10:30.
        /// </summary>
        public ArrayList getDayTS(int dayIndex)
        {
            ArrayList finalResult = new ArrayList();
            // Wrapping in pipes lets the first day be found with the same "|day^" pattern and
            // gives the last day a closing pipe; a null description becomes "||" and finds
            // nothing.
            string tempStringConcat = "|" + this.description + "|";
            // The leading pipe keeps day 1 from matching inside "11^".
            string timeSchedule = "|" + dayIndex + "^";
            int acutalPosition = tempStringConcat.IndexOf(timeSchedule);
            if (acutalPosition >= 0)
            {
                // The next pipe after the match marks the end of that day's entry.
                int beginningPos = tempStringConcat.IndexOf("|", acutalPosition + 1);
                if (beginningPos > acutalPosition)
                {
                    // Takes only the text between "day^" and the closing pipe, such as
                    // "9:0-10:30"; an entry written as "3^|" gives an empty string and no
                    // intervals.
                    string selectedDaySchedule = tempStringConcat.Substring(acutalPosition + timeSchedule.Length, beginningPos - acutalPosition - timeSchedule.Length);
                    string[] parsedData = selectedDaySchedule.Split(new string[] { "-", "," }, StringSplitOptions.RemoveEmptyEntries);
                    // Parts are consumed in pairs, so an odd count throws IndexOutOfRangeException
                    // on the missing end time.
                    for (int i = 0; i < parsedData.Length; i += 2)
                    {
                        // "H:m" accepts one- or two-digit hours and minutes; the date part becomes
                        // today's date and a malformed time throws FormatException.
                        DateTime timeBegin = DateTime.ParseExact(parsedData[i], "H:m", System.Globalization.CultureInfo.InvariantCulture);
                        DateTime timeEnd = DateTime.ParseExact(parsedData[i + 1], "H:m", CultureInfo.InvariantCulture);
                        DateTime[] temp = { timeBegin, timeEnd };
                        finalResult.Add(temp);
                    }
                }
            }
            return finalResult;
        }


    }

    /// <summary>
    /// Same three-part format and the same silent handling of missing parts as TSInfo.
    /// </summary>
    class GroupInfo
    {
        public string id;
        public string name;
        public string description;

        public GroupInfo(string p_info)
        {
            string[] tabInfo = p_info.Split(new string[] { "!!~~!!" }, StringSplitOptions.None);

            try
            {
                this.id = tabInfo[0];
                this.name = tabInfo[1];
                this.description = tabInfo[2];
            }
            catch
            {
            }
        }
    }

    class UserInfoJustId
    {
        public int userID;
        public string id;

        /// <summary>
        /// Keeps the first "id" element as text; userID stays 0 when that text is not an integer.
        /// </summary>
        public UserInfoJustId(string p_user)
        {
            this.id = (string)SynchStructure.ExtractSynchElements(p_user, "id")[0];
            int.TryParse(this.id, out this.userID);
        }
    }

    /// <summary>
    /// One user record with card data, fingerprint templates and up to two sets of face data.
    /// </summary>
    class UserInfo
    {
        public int userID;
        public string id;
        public int admin;
        public int security;
        public string start_date;
        public string expire_date;
        public byte duress1;
        public byte duress2;
        public UInt16 auth_mode;
        public string access_group;
        public byte card_type;
        public string card_id;
        public string card_custom = "0";
        public string user_name;
        public string password;
        public ArrayList user_templates = new ArrayList();
        public uint[] hasfaces = new uint[2] { 0, 0 };
        public uint[] countfaces = new uint[2] { 0, 0 };
        public int cntfingerprints;
        public bool oneFingerprint = true;
        public int hasfingerprint = 0;
        public int fakeUsers = 0;
        public string card_read_on;
        public string card_id_converted;
        public string card_custom_converted;
        public string card_pin;
        public string extraCards;
        public string cardQR;

        public ArrayList[] user_faceTemplatesArray = new ArrayList[2];
        public ArrayList[] user_faceImagesArray = new ArrayList[2];
        public ArrayList[] user_faceHeadersArray = new ArrayList[2];
        public ArrayList[] user_faceMetaInfoArray = new ArrayList[2];

        /// <summary>
        /// str_info is split on "_|_" and read by position up to part 33, so fewer than 34 parts
        /// throws IndexOutOfRangeException.
        /// </summary>
        public UserInfo(string p_user_id, string str_info)
        {
            this.id = p_user_id;
            int.TryParse(this.id, out this.userID);

            string[] tabElements = str_info.Split(new string[] { "_|_" }, StringSplitOptions.None);

            // Split always returns at least one element, so an empty part 0 still adds one empty
            // template.
            string[] fingerprings = tabElements[0].Split(new string[] { "~!~" }, StringSplitOptions.None);
            

            for (int i = 0; i < fingerprings.Length; i++)
            {
                this.user_templates.Add(fingerprings[i]);
            }
     

            // Only a real template sets hasfingerprint; a lone empty string leaves it 0 even
            // though cntfingerprints is 1.
            if (this.user_templates.Count > 1 || (this.user_templates.Count == 1 && fingerprings[0] != ""))
            {
                this.hasfingerprint = 1;
            }

            this.cntfingerprints = this.user_templates.Count;
            // oneFingerprint is true for zero or one stored template, including the lone empty
            // one.
            this.oneFingerprint = (this.cntfingerprints > 1 ? false : true);
            // Half the template count rounded up: 3 templates give (3+1)/2 = 2, 4 give 2; the
            // check below keeps it at least 1.
            this.fakeUsers = (this.cntfingerprints + (this.cntfingerprints % 2)) / 2;
            if (fakeUsers == 0)
            {
                fakeUsers = 1;
            }

           

            this.countfaces[0] = 0;
            this.countfaces[1] = 0;
            this.hasfaces[0] = 0;
            this.hasfaces[1] = 0;

            // Parts 14 and 15 hold the two face sets; a set's four lists are created only when its
            // part is non-empty and otherwise stay null.
            for (int va=0; va < 2; va++)
            {
                if (tabElements[14 + va] != "")
                {
                    this.user_faceTemplatesArray[va] = new ArrayList();
                    this.user_faceImagesArray[va] = new ArrayList();
                    this.user_faceHeadersArray[va] = new ArrayList();
                    this.user_faceMetaInfoArray[va] = new ArrayList();

                    this.hasfaces[va] = 1;
                    string[] faces = tabElements[14 + va].Split(new string[] { "~!~" }, StringSplitOptions.None);
                    for (int i = 0; i < faces.Length; i++)
                    {
                        this.countfaces[va]++;
                        // Each face needs at least five "!!!!!" pieces: template, image and header
                        // from pieces 0 to 2, meta info from piece 4; fewer pieces throw.
                        string[] faceData = faces[i].Split(new string[] { "!!!!!" }, StringSplitOptions.None);
                        this.user_faceTemplatesArray[va].Add(faceData[0]);
                        this.user_faceImagesArray[va].Add(faceData[1]);
                        this.user_faceHeadersArray[va].Add(faceData[2]);
                        this.user_faceMetaInfoArray[va].Add(faceData[4]);

                    }
                }
            }
            // Failed TryParse calls leave the numeric fields at 0.
            int.TryParse(tabElements[1], out this.admin);
            int.TryParse(tabElements[2], out this.security);
            this.start_date = tabElements[3];
            this.expire_date = tabElements[4];
            byte.TryParse(tabElements[5], out this.duress1);
            byte.TryParse(tabElements[6], out this.duress2);
            UInt16.TryParse(tabElements[7], out this.auth_mode);
            this.access_group = tabElements[8];
            byte.TryParse(tabElements[9], out this.card_type);
            this.card_id = tabElements[10];
            // card_custom keeps its "0" default when part 11 is empty.
            if (tabElements[11] != "")
            {
                this.card_custom = tabElements[11];
            }
            this.user_name = tabElements[12];
            this.password = tabElements[13];         

            this.card_read_on = tabElements[18];
            this.card_id_converted = tabElements[19];
            this.card_custom_converted = tabElements[20];

            this.card_pin = tabElements[23];
            this.extraCards = tabElements[29];
            this.cardQR = tabElements[33];
        }
    }

    class UserModifiedInfo
    {
        public int userID;
        public string id;

        /// <summary>
        /// Builds the id from the first "id" element of the synch text; userID is 0 if it is not an
        /// integer.
        /// </summary>
        public UserModifiedInfo(string p_user)
        {
            this.id = (string)SynchStructure.ExtractSynchElements(p_user, "id")[0];
            int.TryParse(this.id, out this.userID);
        }

        /// <summary>
        /// Builds both forms directly from a known numeric id.
        /// </summary>
        public UserModifiedInfo(int p_user)
        {
            this.userID = p_user;
            this.id = p_user.ToString();
        }
    }

    /// <summary>
    /// Device description; field initializers are the defaults kept whenever the matching info part
    /// is missing or empty.
    /// </summary>
    class DeviceInfo
    {
        public uint did;
        public string type = "";
        public string ip;
        public int port;
        public string ts = "";
        public string groups = "";
        public string acs = "";
        public string users = "";
        public string total_sync_type;
        public string d_info = "";
        public string moduletype_id = "1";
        public string slaveIds = "";
        public uint io_serial_number;
        public uint apb_id;
        public uint apb_type;

        public uint relay_active = 1;
        public string exit_button = "0";
        public string exit_button_switch = "0";
        public uint auto_lock_timeout = 3;

        public string scheduledLockUnlockZone = "";
        public string apb_details = "";
        public string apb_excludes = "";
        public string user_ids_to_delete = "";

        public string matchinggroups = "";

        public static string SEPARATOR1 = "!!~~!!";

        /// <summary>
        /// The "info" element is a "!"-separated list read by position, with part 0 as the device
        /// id.
        /// </summary>
        public DeviceInfo(string p_device)
        {
            this.d_info = (string)SynchStructure.ExtractSynchElements(p_device, "info")[0];

            string[] infos = this.d_info.Split(new string[] { "!" }, StringSplitOptions.None);
            uint.TryParse(infos[0], out this.did);
            // All remaining fields, including ts, groups and acs, are read only when info has more
            // than the id; part 2 is then read unconditionally as the port.
            if (infos.Length > 1)
            {
                this.ip = infos[1];
                int.TryParse(infos[2], out this.port);

                // Each optional part is applied only if present and non-empty, so an empty slot
                // keeps the default rather than clearing it.
                if (infos.Length > 3 && infos[3] != "")
                {
                    this.type = infos[3];
                }

                if (infos.Length > 4 && infos[4] != "")
                {
                    this.total_sync_type = infos[4];
                }

                if (infos.Length > 7 && infos[7] != "")
                {
                    this.moduletype_id = infos[7];
                }
                if (infos.Length > 8 && infos[8] != "")
                {
                    this.slaveIds = infos[8];
                }
                if (infos.Length > 9 && infos[9] != "")
                {
                    // Numeric parts use Convert.ToUInt32, which throws on non-numeric or negative
                    // text instead of falling back to zero.
                    this.io_serial_number = Convert.ToUInt32(infos[9]);
                }
                if (infos.Length > 10 && infos[10] != "")
                {
                    this.apb_id = Convert.ToUInt32(infos[10]);
                }
                if (infos.Length > 11 && infos[11] != "")
                {
                    this.apb_type = Convert.ToUInt32(infos[11]);
                }
                if (infos.Length > 12 && infos[12] != "")
                {
                    this.apb_details = infos[12];
                }
                if (infos.Length > 13 && infos[13] != "")
                {
                    this.apb_excludes = infos[13];
                }
                if (infos.Length > 14 && infos[14] != "")
                {
                    this.relay_active = Convert.ToUInt32(infos[14]);
                }
                if (infos.Length > 15 && infos[15] != "")
                {
                    this.user_ids_to_delete = infos[15];
                }
                if (infos.Length > 16 && infos[16] != "")
                {
                    this.exit_button = infos[16];
                }
                if (infos.Length > 17 && infos[17] != "")
                {
                    this.exit_button_switch = infos[17];
                }
                if (infos.Length > 18 && infos[18] != "")
                {
                    this.matchinggroups = infos[18];
                }
                if (infos.Length > 22 && infos[22] != "")
                {
                    this.auto_lock_timeout = Convert.ToUInt32(infos[22]);
                }
                if (infos.Length > 25 && infos[25] != "")
                {
                    this.scheduledLockUnlockZone = infos[25];
                }


                // ts, groups and acs come from separate elements of the same synch text and stay
                // "" when absent.
                ArrayList settings_ts = SynchStructure.ExtractSynchElements(p_device, "ts");
                if (settings_ts.Count > 0)
                {
                    this.ts = (string)settings_ts[0];
                }

                ArrayList settings_groups = SynchStructure.ExtractSynchElements(p_device, "groups");
                if (settings_groups.Count > 0)
                {
                    this.groups = (string)settings_groups[0];
                }

                ArrayList settings_acs = SynchStructure.ExtractSynchElements(p_device, "acs");
                if (settings_acs.Count > 0)
                {
                    this.acs = (string)settings_acs[0];
                }

            }
        }

        /// <summary>
        /// Joins fields with "^^" and leaves an empty slot before moduletype_id; type "A", ip "h",
        /// did 7, port 4370, moduletype "1" give "A^^h^^7^^4370^^^^1".
        /// </summary>
        public string toString()
        {
            return this.type + "^^" + this.ip + "^^" + this.did + "^^" + this.port + "^^^^" + this.moduletype_id;
        }
    }
}
