/*
 * Application-level commands for a WPF client: opening and closing the main window, shutting down,
 * opening a service-configuration window and starting an update check. The instance is built
 * through DevExpress ViewModelSource, whose POCO conventions turn the public methods into commands
 * and use the matching Can methods to enable them. The Can pair reads
 * Application.Current.MainWindow, so the show and hide actions are each enabled only while the
 * window is absent or present.
 */
using System.Linq;
using DevExpress.Mvvm.POCO;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Xpf.Core;
using System.Windows;
using WCF_IPC_Library.Process;
using WindowsUIClient.Util;
using System.Threading.Tasks;

namespace WindowsUIClient.ViewModel
{
    [POCOViewModel]
    public class AppViewModel
    {
        protected AppViewModel() { }

        /// <summary>
        /// The constructor is protected, so callers use this factory, which returns the
        /// DevExpress-generated subclass rather than a plain instance.
        /// </summary>
        public static AppViewModel Create()
        {
            return ViewModelSource.Create(() => new AppViewModel());
        }

        


        public void ShowWindow()
        {
            Application.Current.MainWindow = new MainWindow();
            Application.Current.MainWindow.Show();
        }

        public bool CanShowWindow()
        {
            return Application.Current.MainWindow == null;
        }

        public Task CheckUpdates()
        {
            // Runs the check on a thread-pool task so it does not block the UI thread; the
            // returned task lets callers await or observe it.
            return System.Threading.Tasks.Task.Factory.StartNew(CheckUpdatesCore);
        }
        private void CheckUpdatesCore()
        {
            AutoUpdateStandAloneHelper helper = new AutoUpdateStandAloneHelper();
            helper.CheckNewVersion();
        }

        public void HideWindow()
        {
            Application.Current.MainWindow.Close();
        }

        public bool CanHideWindow()
        {
            return Application.Current.MainWindow != null;
        }

        public void ExitApplication()
        {
            Application.Current.Shutdown();
        }

        public void ShowEditConfig()
        {
            // SingleOrDefault throws if more than one window of this exact type is open, and
            // returns null when none is.
            Window configWindow = Application.Current.Windows.Cast<Window>().SingleOrDefault(w => w.GetType() == typeof(EditServiceConfigWindow));
            if (configWindow != null)
            {
                configWindow.WindowState = WindowState.Normal;
                configWindow.Show();
                configWindow.Activate();
            }
            else
            {
                configWindow = new EditServiceConfigWindow();
                // ShowDialog blocks this call until the new configuration window closes.
                configWindow.ShowDialog();
            }
        }
    }
}
