using System.Windows;

namespace WindowsUIClient.UC
{
    /// <summary>
    /// Configurações do Serviço (ServiceConfigViewModel): carrega ao abrir e pergunta antes de
    /// descartar alterações ao fechar.
    /// </summary>
    public partial class ServiceConfigWindow : Window
    {
        public ServiceConfigWindow()
        {
            InitializeComponent();
        }
    }
}
