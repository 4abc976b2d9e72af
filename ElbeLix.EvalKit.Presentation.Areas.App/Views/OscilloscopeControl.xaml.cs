/*
 * Code-behind for the control paired with OscilloscopeViewModel. It holds no logic beyond loading
 * the control tree from its XAML.
 */
using ElbeLix.EvalKit.Presentation.Areas.App.ViewModels;
using System.Windows.Controls;

namespace ElbeLix.EvalKit.Presentation.Areas.App.Views
{
    /// <summary>
    /// Interaction logic for OscilloscopeControl.xaml
    /// </summary>
    public partial class OscilloscopeControl : UserControl
    {
        public OscilloscopeControl()
        {
            InitializeComponent();
        }
    }
}
