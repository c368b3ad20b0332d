/*
 * At startup runs one ESA query-and-transfer pass, which logs its own errors, then ends the
 * application with exit code 1 whatever the outcome.
 */
using System.Windows;

namespace VNExtConnector
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        void App_OnStartup(object sender, StartupEventArgs e)
        {
            ESA esa = new ESA();

            esa.QueryAndTransfer();

            this.Shutdown(1);
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
        }
    }
}
