/*
 * Drives one export run. It reads the connector settings and source datastore from the
 * executable's folder and loads the export rule table. Once the source connection and transfer
 * queue are prepared, it hands each rule row to ESA_EntGrpQuery_DiffPerEntity_VarFiles, which
 * queries the source in ranges and uploads the files. All files go to an Output folder beside the
 * executable, which the transfer component and the per-rule adapters share. A Profiler times each
 * rule and takes that rule's log text, and any exception is logged and ends the run without
 * rethrowing.
 */
using System;
using System.IO;
using System.Reflection;
using System.Data;

using MqUtilsNET;
using VNDBUtils;
using MqCenCore;

namespace VNExtConnector
{
    /// <summary>
    /// External System Adapter: provides the functionality to connect to a source database, 
    /// apply export rules for data selection, and get the results ready to transfer
    /// </summary>
    class ESA
    {
        const string DIR_OUTPUT = "Output";

        ExtConnectorSettings _settings;

        public void QueryAndTransfer()
        {
            try
            {
                // A level of 0 is replaced by 5 before any logging; a nonzero level set elsewhere
                // is kept.
                if (MqEventLog.CurrentLogLevel == 0)
                {
                    MqEventLog.SetLogLevel(5);
                }

                // Settings, rules and the Output folder are all found relative to the executable's
                // location, not the working directory.
                string executingPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                MqEventLog.LogInformation("Starting connector of external source in path: " + executingPath);

                Profiler executionProfiler = new Profiler(true);

                string outputPath = Path.Combine(executingPath, DIR_OUTPUT);

                ExtConnectorConfiguration extSysConfiguration = new ExtConnectorConfiguration(executingPath);

                _settings = extSysConfiguration.Settings;

                ExtSystemFileTx fileTx = new ExtSystemFileTx(_settings, outputPath);

                VNDataStore dsSource = extSysConfiguration.GetSourceDS();

                // GetFromFile returns null when reading the rules fails, which the check below
                // treats like having no rules.
                DataTable dtExportRules = ExtSystemQueryRule.GetFromFile(executingPath, dsSource);

                // The warning below is logged only when rules or datastore are missing; a failed
                // Prepare skips all rules with only what Prepare itself logged.
                if (dtExportRules != null && dsSource != null)
                {
                    //For the external file transfer system
                    if(Prepare(fileTx, outputPath, dsSource))
                    {
                        //For each export query rule
                        foreach (DataRow dRow in dtExportRules.Rows)
                        {
                            // A fresh rule object per row, so values loaded from one row never
                            // carry over to the next.
                            ExtSystemQueryRule queryRule = new ExtSystemQueryRule(_settings);

                            if (queryRule.Load(dRow))
                            {
                                executionProfiler.Start("ESA Query::" + queryRule.OutputBaseFile);

                                MqEventLog.LogInformation("Querying external source " + dsSource.DatabaseFullName +
                                                            " and generating files for: " + queryRule.OutputBaseFile, MqEventLog.EventLogLevel.Informational);


                                // A new adapter per rule; its SID merge columns depend on which of
                                // the organization and location settings are filled.
                                ESA_EntGrpQuery_DiffPerEntity_VarFiles targetGroup = new ESA_EntGrpQuery_DiffPerEntity_VarFiles(outputPath, _settings);

                                string log;

                                targetGroup.QueryAndTransfer(queryRule, dsSource, fileTx, out log);

                                executionProfiler.Message(log);
                                // Stop closes the timing started for this rule; Start and Stop
                                // stay paired inside the same block, and Finish below runs even
                                // when no rule ran.
                                executionProfiler.Stop();
                            }
                        }                        
                    }
                }
                else
                {
                    MqEventLog.LogWarning("No query export rules to load or no target datastore.");
                }

                executionProfiler.Finish();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Prepare the connector with needed checks and actions
        /// </summary>
        /// <returns>is prepared?</returns>
        private bool Prepare(ExtSystemFileTx fileTx, string outputPath, VNDataStore dsSource)
        {
            bool ready = false;

            try
            {
                // On a failed connection test the settings dialog is shown modally, but ready
                // stays false, so this run ends without querying; values saved in the dialog are
                // only read on a later run.
                if (!dsSource.TestConnection())
                {
                    SourceDSForm frmDSConfirm = new SourceDSForm();

                    frmDSConfirm.ShowDialog();
                }
                else
                {
                    fileTx.Prepare();

                    // On Saturdays every XML file in Output\last is deleted (empty base name), so
                    // each range finds no last data and is transferred in full.
                    if (System.DateTime.Now.DayOfWeek == System.DayOfWeek.Saturday)
                    {
                        MqEventLog.LogInformation("Time to delete all the LAST data files.");

                        LastData.DeleteFiles(outputPath, "");
                    }

                    ready = true;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return ready;
        }
    }
}
