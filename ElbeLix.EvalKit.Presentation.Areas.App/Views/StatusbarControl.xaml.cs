/*
 * Code-behind for the control paired with StatusbarViewModel. It only loads its XAML content.
 */
using System.Windows.Controls;

namespace ElbeLix.EvalKit.Presentation.Areas.App.Views
{
    /// <summary>
    /// Interaction logic for StatusbarControl.xaml
    /// </summary>
    public partial class StatusbarControl : UserControl
    {
        public StatusbarControl()
        {
            InitializeComponent();
        }
    }
}
