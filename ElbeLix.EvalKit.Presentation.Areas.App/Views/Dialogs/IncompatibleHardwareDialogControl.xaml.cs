/*
 * Code-behind for the dialog control paired with IncompatibleHardwareDialogViewModel. Its
 * constructor only builds the XAML-declared content.
 */
using System.Windows.Controls;

namespace ElbeLix.EvalKit.Presentation.Areas.App.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for IncompatibleHardwareDialogControl.xaml
    /// </summary>
    public partial class IncompatibleHardwareDialogControl : UserControl
    {
        public IncompatibleHardwareDialogControl()
        {
            InitializeComponent();
        }
    }
}
