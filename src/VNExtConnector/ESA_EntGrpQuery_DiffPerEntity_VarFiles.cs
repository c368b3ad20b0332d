/*
 * Exports one rule's query result in consecutive SID ranges of 100 entities and sends only what
 * changed since the previous run. For each range it fetches the rows and saves them to a temporary
 * XML file. It then compares them with that range's copy in the last folder and uploads either the
 * changed rows as a .diff.xml file or, when no copy exists, the whole range as a .range.xml file.
 * Finally it makes the new data the last copy. SIDs missing from their own range's copy are looked
 * up in nearby range copies, since an entity can move between ranges from one run to the next.
 */
using System;
using System.Data;
using System.IO;

using VNDBUtils;
using MqUtilsNET;
using MqCenCore;

namespace VNExtConnector
{
    /// <summary>
    /// External System Adapter for Entity group queries - That generate different results per entity
    /// </summary>
    class ESA_EntGrpQuery_DiffPerEntity_VarFiles
    {
        const string COL_SOURCE_TIMESTAMP = "Source_Timestamp";
        const string FLD_SID = "tSID";
        const string FLD_ORG = "Organization";
        const string FLD_LOC = "Location";

        /// <summary>
        /// Width of each SID range: with 100 the loop fetches 1-100, 101-200 and so on, and
        /// GetFilesToSearch looks one and two widths to either side.
        /// </summary>
        private int _entitiesPerGroup { get; set; } = 100;

        /// <summary>
        /// Passed as the excluded columns to both the in-range and the out-of-range comparison; it
        /// holds only the source timestamp column.
        /// </summary>
        string[] _excludeColumnsFromComparison = new[] { COL_SOURCE_TIMESTAMP };

        string _outputPath;
        /// <summary>
        /// Used only to give temporary export files differing names.
        /// </summary>
        Random _rnd;
        /// <summary>
        /// Passed with the SID column to every SaveToADOXML call; it stays null when neither
        /// organization nor location is set.
        /// </summary>
        string[] _mergeToSID;

        ExtConnectorSettings _settings;

        public ESA_EntGrpQuery_DiffPerEntity_VarFiles(string outputPath, ExtConnectorSettings settings)
        {
            _outputPath = outputPath;
            _rnd = new Random();
            _settings = settings;

            SetMergeSID();
        }

        private void SetMergeSID()
        {
            // Organization and location columns are added only when their setting is non-empty,
            // e.g. organization alone gives tSID and Organization.
            if (!string.IsNullOrEmpty(_settings.OrganizationID))
            {
                if (!string.IsNullOrEmpty(_settings.LocationID))
                {
                    _mergeToSID = new[] { FLD_SID, FLD_ORG, FLD_LOC };
                }
                else
                {
                    _mergeToSID = new[] { FLD_SID, FLD_ORG };
                }
            }
            else if (!string.IsNullOrEmpty(_settings.LocationID))
            {
                _mergeToSID = new[] { FLD_SID, FLD_LOC };
            }
        }

