using System.Windows.Controls;

namespace WindowsUIClient.Views
{
    /// <summary>
    /// Interaction logic for MainView.xaml
    /// </summary>
    public partial class MainView : UserControl
    {
        /// <summary>
        /// Loads MainView.xaml, which creates the layoutGroup field before any use.
        /// </summary>
        public MainView()
        {
            InitializeComponent();
        }
    }
}
