/*
 * Test fixtures for the connector. TestSite makes a unique temporary folder, saves a settings file
 * there that points the source at source.db in the same folder, and runs SQL on that file.
 * UploadService listens on a free loopback port and stores each posted DataSet under its ImpID and
 * FN query values. Both are meant for using blocks: disposing removes the folder or closes the
 * listener.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Microsoft.Data.Sqlite;
using MqCenCore;

namespace VNExtConnector.Tests
{
    /// <summary>
    /// A temporary folder with the connector's settings file and the SQLite source database they point at.
    /// </summary>
    class TestSite : IDisposable
    {
        /// <summary>
        /// The Guid gives every site its own folder, so tests never share settings or databases.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "VNExtConnector.Tests." + Guid.NewGuid());

        /// <summary>
        /// This is only a path; it is not created here.
        /// </summary>
        public string Output { get { return Path.Combine(Folder, "Output"); } }

        public TestSite(string serviceURL, params string[] sourceSQL)
        {
            Directory.CreateDirectory(Folder);

            // The folder was just created, so no settings file exists yet and the defaults are
            // loaded, then overwritten and saved.
            ExtConnectorConfiguration conf = new ExtConnectorConfiguration(Folder);
            // VNDataStore combines Location and Name into Folder/source.db, the same file that
            // Execute writes.
            conf.Settings.Source.Location = Folder;
            conf.Settings.Source.Name = "source.db";
            conf.Settings.VIZORURL = serviceURL;
            conf.Settings.OrganizationID = "ORG1";
            conf.Settings.LocationID = "LOC1";
            conf.SaveToFile();

            // This runs even with no statements, so source.db always exists; VNDataStore opens
            // with ReadWrite and cannot create it.
            Execute(sourceSQL);
        }

        /// <summary>
        /// Run statements on the source database, created when missing.
        /// </summary>
        public void Execute(params string[] sql)
        {
            // The default open mode creates the file when it is missing.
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
            // Each call rereads the saved file, so changing the Settings of a returned object
            // alters no other instance unless SaveToFile is called.
            return new ExtConnectorConfiguration(Folder);
        }

        public void Dispose()
        {
            // This closes pooled SQLite connections, which could otherwise keep source.db open and
            // make the delete fail.
            SqliteConnection.ClearAllPools();
            Directory.Delete(Folder, true);
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose an unused port; the listener is stopped again and only
            // the number is kept.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            return port;
        }
    }

    /// <summary>
    /// Stands in for the upload service on 127.0.0.1: keeps each posted file by import folder and file name.
    /// </summary>
    class UploadService : IDisposable
    {
        HttpListener _listener = new HttpListener();

        /// <summary>
        /// HttpListener prefixes must end with a slash.
        /// </summary>
        public string URL { get; } = "http://127.0.0.1:" + TestSite.FreePort() + "/";

        public Dictionary<string, DataSet> Received { get; } = new Dictionary<string, DataSet>();

        public UploadService()
        {
            _listener.Prefixes.Add(URL);
            _listener.Start();
            // A background thread does not keep the test process running after the tests end.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = _listener.GetContext();
                    DataSet data = new DataSet();
                    // The posted body must be DataSet XML, or ReadXml throws and ends the loop.
                    data.ReadXml(context.Request.InputStream);

                    lock (Received)
                    {
                        // For example, ImpID ImportComputers and FN Computers_1-100.range.xml give
                        // the key ImportComputers/Computers_1-100.range.xml; a later post with the
                        // same key replaces the earlier DataSet.
                        Received[context.Request.QueryString["ImpID"] + "/" + context.Request.QueryString["FN"]] = data;
                    }

                    // The response is closed with its default status, and only after the data is
                    // stored.
                    context.Response.Close();
                }
            }
            catch (HttpListenerException)
            {
            }
        }

        public void Dispose()
        {
            // Closing the listener releases the blocked GetContext; an HttpListenerException from
            // it is caught, which ends Serve.
            _listener.Close();
        }
    }
}
