/*
 * Code-behind for the dialog control paired with LicenseDialogViewModel. It holds no logic beyond
 * loading its XAML.
 */
using System.Windows.Controls;

namespace ElbeLix.EvalKit.Presentation.Areas.App.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for LicenseDialogControl.xaml
    /// </summary>
    public partial class LicenseDialogControl : UserControl
    {
        public LicenseDialogControl()
        {
            InitializeComponent();
        }
    }
}
