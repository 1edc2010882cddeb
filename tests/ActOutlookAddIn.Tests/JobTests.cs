using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ActOutlookAddIn.Tests
{
    /// <summary>One test a job of JOBS.md, with the add-in started in the Outlook host stand-in.</summary>
    public class JobTests
    {
        [Fact]
        public void Start_connects_lists_the_database_enables_the_ribbon_and_asks_for_first_set_up()
        {
            using (var server = new CrmServer())
            {
                string output = Outlook.Run(Outlook.Home(server), "folder contacts \"Act! Address Book\"\n" + Outlook.Ready + "ribbon\nlist contacts\nwait 1500");

                Assert.Contains("* Sales", output);
                Assert.Contains("QuickAttachToContacts: Quick Attach to Contacts [enabled]", output);
                Assert.Contains("[message box] CRM for Outlook: Please set up your preferences", output);
                Assert.DoesNotContain("folder Act! Address Book", output);
                Assert.Single(server.WaitFor("/api/preferences", p => p.Any(IsSetupDate)).Where(IsSetupDate));
            }
        }

        private static bool IsSetupDate(JToken preference) => (string)preference["name"] == "U1_EMAIL/ACTEMAIL/INITIALOUTLOOKSETUPDATE"
            || (string)preference["Name"] == "U1_EMAIL/ACTEMAIL/INITIALOUTLOOKSETUPDATE";
    }
}
