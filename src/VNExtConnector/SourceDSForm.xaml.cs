/*
 * Dialog shown when the source connection test fails. Save writes the entered SQL Server
 * connection, the upload URL and the organization and location ids into the connector
 * configuration beside the executable, then hides the window.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;

using MqUtilsNET;
using MqCenCore;

namespace VNExtConnector
{
    /// <summary>
    /// Interaction logic for SourceDS.xaml
    /// </summary>
    public partial class SourceDSForm : Window
    {
        public SourceDSForm()
        {
            InitializeComponent();
        }

        private void cmdSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string executingPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                // Built from the executable's folder, as ESA builds it, so the saved file is the
                // one the next run reads.
                ExtConnectorConfiguration conf = new ExtConnectorConfiguration(executingPath);

                conf.Settings.Source.Location = txtSQLServer.Text;
                conf.Settings.Source.Name = txtDatabaseName.Text;
                conf.Settings.Source.Username = txtLogon.Text;
                // The password is stored encrypted, and Crypt records the key id that goes with
                // it.
                conf.Settings.Source.Password = Crypto.Encrypt(txtPwd.Password, "YOUR-ENCRYPTION-KEY");
                conf.Settings.Source.Crypt = "YOUR-KEY-ID";
                conf.Settings.Source.Provider = 2;
                conf.Settings.Source.DSType = DataStoreInfo.DataStoreTypes.SQLServer;

                // IsChecked is a nullable bool, so comparing to true treats an indeterminate box
                // as unchecked.
                conf.Settings.Source.WindowsAuthentication = chkWindowsAuthentication.IsChecked == true;

                conf.Settings.VIZORURL = txtVZURL.Text;
                conf.Settings.OrganizationID = txtOrganizationID.Text;
                conf.Settings.LocationID = txtLocationID.Text;

                conf.SaveToFile();
                this.Hide();
            }
            catch (Exception ex)
            {
                // Errors are shown to the user with the exception text appended instead of being
                // logged.
                MessageBox.Show("An error occured. Please view the Application Event Log for more information.\n" + ex);
            }
        }
    }
}
