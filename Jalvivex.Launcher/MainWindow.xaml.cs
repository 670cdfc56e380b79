using System.Windows;

namespace Jalvivex.Launcher
{
    // La fenêtre ne fait qu'afficher MainViewModel, son DataContext.
    public partial class MainWindow : Window
    {
        public MainWindow() => InitializeComponent();
    }
}
