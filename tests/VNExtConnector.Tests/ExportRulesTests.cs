/*
 * Tests how export rules are loaded. An old rules file in a site folder is read and written back
 * in the new format. The rules file shipped beside the test program picks one of two inventory
 * views by how many installed-software rows the source holds. The SQL of the second shipped rule
 * is run directly on the SQLite source, and its rows are checked.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;

using Xunit;

namespace VNExtConnector.Tests
{
    public class ExportRulesTests
    {
        /// <summary>
        /// Only ResourceID and ProductName0 are filled by these tests; the other columns stay null.
        /// </summary>
        const string INSTALLED_SOFTWARE = "CREATE TABLE v_GS_INSTALLED_SOFTWARE (ResourceID INTEGER, ProductName0 TEXT, ProductVersion0 TEXT, Publisher0 TEXT, TimeStamp TEXT)";

        /// <summary>
        /// The shipped VNExportRules.xml is read from this folder by the second and third tests,
        /// not from the site folder.
        /// </summary>
        static string ProgramFolder = AppDomain.CurrentDomain.BaseDirectory;

        [Fact]
        public void OldRulesFileIsReadAndWrittenInTheNewFormat()
        {
            // There is no source SQL, but the TestSite constructor still runs Execute, which
            // leaves an empty source.db for GetSourceDS to open.
            using (TestSite site = new TestSite(""))
            {
                // The rule is in the old file name and element layout; the test expects
                // GetFromFile to also write VNExportRules.xml into the same folder.
                File.WriteAllText(Path.Combine(site.Folder, "MqExportRules.xml"),
                    "<Rules><Rule><nDSID>3</nDSID><tSQLSelect>Id AS tSID</tSQLSelect><tSQLFrom>Assets</tSQLFrom><tTargetPath>Assets</tTargetPath></Rule></Rules>");

                DataTable rules = ExtSystemQueryRule.GetFromFile(site.Folder, site.Configuration().GetSourceDS());

                Assert.Equal("Assets", rules.Rows[0]["tSQLFrom"]);

                DataSet written = new DataSet();
                // This is read back without a given schema, and the assertion below needs nDSID to
                // come back as the text "3".
                written.ReadXml(Path.Combine(site.Folder, "VNExportRules.xml"));
                Assert.Equal("3", written.Tables[0].Rows[0]["nDSID"]);
            }
        }

        /// <summary>
        /// With 19 rows the second rule must read v_Add_Remove_Programs, and with 20 it must read
        /// v_GS_INSTALLED_SOFTWARE; the first rule reads v_R_System in both cases.
        /// </summary>
        [Theory]
        [InlineData(19, "v_Add_Remove_Programs")]
        [InlineData(20, "v_GS_INSTALLED_SOFTWARE")]
        public void SCCMRulesSwitchToARPWhenFewInstallationsAreInventoried(int installations, string expectedFrom)
        {
            using (TestSite site = new TestSite("", INSTALLED_SOFTWARE))
            {
                site.Execute(Enumerable.Range(1, installations).Select(i => "INSERT INTO v_GS_INSTALLED_SOFTWARE (ResourceID, ProductName0) VALUES (" + i + ", 'App')").ToArray());

                // The rules come from ProgramFolder, so only the row count in the site's database
                // changes the result.
                DataTable rules = ExtSystemQueryRule.GetFromFile(ProgramFolder, site.Configuration().GetSourceDS());

                Assert.Equal("v_R_System", rules.Rows[0]["tSQLFrom"]);
                Assert.Equal(expectedFrom, rules.Rows[1]["tSQLFrom"]);
            }
        }

        [Fact]
        public void LicensedApplicationsRuleDiscardsUpdatesAndRuntimesAndAddsTheConnectorColumns()
        {
            using (TestSite site = new TestSite("", INSTALLED_SOFTWARE))
            {
                // The four rows cover two resources; only the two application rows are expected
                // back, in this order, and the runtime and update rows are dropped.
                site.Execute("INSERT INTO v_GS_INSTALLED_SOFTWARE (ResourceID, ProductName0) VALUES " +
                             "(1, 'Adobe Acrobat DC'), (1, 'Microsoft Visual C++ 2015 Redistributable'), (2, 'Security Update for Windows'), (2, 'Microsoft Office Professional Plus')");

                DataSet shipped = new DataSet();
                shipped.ReadXml(Path.Combine(ProgramFolder, "VNExportRules.xml"));

                ExtSystemQueryRule rule = new ExtSystemQueryRule(site.Configuration().Settings);
                rule.Load(shipped.Tables[0].Rows[1]);

                // The rule's SQL runs straight on the source, with no transfer or range split.
                DataTable result = site.Configuration().GetSourceDS().ExecuteQuery(rule.SQLQuery.GetSQL()).Tables[0];

                Assert.Equal(new[] { "Adobe Acrobat DC", "Microsoft Office Professional Plus" }, result.Rows.Cast<DataRow>().Select(r => (string)r["ProductName"]));
                // ORG1 and LOC1 are the OrganizationID and LocationID that TestSite saved in the
                // settings.
                Assert.All(result.Rows.Cast<DataRow>(), r => Assert.Equal("ORG1|LOC1", r["Organization"] + "|" + r["Location"]));
            }
        }
    }
}
