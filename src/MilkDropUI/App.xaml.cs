using System.Windows;

namespace MilkDropUI
{
    /// <summary>
    /// Program entry. The main window is created in code rather than through StartupUri, so
    /// its location does not depend on how a relative URI is resolved from this file's folder.
    /// Closing the main window ends the program.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            MainWindow window = new MainWindow();
            MainWindow = window;
            window.Show();
        }
    }
}
