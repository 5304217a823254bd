/*
 * Runs the SForce wrapper end to end against SForceServer.Server, started in-process on a free
 * port and stopped in Dispose. xUnit builds a new instance for each test, so each test starts with
 * only the two users and no records. The helpers do four jobs: they connect with user and server
 * URL in one tab-joined string, format UTC times as SOQL datetime literals, drain every page of an
 * open conduit, and post Add, Update and Delete lines through UpdateData with a count of each
 * kind. The tests check session sharing, the add-update-delete round trip, the owner filter,
 * change detection, the field list, paging and batching past 200 records, and failure logging.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Backend.Tests
{
    // SForce against the Salesforce stand-in, started in-process with the users alice and bob
    public class SForceTests : IDisposable
    {
        private readonly SForceServer.Server m_server = new SForceServer.Server();

        public SForceTests()
        {
            m_server.Start(Prosody.FreePort(), new Dictionary<string, string> { { "alice@example.com", "secret" }, { "bob@example.com", "pw" } });
        }

        public void Dispose()
        {
            m_server.Stop();
        }

        private SForce.SForce Connect(string sUser, string sPassword)
        {
            SForce.SForce sf = new SForce.SForce();
            // The login string carries the server URL after a tab, so the wrapper connects to this
            // server rather than its default.
            Assert.True(sf.Connect(sUser + "\t" + m_server.Url, sPassword));
            return sf;
        }

        private static string Soql(DateTime date)
        {
            // The literal 'T' and 'Z' assume the time is already UTC, and every caller passes a
            // DateTime.UtcNow value. Fractions of a second are dropped.
            return date.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        private static string[] Lines(string sText)
        {
            // RemoveEmptyEntries drops the empty entry that follows a trailing CRLF.
            return sText.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        // Every record line of the open conduit, all pages
        private static string[] Read(SForce.SForce sf)
        {
            string sAll = "";
            string sRecords;
            // GetRecordsAsString returns true while more pages follow. The call that returns false
            // still fills sRecords with the last page, which is why that page is added after the
            // loop.
            while (sf.GetRecordsAsString(out sRecords))
            {
                sAll += sRecords;
            }
            return Lines(sAll + sRecords);
        }

        private static string Post(SForce.SForce sf, params string[] saLines)
        {
            string sIds;
            // Counts come from each line's first word. Three Add lines give 3, 0 and 0.
            Assert.True(sf.UpdateData(string.Join("\r\n", saLines), saLines.Count(l => l.StartsWith("Add")),
                saLines.Count(l => l.StartsWith("Update")), saLines.Count(l => l.StartsWith("Delete")), out sIds));
            return sIds;
        }

        [Fact]
        public void ConnectGivesASessionThatASecondSForceJoins()
        {
            string sSessionID;
            string sURL;
            Assert.True(Connect("alice@example.com", "secret").GetSessionID(out sSessionID, out sURL));
            Assert.StartsWith(m_server.Url, sURL);

            SForce.SForce joined = new SForce.SForce();
            Assert.True(joined.SessionConnect(sURL, sSessionID));
            string sDateTime;
            Assert.True(joined.GetServerTime(out sDateTime));
            Assert.InRange(DateTime.Parse(sDateTime), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void UpdateDataAddsUpdatesAndDeletes()
        {
            SForce.SForce sf = Connect("alice@example.com", "secret");
            // One second back, so that the window covers every change made by this test.
            string sBefore = Soql(DateTime.UtcNow.AddSeconds(-1));
            string[] saIds = Lines(Post(sf, "Add\tAccount\tcl-1\tName=Acme", "Add\tContact\tcl-2\tLastName=Lee\tPhone=555", "Add\tEvent\tcl-3\tSubject=Meet"));
            Assert.Equal(new string[] { "cl-1", "cl-2", "cl-3" }, saIds.Select(l => l.Split('\t')[0]));
            string[] saSForceIds = saIds.Select(l => l.Split('\t')[1]).ToArray();

            // "Phone=" with no value clears the field, and AccountId links the contact to the
            // Account created above, which is why Account.Name reads back as Acme.
            Post(sf, "Update\tContact\t" + saSForceIds[1] + "\tPhone=\tAccountId=" + saSForceIds[0] + "\tDescription=a\u0006b=c",
                "Delete\t" + saSForceIds[2]);

            Assert.True(sf.OpenConduit('A'));
            string sFields;
            Assert.True(sf.GetFieldList(out sFields));
            // Fields are located by name in GetFieldList's comma-and-space list, not by fixed
            // position.
            List<string> fields = sFields.Split(new string[] { ", " }, StringSplitOptions.None).ToList();
            string[] saContact = Read(sf).Single().Split('\t');
            Assert.Equal(saSForceIds[1], saContact[fields.IndexOf("Id")]);
            Assert.Equal("Acme", saContact[fields.IndexOf("Account.Name")]);
            Assert.Equal("Lee", saContact[fields.IndexOf("LastName")]);
            Assert.Equal("", saContact[fields.IndexOf("Phone")]);
            Assert.Equal("a\u0006b\u0005c", saContact[fields.IndexOf("Description")]);

            Assert.True(sf.OpenModified('D', sBefore));
            // The deleted Event's Id is the only row since sBefore.
            Assert.Equal(new string[] { saSForceIds[2] }, Read(sf));
        }

        [Fact]
        public void ReadsEachConduitWithOrWithoutTheOwnerFilter()
        {
            Post(Connect("bob@example.com", "pw"), "Add\tAccount\tb\tName=Bob Corp");
            SForce.SForce sf = Connect("alice@example.com", "secret");
            Post(sf, "Add\tAccount\ta\tName=Alice Inc");
            foreach (char cType in "ACDTOM")
            {
                Assert.True(sf.OpenConduit(cType));
            }

            Assert.True(sf.OpenConduit('C'));
            Assert.Equal(new string[] { "Alice Inc" }, Read(sf).Select(l => l.Split('\t')[2]));
            sf.SetFilter(1);
            Assert.True(sf.OpenConduit('C'));
            // SetFilter(1) adds bob's account to the result. Field 2 holds the Name, and bob's
            // record is listed first because it was created first.
            Assert.Equal(new string[] { "Bob Corp", "Alice Inc" }, Read(sf).Select(l => l.Split('\t')[2]));
            // A start a minute ahead matches nothing.
            Assert.True(sf.OpenModified('C', Soql(DateTime.UtcNow.AddMinutes(1))));
            Assert.Empty(Read(sf));
        }

        [Fact]
        public void IsUpdatedLooksAtEachConduit()
        {
            SForce.SForce sf = Connect("alice@example.com", "secret");
            string sBefore = Soql(DateTime.UtcNow.AddSeconds(-1));
            Assert.False(sf.IsUpdated("ACD", sBefore));
            Post(sf, "Add\tEvent\te\tSubject=Meet");
            // True because at least one of the listed conduits changed after sBefore.
            Assert.True(sf.IsUpdated("AD", sBefore));
            Assert.False(sf.IsUpdated("AD", Soql(DateTime.UtcNow.AddMinutes(1))));
        }

        [Fact]
        public void GetFieldsListsTheContactTextFields()
        {
            string sFields;
            Assert.True(Connect("alice@example.com", "secret").GetFields(out sFields));
            // Every name, including the last, is followed by a tab.
            Assert.Equal("FirstName\tLastName\tPhone\tEmail\tDescription\t", sFields);
        }

        [Fact]
        public void MoreThanOnePageAndMoreThan200RecordsInOneUpdateData()
        {
            SForce.SForce sf = Connect("alice@example.com", "secret");
            // 260 Add lines take CreateRecords through a batch of 200 and one of 60, and the
            // returned lines keep the input order.
            string[] saLines = Lines(Post(sf, Enumerable.Range(0, 260).Select(i => "Add\tContact\tcl" + i + "\tLastName=N" + i).ToArray()));
            Assert.Equal(Enumerable.Range(0, 260).Select(i => "cl" + i), saLines.Select(l => l.Split('\t')[0]));
            string[] saIds = saLines.Select(l => l.Split('\t')[1]).ToArray();
            Assert.Equal(260, saIds.Distinct().Count(id => id.StartsWith("003")));

            // SOQL times are cut to whole seconds, so waiting past a second keeps the creates
            // before sCreated and leaves only the updates in the window.
            Thread.Sleep(1100);
            string sCreated = Soql(DateTime.UtcNow);
            Post(sf, saIds.Select(id => "Update\tContact\t" + id + "\tPhone=1").ToArray());

            Assert.True(sf.OpenModified('A', sCreated));
            string sRecords;
            Assert.True(sf.GetRecordsAsString(out sRecords));
            // 260 updated records come as a page of 250, then a last page of 10.
            Assert.Equal(250, Lines(sRecords).Length);
            Assert.False(sf.GetRecordsAsString(out sRecords));
            Assert.Equal(10, Lines(sRecords).Length);
        }

        [Fact]
        public void FailuresReturnFalseAndAreLogged()
        {
            string sLog = Path.GetTempFileName();
            string sErrorLog = Path.GetTempFileName();
            SForce.SForce sf = new SForce.SForce();
            sf.SetLogPaths(sLog, sErrorLog);
            string sSessionID;
            string sURL;
            // Without a Connect there is no session to report.
            Assert.False(sf.GetSessionID(out sSessionID, out sURL));

            Assert.True(sf.Connect("alice@example.com\t" + m_server.Url, "secret"));
            // "yesterday" is not a SOQL datetime, so the query fails and the call returns false.
            Assert.False(sf.IsUpdated("A", "yesterday"));
            Assert.False(sf.OpenModified('O', "yesterday"));
            Assert.Contains("Exception: DLL OpenConduit('O')", File.ReadAllText(sLog));
            // The server's error code reaches the error log through the exception message.
            Assert.Contains("MALFORMED_QUERY", File.ReadAllText(sErrorLog));
        }
    }
}
