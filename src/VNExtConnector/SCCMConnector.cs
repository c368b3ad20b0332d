/*
 * Detects rule sets that read from the v_R_System view. For those it checks the installed-software
 * view and, when that view has fewer than 20 rows, swaps the whole rules table for the one in
 * VNExportRulesARP.xml in the same folder.
 */
using MqUtilsNET;
using VNDBUtils;
using System.IO;
using System.Data;

namespace VNExtConnector
{
    internal class SCCMConnector
    {
        const string FILE_EXPORT_RULES_ARP = "VNExportRulesARP.xml";

        static string VW_ARP = "v_Add_Remove_Programs";
        static string VW_INSTAL_SW = "v_GS_INSTALLED_SOFTWARE";
        static string VW_R_SYSTEM = "v_R_System";
        static string FLD_PRODUCT_NAME = "ProductName0";
        public const string BASE_FILE_NAME_SW_INSTALLATIONS = "SCCMInstallations";

        public static bool IsSCCMRule(DataTable dtExportRules)
        {
            bool bSCCM = false;

            foreach (DataRow dRow in dtExportRules.Rows)
            {
                // One matching rule row is enough to treat the whole table as this kind of rule
                // set.
                if (VNDataRow.Get(dRow, ExtSystemQueryRule.FLD_FROM).Contains(VW_R_SYSTEM))
                {
                    bSCCM = true;
                    break;
                }
            }

            return bSCCM;
        }
        public static void SwitchRulesIfNeeded(string rulesPath, VNDataStore ds, ref DataTable dtExportRules)
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            // At most 20 product names are selected, so the count below only tells whether the
            // view holds fewer rows than the threshold.
            sql.Select(FLD_PRODUCT_NAME, VW_INSTAL_SW, 20);//For faster evaluation with bigger tables

            int recordsCount = ds.GetRowCount(sql.GetSQL());

            if (recordsCount < 20)
            {
                string fileRules = Path.Combine(rulesPath, FILE_EXPORT_RULES_ARP);

                MqEventLog.LogInformation("SCCMConnector.SwitchRulesIfNeeded, Switching query rules to:" + fileRules + "\nRecords in " + VW_INSTAL_SW + ": " + recordsCount);

                DataSet dsExportRules = new DataSet();

                // A failed read here propagates to GetFromFile's catch, which logs it and returns
                // the original table.
                dsExportRules.ReadXml(fileRules);

                dtExportRules = dsExportRules.Tables[0];
            }
        }

    }
}
