using System.Windows;

namespace WindowsUIClient
{
    /// <summary>
    /// A janela principal; fechá-la a esconde na bandeja (MainWindowViewModel.ClosingMainWindow).
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
