/*
 * Holds one export rule: the source datastore id, a SELECT statement assembled from separate
 * clause columns, the output file name and the upload folder. GetFromFile reads the rules table
 * from VNExportRules.xml, creating that file once from MqExportRules.xml when it is missing. It
 * may also replace the table through SCCMConnector. Load fills a rule from one table row, adds
 * constant Organization and Location columns from the settings to the select list and applies the
 * optional special filter, which rewrites the WHERE clause.
 */
using System;
using System.Data;
using System.IO;

using VNDBUtils;
using MqCenCore;

namespace VNExtConnector
{
    class ExtSystemQueryRule : IDataLoadable
    {
        const string FILE_EXPORT_RULES_OLD = "MqExportRules.xml";
        const string FILE_EXPORT_RULES = "VNExportRules.xml";

        const string FLD_DSID = "nDSID";
        const string FLD_SELECT = "tSQLSelect";
        /// <summary>
        /// Public so SCCMConnector can read each rule row's FROM clause.
        /// </summary>
        public const string FLD_FROM = "tSQLFrom";
        const string FLD_WHERE = "tSQLWhere";
        const string FLD_ORDER_BY = "tSQLOrderBy";
        const string FLD_GROUP_BY = "tSQLGroupBy";
        const string FLD_TARGET_PATH = "tTargetPath";
        const string FLD_UPLOAD_SERVER_FOLDER = "tImportRuleFolder";
        const string FLD_SPECIAL_FILTER = "nSpecialFilter";
        const string FLD_FILTER_FIELD = "tFilterField";

        ExtConnectorSettings _settings;

        /// <summary>
        /// Values match the integer read from the nSpecialFilter column; any other value applies no
        /// filter.
        /// </summary>
        public enum SpecialFilterType
        {
            None = 0,
            IncludeOnlyLicensedApplications = 1
        }

        public SQLStatement SQLQuery { get; set; } = new SQLStatement(SQLStatement.StatementType.Select);

        public ExtSystemQueryRule(ExtConnectorSettings settings)
        {
            _settings = settings;
        }

        public int DSID { get; set; }

        public string OutputBaseFile { get; set; }

        public string UploadServerFolder { get; set; }

        public SpecialFilterType SpecialFilter { get; set; }
        public string FilterField { get; set; }

        /// <summary>
        /// Load from a data row to load datasource information, queries and paths.
        /// </summary>
        public bool Load(DataRow row)
        {
            DSID = VNDataRow.GetL(row, FLD_DSID); 
            // The row's select list is extended with the quoted organization and location ids
            // aliased as Organization and Location, so every exported row carries the configured
            // ids.
            SQLQuery.Select = VNDataRow.Get(row, FLD_SELECT) + GetConnectorSelect();
            SQLQuery.From = VNDataRow.Get(row, FLD_FROM);
            SQLQuery.Where = VNDataRow.Get(row, FLD_WHERE);
            SQLQuery.OrderBy = VNDataRow.Get(row, FLD_ORDER_BY);
            SQLQuery.GroupBy = VNDataRow.Get(row, FLD_GROUP_BY);
            // Only the file name part of the target path is kept; files are written under the
            // connector's Output folder instead.
            OutputBaseFile = Path.GetFileName(VNDataRow.Get(row, FLD_TARGET_PATH));
            UploadServerFolder = VNDataRow.Get(row, FLD_UPLOAD_SERVER_FOLDER);
            SpecialFilter = (SpecialFilterType)VNDataRow.GetL(row, FLD_SPECIAL_FILTER);
            FilterField = VNDataRow.Get(row, FLD_FILTER_FIELD);

            // Runs last, because the filter builds on the loaded Where and FilterField.
            ApplySpecialFilter();

            return true;
        }

        public static DataTable GetFromFile(string rulesPath, VNDataStore ds)
        {
            DataTable dt = null;
            
            try
            {
                DataSet ds_rule = new DataSet();

                string fileNewRules = Path.Combine(rulesPath, FILE_EXPORT_RULES);

                // Migration happens once: the converted old file is written as VNExportRules.xml,
                // which later runs read directly.
                if (!File.Exists(fileNewRules))
                {
                    //Migration from an old xml format to the new ado.net compatible xml format => Because of DSID casting error
                    ds_rule = MqUtilsNET.XML.XMLADOFileToDataSet(Path.Combine(rulesPath, FILE_EXPORT_RULES_OLD));
                    ds_rule.WriteXml(fileNewRules);
                }
                else
                {
                    ds_rule.ReadXml(fileNewRules);
                }

                // Only the first table of the rules file is used; if reading fails, the catch logs
                // it and dt stays null.
                dt = ds_rule.Tables[0];

                // The table may be replaced through the ref argument; if that step throws, dt
                // still holds the table already read.
                if (SCCMConnector.IsSCCMRule(dt))
                {
                    SCCMConnector.SwitchRulesIfNeeded(rulesPath, ds, ref dt);
                }
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }

            return dt;
        }

        private void ApplySpecialFilter()
        {
            switch (SpecialFilter)
            {
                case SpecialFilterType.IncludeOnlyLicensedApplications:
                    SWApplicationFilter.Apply_IncludeOnlyLicensedApplications(this);
                    break;
            }
        }

        private string GetConnectorSelect()
        {
            // The ids are written as quoted literals, so every row of a rule gets the same
            // constant Organization and Location values.
            return ", " + MqUtilsNET.VNString.SurroundSingleQuote(_settings.OrganizationID) + " AS " + MqUtilsNET.MqCenUtils.BracketString("Organization") + 
                   ", " + MqUtilsNET.VNString.SurroundSingleQuote(_settings.LocationID) + " AS " + MqUtilsNET.MqCenUtils.BracketString("Location");
        }
    }
}
