/*
 * Runs one export rule end to end against a 150-row SQLite table, posting the files to an
 * UploadService. The first run must send ranges of 100 rows named by their bounds and keep copies
 * in LastTx and last. A second run after edits must send only one diff file with the new and
 * changed entities. When no service answers, the range files must stay in Output and no LastTx
 * folder may be made.
 */
using System.Data;
using System.IO;
using System.Linq;

using Xunit;

using MqCenCore;

namespace VNExtConnector.Tests
{
    public class RangeExportTests
    {
        /// <summary>
        /// A source of 150 entities E001..E150.
        /// </summary>
        static TestSite Site(string serviceURL)
        {
            // tSID is the key the rule's ranges and diffs are built on.
            TestSite site = new TestSite(serviceURL, "CREATE TABLE Entities (tSID TEXT, Name TEXT, Source_Timestamp TEXT)");

            // The ids are padded to three digits, so their text order matches their numeric order;
            // E100 sorts after E099, so each range holds consecutive ids.
            site.Execute(Enumerable.Range(1, 150).Select(i => "INSERT INTO Entities VALUES ('E" + i.ToString("000") + "', 'PC" + i + "', '2026-12-01')").ToArray());

            return site;
        }

        /// <summary>
        /// One export rule run as ESA runs it.
        /// </summary>
        static string Run(TestSite site)
        {
            // The rule table is built in memory with only the columns this run needs; the
            // tImportRuleFolder value comes back as the first part of each UploadService key.
            DataTable rules = new DataTable();
            rules.Columns.Add("tSQLSelect");
            rules.Columns.Add("tSQLFrom");
            rules.Columns.Add("tTargetPath");
            rules.Columns.Add("tImportRuleFolder");
            rules.Rows.Add("tSID, Name, Source_Timestamp", "Entities", "Computers", "ImportComputers");

            ExtConnectorConfiguration conf = site.Configuration();
            ExtSystemFileTx fileTx = new ExtSystemFileTx(conf.Settings, site.Output);
            fileTx.Prepare();

            ExtSystemQueryRule queryRule = new ExtSystemQueryRule(conf.Settings);
            queryRule.Load(rules.Rows[0]);

            string log;
            // The query is run with the source database, the prepared fileTx and the output
            // folder; the log it returns is checked for its counts.
            new ESA_EntGrpQuery_DiffPerEntity_VarFiles(site.Output, conf.Settings).QueryAndTransfer(queryRule, conf.GetSourceDS(), fileTx, out log);

            return log;
        }

        static string[] IDs(DataSet data)
        {
            // The cast needs tSID to arrive as text in the posted XML.
            return data.Tables[0].Rows.Cast<DataRow>().Select(r => (string)r["tSID"]).ToArray();
        }

        [Fact]
        public void FirstRunSendsEachRangeWithTheConnectorColumns()
        {
            using (UploadService service = new UploadService())
            using (TestSite site = Site(service.URL))
            {
                Run(site);

                // The second range is named 101-200 although the table ends at 150, so names carry
                // the range bounds, not the last row. Ordering by key length puts the shorter
                // 1-100 name first.
                Assert.Equal(new[] { "ImportComputers/Computers_1-100.range.xml", "ImportComputers/Computers_101-200.range.xml" }, service.Received.Keys.OrderBy(k => k.Length));
                Assert.Equal(100, IDs(service.Received["ImportComputers/Computers_1-100.range.xml"]).Length);

                DataTable second = service.Received["ImportComputers/Computers_101-200.range.xml"].Tables[0];
                Assert.Equal("E101", second.Rows[0]["tSID"]);
                Assert.Equal(50, second.Rows.Count);
                Assert.All(second.Rows.Cast<DataRow>(), r => Assert.Equal("ORG1|LOC1", r["Organization"] + "|" + r["Location"]));

                // After a successful upload, both folders must hold a copy of each range file.
                foreach (string folder in new[] { "LastTx", "last" })
                {
                    Assert.True(File.Exists(Path.Combine(site.Output, folder, "Computers_1-100.range.xml")));
                    Assert.True(File.Exists(Path.Combine(site.Output, folder, "Computers_101-200.range.xml")));
                }
            }
        }

        [Fact]
        public void SecondRunSendsOnlyChangedAndNewEntities()
        {
            using (UploadService service = new UploadService())
            using (TestSite site = Site(service.URL))
            {
                Run(site);
                service.Received.Clear();

                // E010 is deleted in range 1, E151 is added in range 2, and E120 is renamed. E050
                // only changes Source_Timestamp, which must not count as a change.
                site.Execute("DELETE FROM Entities WHERE tSID = 'E010'",
                             "INSERT INTO Entities VALUES ('E151', 'PC151', '2026-12-01')",
                             "UPDATE Entities SET Name = 'Renamed' WHERE tSID = 'E120'",
                             "UPDATE Entities SET Source_Timestamp = '2026-12-02' WHERE tSID = 'E050'");

                string log = Run(site);

                // Range 1-100 sends nothing, since a deletion and a Source_Timestamp-only change
                // leave no rows to post.
                Assert.Equal(new[] { "ImportComputers/Computers_101-200.diff.xml" }, service.Received.Keys);
                Assert.Equal(new[] { "E120", "E151" }, IDs(service.Received["ImportComputers/Computers_101-200.diff.xml"]));
                // Only E120 counts as changed; E151 is new, not changed.
                Assert.Contains("Changed entities:1", log);
            }
        }

        [Fact]
        public void FilesStayInOutputWhenTheServiceDoesNotAnswer()
        {
            // The port is freed before use, so nothing listens on it and each post fails.
            using (TestSite site = Site("http://127.0.0.1:" + TestSite.FreePort() + "/"))
            {
                Run(site);

                Assert.True(File.Exists(Path.Combine(site.Output, "Computers_1-100.range.xml")));
                Assert.True(File.Exists(Path.Combine(site.Output, "Computers_101-200.range.xml")));
                // With no upload succeeding, the LastTx copies must not be made.
                Assert.False(Directory.Exists(Path.Combine(site.Output, "LastTx")));
            }
        }
    }
}
