using MahApps.Metro.Controls;
using System.Windows;
using LanriRen.WindowsDesktop.App;
using LanriRen.WindowsDesktop.App.Services;

namespace ElbeLix.EvalKit.Presentation.Areas.App.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// Inherits from MahApps.Metro.Controls.MetroWindow for metro design
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Only loads the XAML layout; the window adds nothing to MetroWindow in code.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
