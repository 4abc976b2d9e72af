/*
 * Code-behind for the dialog control paired with MessageDialogViewModel. It only builds its XAML
 * content.
 */
using System.Windows.Controls;

namespace ElbeLix.EvalKit.Presentation.Areas.App.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for MessageDialogControl.xaml
    /// </summary>
    public partial class MessageDialogControl : UserControl
    {
        public MessageDialogControl()
        {
            InitializeComponent();
        }
    }
}
