using BELROTIA.Common;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BELROTIA.Tests
{
    public class UpdateTests
    {
        /// <summary>Runs UpdateProgram's calls with a registry holding the given service companies.</summary>
        static string[] RunUpdate(string registry, params string[] calls)
        {
            string folder = Support.CopyProgram();
            // The test executable and its xunit assemblies are copied next to the program, because
            // that executable is what runs the calls.
            foreach (string file in new[] { "BELROTIA.Tests.exe", "BELROTIA.Tests.exe.config", "xunit.core.dll", "xunit.abstractions.dll" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(folder, file));
            }
            // The Logs folder must exist before the run. Exactly one update log must appear in it.
            Directory.CreateDirectory(Path.Combine(folder, "Logs"));
            string[] printed = Support.Run(folder, registry, Support.NewFolder(), "BELROTIA.Tests.exe", calls).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Contains("in ", File.ReadAllText(Directory.GetFiles(Path.Combine(folder, "Logs"), "*-LORRITOR-SCD_Update_").Single()));
            return printed;
        }

        static string ServicesRegistry(params string[] companies)
        {
            string registry = Support.NewFolder();
            for (int i = 0; i < companies.Length; i++)
            {
                // Each company gets its own service key "BELROTIA s<i>" with location_id 5 + i.
                Support.WriteKey(registry, Support.BASE_KEY + "\\BELROTIA s" + i, "location_id", (5 + i).ToString(), "company_linked", companies[i]);
            }
            return registry;
        }

        [Fact]
        public void StopServicesStopsEachAndStartServicesStartsTheFirstStopped()
        {
            string registry = ServicesRegistry("acme", "acme");

            string[] printed = RunUpdate(registry, "start:BELROTIA s0", "start:BELROTIA s1", "stopServices", "status:BELROTIA s0", "status:BELROTIA s1", "startServices", "status:BELROTIA s0", "status:BELROTIA s1");

            // The first two lines are the start calls. Then stopServices reports True, both
            // services read Stopped, and startServices reports True.
            Assert.Equal(new[] { "True", "Stopped", "Stopped", "True" }, printed.Skip(2).Take(4));
            // Only one of the two stopped services is started again.
            Assert.Single(printed.Skip(6), status => status == "Started");
        }

        [Fact]
        public void SendMessageToServerPostsEachCompanyOnce()
        {
            using (Server server = new Server())
            {
                string registry = ServicesRegistry("acme", "beta", "acme");
                Support.WriteKey(registry, Support.BASE_KEY + "\\SCD", "company", "acme", "site_url", server.Url);

                Assert.Equal(new[] { "True" }, RunUpdate(registry, "sendMessageToServer:SendUpdateBegin"));

                string post = Assert.Single(server.Received());
                Assert.StartsWith("POST /api/SendUpdateBegin/1/0/0 ", post);
                // "acme" is listed twice but posted once, so the escaped "c" field occurs exactly
                // twice.
                Assert.Equal(2, post.Split(new[] { "\\\"c\\\":" }, StringSplitOptions.None).Length - 1);
                // Companies are sent as their MD5 hash.
                Assert.Contains(General.MD5("beta"), post);
            }
            // Without an SCD key holding site_url, nothing is posted and the call returns False.
            Assert.Equal(new[] { "False" }, RunUpdate(ServicesRegistry("acme"), "sendMessageToServer:SendUpdateBegin"));
        }
    }
}
