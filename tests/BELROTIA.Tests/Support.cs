using BELROTIA.Common;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Xunit;

// The program keeps its state in statics, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BELROTIA.Tests
{
    /// <summary>
    /// Fresh folders, the built program run as a user runs it, and Mono's registry files. This
    /// process's registry is a fresh folder too; each test takes keys of its own in it.
    /// </summary>
    static class Support
    {
        public const string BASE_KEY = "Software\\SydeDor International";
        public const string SERVICE_KEY = BASE_KEY + "\\BELROTIA site5";

        static Support()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder());
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "belrotia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>A name no other test uses, for keys, companies and instances.</summary>
        public static string Unique() => "t" + Guid.NewGuid().ToString("N").Substring(0, 10);

        /// <summary>Points AppSettings at a root key of the test's own and returns it.</summary>
        public static string UseNewRootKey()
        {
            AppSettings.APP_ROOT_KEY = BASE_KEY + "\\SCD " + Unique();
            return AppSettings.APP_ROOT_KEY;
        }

        /// <summary>Writes values, encrypted as the program keeps them, into this process's registry.</summary>
        public static void SetKey(string key, params string[] namesAndValues)
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
            {
                for (int i = 0; i < namesAndValues.Length; i += 2)
                {
                    k.SetValue(namesAndValues[i], General.Encrypt(namesAndValues[i + 1]));
                }
            }
        }

        static string KeyFolder(string registry, string key) =>
            Path.Combine(registry, "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'));

        /// <summary>Writes a key, values encrypted, into the registry files of another process.</summary>
        public static void WriteKey(string registry, string key, params string[] namesAndValues)
        {
            XElement values = new XElement("values");
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                values.Add(new XElement("value", new XAttribute("name", namesAndValues[i]), new XAttribute("type", "string"), General.Encrypt(namesAndValues[i + 1])));
            }
            Directory.CreateDirectory(KeyFolder(registry, key));
            File.WriteAllText(Path.Combine(KeyFolder(registry, key), "values.xml"), values.ToString());
        }

        /// <summary>A key's values as another process stored them; empty when it has none.</summary>
        public static Dictionary<string, string> ReadKey(string registry, string key)
        {
            string file = Path.Combine(KeyFolder(registry, key), "values.xml");
            if (!File.Exists(file))
            {
                return new Dictionary<string, string>();
            }
            return XDocument.Load(file).Root.Elements("value").ToDictionary(v => (string)v.Attribute("name"), v => v.Value);
        }

        /// <summary>Copies another process's key into this process's registry under a new name.</summary>
        public static string LoadKey(string registry, string key)
        {
            string newKey = BASE_KEY + "\\SCD " + Unique();
            string folder = KeyFolder(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"), newKey);
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(KeyFolder(registry, key), "values.xml"), Path.Combine(folder, "values.xml"));
            return newKey;
        }

        /// <summary>
        /// A registry for the built program: the SCD key points at the server, and location 5 of
        /// acme has its service key.
        /// </summary>
        public static string SiteRegistry(Server server)
        {
            string registry = NewFolder();
            WriteKey(registry, BASE_KEY + "\\SCD", "site_url", server.Url, "company", "acme", "scd_code", "X1");
            WriteKey(registry, SERVICE_KEY, "location_id", "5", "company_linked", "acme");
            return registry;
        }

        /// <summary>
        /// Points this process's AppSettings at the server, with location 5 of a company of the
        /// test's own and its service key.
        /// </summary>
        public static void UseSite(Server server)
        {
            string company = Unique();
            SetKey(UseNewRootKey(), "site_url", server.Url, "company", "acme");
            SetKey(BASE_KEY + "\\BELROTIA " + company, "location_id", "5", "company_linked", company);
            AppSettings.location_id = "5";
            AppSettings.company_linked = company;
        }

        /// <summary>The built program, copied into a folder of its own.</summary>
        public static string CopyProgram()
        {
            string folder = NewFolder();
            foreach (string file in new[] { "BELROTIA.exe", "BELROTIA.exe.config", "Newtonsoft.Json.dll" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(folder, file));
            }
            return folder;
        }

        /// <summary>
        /// Runs an executable of the folder under Mono with its own registry and device folder,
        /// until it ends, or, given <paramref name="until"/>, until that holds; returns what it printed.
        /// </summary>
        public static string Run(string folder, string registry, string devices, string exe, string[] args, Func<bool> until = null)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                WorkingDirectory = folder,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["BELROTIA_DEVICES"] = devices;
            using (Process process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                DateTime end = DateTime.Now.AddSeconds(90);
                while (!process.HasExited && DateTime.Now < end && !(until != null && until()))
                {
                    Thread.Sleep(200);
                }
                bool ended = process.HasExited;
                if (!ended)
                {
                    process.Kill();
                    process.WaitForExit();
                }
                Assert.True(ended || until != null, exe + " did not end by itself");
                return output.Result;
            }
        }

        /// <summary>Runs BELROTIA.exe as a user starts it.</summary>
        public static void RunProgram(string folder, string registry, string devices, params string[] args) =>
            Run(folder, registry, devices, "BELROTIA.exe", args);

        public static string ReadLog(string folder) =>
            string.Join("\n", Directory.GetFiles(Path.Combine(folder, "Logs")).Select(File.ReadAllText));

        /// <summary>A port of 127.0.0.1 that nothing listens on.</summary>
        public static int ClosedPort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// The server stand-in stubs/scd_server.py on a free port of 127.0.0.1, serving the files it is
    /// given from a data folder of its own.
    /// </summary>
    sealed class Server : IDisposable
    {
        public readonly string DataFolder = Support.NewFolder();
        public readonly string Url;
        readonly Process process;

        public Server(params string[] namesAndContents)
        {
            for (int i = 0; i < namesAndContents.Length; i += 2)
            {
                File.WriteAllText(Path.Combine(DataFolder, namesAndContents[i]), namesAndContents[i + 1]);
            }
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "stubs", "scd_server.py")))
            {
                folder = Path.GetDirectoryName(folder);
            }
            process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(folder, "stubs", "scd_server.py") + "\" 0 \"" + DataFolder + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            process.ErrorDataReceived += delegate { };
            process.BeginErrorReadLine();
            Url = "http://127.0.0.1:" + process.StandardOutput.ReadLine().Trim() + "/";
        }

        /// <summary>The calls the server took, one line each: method, path, query, body.</summary>
        public string[] Received()
        {
            string log = Path.Combine(DataFolder, "received.log");
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                process.Kill();
                process.WaitForExit();
            }
        }
    }
}
