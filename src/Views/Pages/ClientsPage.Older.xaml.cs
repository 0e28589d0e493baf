using System.Windows;
using System.Windows.Controls;

namespace Calvomex.ModManager.Views.Pages
{
    /// <summary>
    /// Interaction logic for ClientsPage.xaml
    /// </summary>
    public partial class ClientsPage : UserControl
    {
        public ClientsPage()
        {
            // Builds the page from its markup, which holds only an empty grid.
            InitializeComponent();
        }
    }
}
