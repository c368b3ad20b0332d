// Stand-in for MqCenCore, a library of the connector's maker that is not in this project:
// only the members the connector calls, written from its callers. The settings are kept in
// ExtConnectorSettings.xml beside the program.
using System.IO;
using System.Xml.Serialization;

using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// Settings of the source database.
    /// </summary>
    public class DataStoreInfo
    {
        public enum DataStoreTypes
        {
            SQLServer = 1
        }

        public string Location { get; set; } = "";
        public string Name { get; set; } = "";
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public string Crypt { get; set; } = "";
        public int Provider { get; set; }
        public DataStoreTypes DSType { get; set; } = DataStoreTypes.SQLServer;
        public bool WindowsAuthentication { get; set; }
    }

    /// <summary>
    /// Settings of the connector.
    /// </summary>
    public class ExtConnectorSettings
    {
        public DataStoreInfo Source { get; set; } = new DataStoreInfo();
        public string VIZORURL { get; set; } = "";
        public string OrganizationID { get; set; } = "";
        public string LocationID { get; set; } = "";
    }

    /// <summary>
    /// Reads and writes the settings file of the connector.
    /// </summary>
    public class ExtConnectorConfiguration
    {
        public const string FILE_SETTINGS = "ExtConnectorSettings.xml";

        static XmlSerializer _serializer = new XmlSerializer(typeof(ExtConnectorSettings));

        string _file;

        public ExtConnectorSettings Settings { get; set; } = new ExtConnectorSettings();

        public ExtConnectorConfiguration(string path)
        {
            _file = Path.Combine(path, FILE_SETTINGS);

            if (File.Exists(_file))
            {
                using (StreamReader reader = new StreamReader(_file))
                {
                    Settings = (ExtConnectorSettings)_serializer.Deserialize(reader);
                }
            }
        }

        /// <summary>
        /// The source database of the settings, also when it is not set.
        /// </summary>
        public VNDataStore GetSourceDS()
        {
            return new VNDataStore(Settings.Source.Location, Settings.Source.Name);
        }

        public void SaveToFile()
        {
            using (StreamWriter writer = new StreamWriter(_file))
            {
                _serializer.Serialize(writer, Settings);
            }
        }
    }
}