        /// <summary>
        /// Get data from source and export it.
        /// </summary>
        public void QueryAndTransfer(ExtSystemQueryRule queryRule, VNDataStore dsSource, ExtSystemFileTx fileTx, out string log)
        {
            log = "";

            try
            {
                MqEventLog.LogInformation("ESA_EntGrpQuery_DiffPerEntity_VarFiles.QueryAndTransfer, Querying external source " + dsSource.DatabaseFullName +
                                        "\nGenerating files to folder: " + _outputPath +
                                        "\nBase file:" + queryRule.OutputBaseFile +
                                        "\nBase Query:" + queryRule.SQLQuery);

                // The entity count bounds the range loop: with 250 entities the loop fetches
                // 1-100, 101-200 and 201-300, and with 0 it fetches nothing.
                int totalEntities = dsSource.GetCount(queryRule.SQLQuery);

                log = "\t\tQueryAndTransfer query rule " + queryRule.OutputBaseFile +
                        "\n\t\tTotal entities:" + totalEntities +
                        "\n\t\tEntities per range:" + _entitiesPerGroup;

                int firstInRange, lastInRange = 0;
                int currentFirst = 1, changedCount, totalChangedEntities = 0;
                string exportFile = Path.Combine(_outputPath, queryRule.OutputBaseFile);

                //For each range of entities
                for (int cEntity = 0; cEntity < totalEntities; cEntity += _entitiesPerGroup)
                {
                    // currentFirst, not cEntity, sets each range; both advance by the same width.
                    firstInRange = currentFirst;

                    lastInRange = firstInRange + _entitiesPerGroup - 1;

                    // The last range's upper bound can go past totalEntities, e.g. 300 for 250
                    // entities.
                    SQLStatement sqlRangeFetch = queryRule.SQLQuery.GetFetchRangeSQL(firstInRange, lastInRange, FLD_SID);

                    QueryAndTransferRange(sqlRangeFetch, dsSource, exportFile, queryRule.UploadServerFolder, firstInRange, lastInRange, out changedCount, fileTx);

                    totalChangedEntities += changedCount;

                    currentFirst = lastInRange + 1;

                    // For 250 entities currentFirst reaches 301 after the third range, so the loop
                    // ends here.
                    if (currentFirst > totalEntities)
                        break;
                }

                log += "\n\t\tChanged entities:" + totalChangedEntities;

                MqEventLog.LogInformation(log);

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void QueryAndTransferRange(SQLStatement sql, VNDataStore dsSrc, string baseExportFilePath, string uploadServerFolder,
                                            int firstInRange, int lastInRange, out int changedEntities, ExtSystemFileTx fileTx)
        {
            changedEntities = 0;

            try
            {
                int totalEntities = 0;
                // Range file name, e.g. base_101-200.range.xml for the second range; it also
                // decides which last-data copy is compared.
                string exportFile = baseExportFilePath + DataRangeFile.FileSuffix(firstInRange, lastInRange);

                MqEventLog.LogInformation("ESA_EntGrpQuery_DiffPerEntity_VarFiles.QueryAndTransferRange, " +
                                        "\nTransfer file:" + exportFile +
                                        "\nSQL:" + sql, MqEventLog.EventLogLevel.Informational);

                DataSet dataQuery = dsSrc.ExecuteQuery(sql.GetSQL());

                // An empty or failed query leaves changedEntities at 0 and keeps the previous
                // last-data copy untouched.
                if (dataQuery != null && dataQuery.Tables.Count > 0 && dataQuery.Tables[0].Rows.Count > 0)
                {
                    totalEntities = dataQuery.Tables[0].Rows.Count;

                    VNDataTable vnTable = new VNDataTable(dataQuery.Tables[0]);

                    // The full current data goes to the range name plus a random 0-9999 suffix; it
                    // is copied for transfer when needed and finally moved into the last folder.
                    string tmpExportFile = exportFile + _rnd.Next(0, 10000);

                    // Saved before the comparison below, which removes unchanged rows from
                    // vnTable, so this file keeps the full range for the next run's baseline.
                    vnTable.SaveToADOXML(tmpExportFile, _mergeToSID, FLD_SID);

                    //Get last data
                    LastData lastData = new LastData(exportFile);

                    // Get returns null when last\<range file name> does not exist, which selects
                    // the full-transfer branch below.
                    DataSet dataLast = lastData.Get();

                    if (dataLast != null)
                    {
                        MqEventLog.LogInformation("ESA_EntGrpQuery_DiffPerEntity_VarFiles.QueryAndTransferRange, Checking each entity vs Last data to identify changes. Transfer file:" + exportFile, MqEventLog.EventLogLevel.Informational);

                        /*
                         * Compare the data of the current range with the last data, and identify new or changed SIDs.
                         * For UPDATE: SIDs were found in datasets, but some field values are different.
                         * For INSERT: SIDs are currently not found in source lastData
                         */
                        TableComparisonResults results;

                        // After this call vnTable holds only the rows still to send, and results
                        // gives the changed count and the SIDs absent from this range's last copy.
                        vnTable.CompareAndRemoveUnchanged(dataLast.Tables[0], FLD_SID, _excludeColumnsFromComparison, out results);
                        changedEntities = results.ChangedCount;

                        MqEventLog.LogInformation("ESA_EntGrpQuery_DiffPerEntity_VarFiles.QueryAndTransferRange, Total entities:" + totalEntities +
                                            "\nChanged entities: " + results.ChangedCount +
                                            "\nNot found entities: " + results.IDsNotFound.Count +
                                            "\nTransfer file:" + exportFile, MqEventLog.EventLogLevel.Informational);

                        //If some entities were not found in compare, search these SIDs in other range file?
                        if (results.IDsNotFound.Count > 0)
                        {
                            // A SID absent here may have sat in a neighbouring range on the last
                            // run, so it is checked there first; changedEntities is increased by
                            // reference.
                            CompareEntitiesOutsideRange(vnTable, results, baseExportFilePath,
                                                            firstInRange, lastInRange, ref changedEntities);
                        }

                        //File with the subset of different data of current range
                        if (vnTable.Table.Rows.Count > 0)
                        {
                            // Reached only when rows are left after both comparisons, so an
                            // unchanged range uploads nothing; the name is e.g.
                            // base_1-100.diff.xml.
                            string exportFileDiff = baseExportFilePath + DataRangeFile.FileDiffSuffix(firstInRange, lastInRange);

                            vnTable.SaveToADOXML(exportFileDiff, _mergeToSID, FLD_SID);

                            fileTx.Transfer(exportFileDiff, uploadServerFolder);
                        }
                    }
                    else
                    {
                        MqEventLog.LogInformation("ESA_EntGrpQuery_DiffPerEntity_VarFiles.QueryAndTransferRange, No Last data to identify changes. Transfering the full range file:" + exportFile, MqEventLog.EventLogLevel.Informational);

                        // Without a last copy, e.g. on the first run or after the Saturday purge,
                        // the whole range is copied from the temp file and uploaded, and
                        // changedEntities stays 0.
                        File.Copy(tmpExportFile, exportFile);

                        fileTx.Transfer(exportFile, uploadServerFolder);
                    }

                    //Move the current data to the last position
                    lastData.Create(tmpExportFile);

                    File.Delete(tmpExportFile);
                }
                else
                {
                    MqEventLog.LogInformation("ESA_EntGrpQuery_DiffPerEntity_VarFiles.QueryAndTransferRange, No data returned in query from source. ", MqEventLog.EventLogLevel.Informational); 
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Range file if the SID for compare is not found in current range file. (Migth be in another of the ranges)
        /// The last data file is an union of all the range files.
        /// </summary>
        private void CompareEntitiesOutsideRange(VNDataTable vnTable, TableComparisonResults comparisonResults,
                                                    string baseExportFilePath, int firstInRange, int lastInRange, ref int changedEntities)
        {
            int totalIDsNotFound = comparisonResults.IDsNotFound.Count;

            // The searched files are last-folder range names shifted by one and two range widths.
            string[] filesToSearch = GetFilesToSearch(baseExportFilePath, firstInRange, lastInRange);

            TableComparisonResults resultsRestOfFiles = new TableComparisonResults();

            // Only the SIDs the in-range comparison missed are searched; of the results, only the
            // changed count is added to the caller's total.
            vnTable.SearchRowsInFiles(filesToSearch, comparisonResults.IDsNotFound, FLD_SID, _excludeColumnsFromComparison, ref resultsRestOfFiles);

            changedEntities += resultsRestOfFiles.ChangedCount;

            MqEventLog.LogInformation("ESA_EntGrpQuery_DiffPerEntity_VarFiles.CompareEntitiesOutsideRange, " +
                                            "\nChanged entities when checking in other ranges: " + resultsRestOfFiles.ChangedCount +
                                            "\nInitially we had " + totalIDsNotFound + " not found entities." +
                                            "\nEntities still not found after checking in other ranges: " + resultsRestOfFiles.IDsNotFound.Count +
                                            "\nBase file:" + baseExportFilePath, MqEventLog.EventLogLevel.Detailed);
        }

        private string[] GetFilesToSearch(string baseExportFile, int firstInCurrentRange, int lastInCurrentRange)
        {
            // The base path goes through LastData so that the names point into the last folder,
            // e.g. Output\base becomes Output\last\base.
            LastData lastData = new LastData(baseExportFile);

            baseExportFile = lastData.File;

            // Four fixed slots: the next and second-next ranges always, the earlier ones only when
            // they exist, with skipped slots left null. For range 101-200 and width 100 the slots
            // are 201-300, 1-100, null and 301-400.
            string[] files = new string[4];
            int doubleRange = _entitiesPerGroup * 2;

            files[0] = baseExportFile + DataRangeFile.FileSuffix(firstInCurrentRange + _entitiesPerGroup, lastInCurrentRange + _entitiesPerGroup);

            // Ranges start at 1, 101, 201, so 101 is the first start with a full range before it.
            if (firstInCurrentRange > _entitiesPerGroup)
            {
                files[1] = baseExportFile + DataRangeFile.FileSuffix(firstInCurrentRange - _entitiesPerGroup, lastInCurrentRange - _entitiesPerGroup);
            }

            if (firstInCurrentRange > doubleRange)
            {
                files[2] = baseExportFile + DataRangeFile.FileSuffix(firstInCurrentRange - doubleRange, lastInCurrentRange - doubleRange);
            }

            files[3] = baseExportFile + DataRangeFile.FileSuffix(firstInCurrentRange + doubleRange, lastInCurrentRange + doubleRange);

            return files;
        }
    }
}
