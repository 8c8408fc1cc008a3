using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    // Runs the Dynamics 365 stand-in in this process and a browser script that records the URLs it is given.
    public class CallTests : IDisposable
    {
        /// <summary>
        /// These are the seeded contact's contactid and the account's accountid, so Page can build
        /// the exact URLs the plug-in should open for them.
        /// </summary>
        const string Mobile = "7a1c2f0e-0000-0000-0000-000000000001", Account = "3b9d8e7f-0000-0000-0000-000000000001";
        readonly YsDynamics365Plugin.YsDynamics365Plugin plugin = new YsDynamics365Plugin.YsDynamics365Plugin();
        readonly Dynamics365.Server server;
        readonly string root, browser;

        public CallTests()
        {
            string folder = SetupTests.NewFolder();
            // Newtonsoft's parser accepts these single-quoted strings. The contact has a mobile
            // and a landline number and the account has one landline, so a test can look up a
            // number that matches the contact, the account or neither.
            File.WriteAllText(Path.Combine(folder, "records.json"), "{'contacts':[{'contactid':'" + Mobile + "','telephone1':'+861087654321','mobilephone':'+8613812345678','description':'Met at the fair.'}]," +
                "'accounts':[{'accountid':'" + Account + "','telephone1':'+8675522334455','description':'Key account.'}]}");
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            server = new Dynamics365.Server(root + "/", Path.Combine(folder, "records.json"));
            server.Start();
            browser = Path.Combine(folder, "browser.sh");
            // The script appends its first argument to a file named after itself plus ".urls", so
            // each URL it is given becomes one line there; chmod lets it run directly.
            File.WriteAllText(browser, "#!/bin/sh\necho \"$1\" >> \"$0.urls\"\n");
            Process.Start("chmod", "+x " + browser).WaitForExit();
            // Signs in with the Web API's root, as a client is usually given it.
            Assert.Equal("", plugin.AccessToken(new object[] { root + "/api/data/v8.2/", Guid.NewGuid().ToString() }).Result);
        }

        public void Dispose() => server.Stop();

        string[] Opened(int count)
        {
            // Waits at most 100 × 100 ms, about ten seconds, for count lines. With count 0 and no
            // file yet, the condition stays true, so the loop waits the full ten seconds and then
            // returns an empty array.
            for (int i = 0; i < 100 && (!File.Exists(browser + ".urls") || File.ReadAllLines(browser + ".urls").Length < count); i++) Thread.Sleep(100);
            return File.Exists(browser + ".urls") ? File.ReadAllLines(browser + ".urls") : new string[0];
        }

        string Page(string table, string id) => $"{root}/main.aspx?navbar=off&cmdbar=false&pagetype=entityrecord&etn={table}&id={id}";

        JObject Record(string table, string id) => server.Records[table + "s"].Cast<JObject>().Single(r => (string)r[table + "id"] == id);

        [Fact]
        public async Task ShowContactOpensTheContactElseTheAccount()
        {
            Assert.Equal("", await plugin.ShowContact(new object[] { "+8613812345678", "8", "0", browser }));
            Assert.Equal(new[] { Page("contact", Mobile) }, Opened(1));
            // The account is stored as +8675522334455, yet this national form with a leading 0
            // must still find it; the page is the second line of the file.
            await plugin.ShowContact(new object[] { "075522334455", "8", "0", browser });
            Assert.Equal(Page("account", Account), Opened(2)[1]);
            // An empty number is expected to give "402".
            Assert.Equal("402", await plugin.ShowContact(new object[] { "", "8", "0", browser }));
        }

        [Fact]
        public async Task ShowContactCreatesAContactOnlyWhenAsked()
        {
            // With "0" in the third field, an unknown number must open nothing; the test waits a
            // second, and Opened(0) then waits up to ten seconds more before it finds no file.
            await plugin.ShowContact(new object[] { "+8613900001111", "8", "0", browser });
            Thread.Sleep(1000);
            Assert.Empty(Opened(0));
            await plugin.ShowContact(new object[] { "+8613900001111", "8", "1", browser });
            // From +8613900001111 the new contact is expected to keep only the last eight digits,
            // "00001111", and to get the placeholder last name checked below.
            JObject created = server.Records["contacts"].Cast<JObject>().Single(r => (string)r["mobilephone"] == "00001111");
            Assert.Equal("Edit Last Name", (string)created["lastname"]);
            Assert.Equal(new[] { Page("contact", (string)created["contactid"]) }, Opened(1));
            // A contact query that fails with a server error creates no second contact.
            var contacts = (JArray)server.Records["contacts"];
            contacts.Add(JValue.CreateNull());
            await plugin.ShowContact(new object[] { "+8613812345678", "8", "1", browser });
            // Three entries: the seeded contact, the contact created above and the null; a contact
            // created after the failed query would make it four.
            Assert.Equal(3, contacts.Count);
        }

        [Fact]
        public async Task SetParamsSignsInAgainAfterClearToken()
        {
            await plugin.ClearToken();
            // The ADAL stub refuses a client id that is not a GUID, so an empty id gives false and
            // a new GUID gives true.
            Assert.Equal(false, await plugin.SetParams(new object[] { root, "" }));
            Assert.Equal(true, await plugin.SetParams(new object[] { root, Guid.NewGuid().ToString() }));
            await plugin.ShowContact(new object[] { "13812345678", "8", "0", browser });
            Assert.Equal(new[] { Page("contact", Mobile) }, Opened(1));
        }

        [Fact]
        public async Task StoreCallInformationPutsTheCallFirst()
        {
            // 10:00:00 to 10:01:01 is 61 seconds and must read "2 minutes", so part minutes count
            // as whole ones. The number shows only its last eight digits, and the new line goes
            // before the old description, separated by CRLF.
            Assert.Equal("", await plugin.StoreCallInformation(new object[] { "13812345678", "8", "Inbound", "Answered", "2026-12-13 10:00:00", "2026-12-13 10:01:01" }));
            Assert.Equal($"{new DateTime(2026, 12, 13, 10, 0, 0)}: Inbound call from number 12345678 (2 minutes)\r\nMet at the fair.", (string)Record("contact", Mobile)["description"]);
            await plugin.StoreCallInformation(new object[] { "75522334455", "8", "Outbound", "Busy", "2026-12-13 11:00:00", "2026-12-13 11:00:30" });
            // A "Busy" outbound call is written as "Not answered outbound call to".
            Assert.Equal($"{new DateTime(2026, 12, 13, 11, 0, 0)}: Not answered outbound call to number 22334455\r\nKey account.", (string)Record("account", Account)["description"]);
        }

        [Fact]
        public async Task StoreCallInformationWithABadTimeOrNoRecord()
        {
            string before = server.Records.ToString();
            // No record matches +8613900001111, so every record must stay exactly as it was.
            await plugin.StoreCallInformation(new object[] { "+8613900001111", "8", "Inbound", "Answered", "2026-12-13 10:00:00", "2026-12-13 10:01:01" });
            Assert.Equal(before, server.Records.ToString());
            // 87654321 matches the contact's landline +861087654321 by its last eight digits; the
            // start time "13/12/2026 10:00" is in another format, and the test expects 0 minutes.
            await plugin.StoreCallInformation(new object[] { "87654321", "8", "Inbound", "Answered", "13/12/2026 10:00", "2026-12-13 10:05:00" });
            Assert.EndsWith(": Inbound call from number 87654321 (0 minutes)\r\nMet at the fair.", (string)Record("contact", Mobile)["description"]);
            // A country code that is not a number, "eight", is expected to give "402".
            Assert.Equal("402", await plugin.StoreCallInformation(new object[] { "87654321", "eight", "Inbound", "Answered", "2026-12-13 10:00:00", "2026-12-13 10:05:00" }));
        }
    }
}
