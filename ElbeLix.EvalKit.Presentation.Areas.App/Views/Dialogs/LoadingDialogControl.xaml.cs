/*
 * Code-behind for the dialog control paired with LoadingDialogViewModel. It only loads its XAML.
 */
using System.Windows.Controls;

namespace ElbeLix.EvalKit.Presentation.Areas.App.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for LoadingDialogControl.xaml
    /// </summary>
    public partial class LoadingDialogControl : UserControl
    {
        public LoadingDialogControl()
        {
            InitializeComponent();
        }
    }
}
