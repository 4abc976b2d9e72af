/*
 * Code-behind for the dialog control paired with FwUpdateErrorDialogViewModel. It adds no behavior
 * beyond loading its XAML.
 */
using System.Windows.Controls;

namespace ElbeLix.EvalKit.Presentation.Areas.App.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for FwUpdateErrorDialogControl.xaml
    /// </summary>
    public partial class FwUpdateErrorDialogControl : UserControl
    {
        public FwUpdateErrorDialogControl()
        {
            InitializeComponent();
        }
    }
}
