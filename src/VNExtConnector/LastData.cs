/*
 * Maps an output file path to its copy in a last subfolder beside it, e.g.
 * Output\base_1-100.range.xml to Output\last\base_1-100.range.xml, which holds the data sent for
 * that range on the previous run. Get loads that copy or returns null, Create replaces it by
 * moving a new file in, and DeleteFiles removes copies by base-name prefix.
 */
using MqUtilsNET;
using System.Data;
using System.IO;

namespace VNExtConnector
{
    class LastData
    {
        const string LAST_DIR = "last";

        public string File { get; set; }
        public string Folder { get; set; }

        public LastData(string baseFilePath)
        {
            SetLastDataFile(baseFilePath);
        }

        private void SetLastDataFile(string baseFilePath)
        {
            SetLastDataFolder(baseFilePath);

            File = Path.Combine(Folder, Path.GetFileName(baseFilePath));
        }

        private void SetLastDataFolder(string baseFilePath)
        {
            Folder = Path.Combine(Path.GetDirectoryName(baseFilePath), LAST_DIR);
        }

        public DataSet Get()
        {
            DataSet dsData = null;

            if (System.IO.File.Exists(File))
            {
                dsData = XML.XMLADOFileToDataSet(File);
            }

            return dsData;
        }

        public void Create(string fromFile)
        {
            if (!Directory.Exists(Folder))
            {
                Directory.CreateDirectory(Folder);
            }

            // The old copy is deleted first because File.Move does not overwrite an existing
            // target.
            if (System.IO.File.Exists(File))
            {
                System.IO.File.Delete(File);
            }

            System.IO.File.Move(fromFile, File);
        }

        /// <summary>
        /// Delete all the Last range files available.
        /// </summary>
        public static void DeleteFiles(string outputPath, string baseFileName)
        {
            try
            {
                // An empty base name gives the pattern *.xml, matching every copy in the last
                // folder, which is how ESA clears them all.
                if (baseFileName != null)
                {
                    string dirRangeFiles = Path.Combine(outputPath, LAST_DIR);

                    if (Directory.Exists(dirRangeFiles))
                    {
                        MqFileUtils.DeleteFiles(dirRangeFiles, baseFileName + "*.xml", SearchOption.TopDirectoryOnly);
                    }
                }
            }
            catch (System.Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
