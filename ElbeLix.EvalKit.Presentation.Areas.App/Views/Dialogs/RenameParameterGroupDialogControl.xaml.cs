/*
 * Code-behind for the dialog control paired with RenameParameterGroupDialogViewModel. Its
 * constructor only loads the XAML-declared content.
 */
using System.Windows.Controls;

namespace ElbeLix.EvalKit.Presentation.Areas.App.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for RenameParameterGroupDialogControl.xaml
    /// </summary>
    public partial class RenameParameterGroupDialogControl : UserControl
    {
        public RenameParameterGroupDialogControl()
        {
            InitializeComponent();
        }
    }
}
