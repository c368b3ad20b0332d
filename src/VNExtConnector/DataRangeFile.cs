namespace VNExtConnector
{
    /// <summary>
    /// Auxiliar class to manage range files. 
    /// Example: 3r-pc_1-100.range.xml, 3r-pc_1-100.diff.xml
    /// </summary>
    class DataRangeFile
    {
        /// <summary>
        /// Builds the range part of a file name; for 1 and 100 it gives "_1-100.range.xml".
        /// </summary>
        public static string FileSuffix(int firstInRange, int lastInRange)
        {
            return "_" + firstInRange + "-" + lastInRange + ".range.xml";
        }

        /// <summary>
        /// For the subset of different data of current range
        /// </summary>
        public static string FileDiffSuffix(int firstInRange, int lastInRange)
        {
            // Same "_first-last" part as FileSuffix, so a range's full file and its diff file
            // differ only in the ending.
            return "_" + firstInRange + "-" + lastInRange + ".diff.xml";
        }
    }
}
