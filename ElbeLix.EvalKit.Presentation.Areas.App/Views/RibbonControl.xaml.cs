using System.Windows.Controls;

namespace ElbeLix.EvalKit.Presentation.Areas.App.Views
{
    /// <summary>
    /// Interaction logic for RibbonControl.xaml
    /// </summary>
    public partial class RibbonControl : UserControl
    {
        public RibbonControl()
        {
            // Loads RibbonControl.xaml. Its view model is paired in PresentationArea.Configure.
            InitializeComponent();
        }
    }
}
