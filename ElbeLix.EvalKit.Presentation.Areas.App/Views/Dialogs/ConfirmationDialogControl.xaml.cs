/*
 * Code-behind for the dialog control paired with ConfirmationDialogViewModel. Nothing is done here
 * beyond building the XAML-declared content.
 */
using System.Windows;
using System.Windows.Controls;

namespace ElbeLix.EvalKit.Presentation.Areas.App.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for ConfirmationDialogControl.xaml
    /// </summary>
    public partial class ConfirmationDialogControl : UserControl
    {
        public ConfirmationDialogControl()
        {
            InitializeComponent();
        }
    }
}
