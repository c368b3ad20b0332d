/*
 * Uploads finished export files by running upload.exe from the executable's folder with
 * --data-binary arguments aimed at the configured URL, with the import folder and file name in the
 * query string. A file whose upload succeeds is moved into a LastTx subfolder of the queue path.
 * Prepare, called before the rules run, creates the queue folder and clears the XML files left in
 * LastTx by the previous run.
 */
using System;
using System.IO;
using System.Reflection;

using MqUtilsNET;
using MqCenCore;

namespace VNExtConnector
{
    /// <summary>
    /// External System - File Uploader
    /// </summary>
    class ExtSystemFileTx
    {
        const string DIR_LAST_TX = "LastTx";
        const string UPLOAD_EXE = "upload.exe";

        /// <summary>
        /// When false, uploaded files stay where they were written.
        /// </summary>
        public bool MoveToLastTxFolder { get; set; } = true;

        string _transferQueuePath = "";
        string _uploadEXEPath = "";

        ExtConnectorSettings _settings; 

        /// <summary>
        /// Initialize the Transfer-component
        /// </summary>
        public ExtSystemFileTx(ExtConnectorSettings settings, string transferQueuePath)
        {
            _transferQueuePath = transferQueuePath;
            _settings = settings;
            _uploadEXEPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        public void Transfer(string fileToTransfer, string uploadFolder)
        {
            try
            {
                if (!string.IsNullOrEmpty(fileToTransfer))
                {
                    MqEventLog.LogInformation(".Transfer, Transfering the file:" + fileToTransfer + " to the folder " + uploadFolder, MqEventLog.EventLogLevel.Detailed);

                    // Both the folder and the bare file name are URL-encoded, e.g. ImpID=<encoded
                    // folder>&FN=base_1-100.diff.xml.
                    string url = _settings.VIZORURL + "?" +
                                    "ImpID=" + MqCenUtils.URLEncode(uploadFolder) + "&" +
                                    "FN=" + MqCenUtils.URLEncode(Path.GetFileName(fileToTransfer));

                    // The file path and the URL are each wrapped in double quotes so paths with
                    // spaces stay single arguments.
                    string paramUpload = "--data-binary \"@" + fileToTransfer + "\" \"" + url + "\"";

                    VNProcess ps = new VNProcess();
                    bool success = ps.RunCommand(VNString.SurroundQuote(Path.Combine(_uploadEXEPath, UPLOAD_EXE)), paramUpload, true);

                    //Move to local TxLast folder
                    if (success && MoveToLastTxFolder)
                    {
                        string localLastTxFolder = Path.Combine(_transferQueuePath, DIR_LAST_TX);

                        if (!Directory.Exists(localLastTxFolder))
                        {
                            Directory.CreateDirectory(localLastTxFolder);
                        }

                        File.Move(fileToTransfer, Path.Combine(localLastTxFolder, Path.GetFileName(fileToTransfer)));
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        public void Prepare()
        {
            try
            {
                // CreateDirectory does nothing if the folder already exists.
                Directory.CreateDirectory(_transferQueuePath);

                string localLastTxFolder = Path.Combine(_transferQueuePath, DIR_LAST_TX);

                // Only top-level XML files are removed, so LastTx holds just the files sent in the
                // current run.
                if (Directory.Exists(localLastTxFolder))
                {
                    MqFileUtils.DeleteFiles(localLastTxFolder, "*.xml", SearchOption.TopDirectoryOnly);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
