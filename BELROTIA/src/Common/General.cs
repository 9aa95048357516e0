using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace BELROTIA.Common
{
    /// <summary>
    /// Log file, encryption of the registry values and MD5 hashes. It holds no UI, because it is
    /// compiled into both parts.
    /// </summary>
    internal static class General
    {
        // The key of the registry values' encryption; with useHashing its MD5 hash is the key.
        private const string REGISTRY_VALUES_KEY = "BELROTIA registry values";
        /// <summary>
        /// Appends from more than one thread of this process go through this lock so lines don't
        /// interleave; it does nothing for another process writing the same file.
        /// </summary>
        private static readonly object logLock = new object();

        /// <summary>
        /// Appends a line to Logs/yyyy-MM-dd.log beside the executable, creating Logs/ first.
        /// </summary>
        public static void LogInFile(string text, bool withTime = true)
        {
            // Logging never throws: any failure, such as a folder that can't be created or a file
            // that can't be written, loses the line.
            try
            {
                string logsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
                Directory.CreateDirectory(logsPath);
                string line = (withTime ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " : " : "") + text + Environment.NewLine;
                lock (logLock)
                {
                    // DateTime.Now is read again for the file name, so a line stamped 23:59:59 can
                    // land in the next day's file.
                    File.AppendAllText(Path.Combine(logsPath, DateTime.Now.ToString("yyyy-MM-dd") + ".log"), line);
                }
            }
            catch { }
        }

        public static void LogError(string where, Exception ex)
        {
            LogInFile("ERROR in " + where + ": " + ex.Message);
        }

        public static void LogInFileServiceUNSET()
        {
            LogInFile("Service not set yet: location_id=" + AppSettings.location_id + " company_linked=" + AppSettings.company_linked);
        }

        public static void LogInFileSystemInfo()
        {
            // GetEntryAssembly can be null when the code is hosted by something other than the
            // program, such as a test runner; the fallback is the assembly holding this class.
            Assembly program = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            LogInFile("System: " + Environment.OSVersion + ", machine " + Environment.MachineName + ", runtime " + Environment.Version + ", program " + program.GetName().Version);
        }

        public static string Encrypt(string toEncrypt, bool useHashing = true)
        {
            byte[] data = Encoding.UTF8.GetBytes(toEncrypt);
            using (TripleDES tripleDes = CreateTripleDes(useHashing))
            {
                // Unlike Decrypt, nothing is caught here, so a null text throws to the caller.
                return Convert.ToBase64String(tripleDes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length));
            }
        }

        /// <summary>
        /// Text that does not decrypt, "" among it, gives "".
        /// </summary>
        public static string Decrypt(string cipherString, bool useHashing = true)
        {
            try
            {
                byte[] data = Convert.FromBase64String(cipherString);
                using (TripleDES tripleDes = CreateTripleDes(useHashing))
                {
                    return Encoding.UTF8.GetString(tripleDes.CreateDecryptor().TransformFinalBlock(data, 0, data.Length));
                }
            }
            catch
            {
                // Any failure gives "", so a caller can't tell an empty stored value from one that
                // doesn't decrypt.
                return "";
            }
        }

        private static TripleDES CreateTripleDes(bool useHashing)
        {
            byte[] key = Encoding.UTF8.GetBytes(REGISTRY_VALUES_KEY);
            // Without hashing, the key text's 24 UTF-8 bytes are the key itself; TripleDES takes
            // only 16 or 24 bytes, so a key text of another length throws. The MD5 hash is always
            // 16 bytes.
            if (useHashing)
            {
                using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                {
                    key = md5.ComputeHash(key);
                }
            }
            TripleDES tripleDes = TripleDES.Create();
            tripleDes.Key = key;
            // ECB uses no IV, so the same text always gives the same cipher string. Changing the
            // key, mode or padding makes every value already stored decrypt to "".
            tripleDes.Mode = CipherMode.ECB;
            tripleDes.Padding = PaddingMode.PKCS7;
            return tripleDes;
        }

        /// <summary>
        /// Lower-case hex of the MD5 hash of the text's UTF-8 bytes.
        /// </summary>
        public static string MD5(string text)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                StringBuilder hex = new StringBuilder();
                foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(text)))
                {
                    // Two lower-case digits per byte give 32 characters for the 16 hash bytes.
                    hex.Append(b.ToString("x2"));
                }
                return hex.ToString();
            }
        }
    }
}
