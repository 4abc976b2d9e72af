using System.Windows.Controls;

namespace ElbeLix.EvalKit.Presentation.Areas.App.Views
{
    /// <summary>
    /// Interaction logic for SampleControl.xaml
    /// </summary>
    public partial class SampleControl : UserControl
    {
        public SampleControl()
        {
            // Loads the markup. The view model is paired in PresentationArea.Configure.
            InitializeComponent();
        }
    }
}
