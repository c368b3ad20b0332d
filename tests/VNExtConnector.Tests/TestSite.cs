using System;
using System.IO;

using Microsoft.Data.Sqlite;
using MqCenCore;

namespace VNExtConnector.Tests
{
    /// <summary>
    /// A temporary folder with the connector's settings file and the SQLite source database they point at.
    /// </summary>
    class TestSite : IDisposable
    {
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "VNExtConnector.Tests." + Guid.NewGuid());

        public string Output { get { return Path.Combine(Folder, "Output"); } }

        public TestSite(string serviceURL, params string[] sourceSQL)
        {
            Directory.CreateDirectory(Folder);

            ExtConnectorConfiguration conf = new ExtConnectorConfiguration(Folder);
            conf.Settings.Source.Location = Folder;
            conf.Settings.Source.Name = "source.db";
            conf.Settings.VIZORURL = serviceURL;
            conf.Settings.OrganizationID = "ORG1";
            conf.Settings.LocationID = "LOC1";
            conf.SaveToFile();

            Execute(sourceSQL);
        }

        /// <summary>
        /// Run statements on the source database, created when missing.
        /// </summary>
        public void Execute(params string[] sql)
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(Folder, "source.db")))
            {
                connection.Open();

                foreach (string statement in sql)
                {
                    new SqliteCommand(statement, connection).ExecuteNonQuery();
                }
            }
        }

        public ExtConnectorConfiguration Configuration()
        {
            return new ExtConnectorConfiguration(Folder);
        }

        public void Dispose()
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(Folder, true);
        }
    }
}
