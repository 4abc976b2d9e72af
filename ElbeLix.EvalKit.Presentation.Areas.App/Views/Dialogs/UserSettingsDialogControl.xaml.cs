/*
 * Code-behind for the dialog control paired with UserSettingsDialogViewModel. It adds no logic
 * beyond building its XAML content.
 */
using System.Windows;
using System.Windows.Controls;

namespace ElbeLix.EvalKit.Presentation.Areas.App.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for UserSettingsDialogControl.xaml
    /// </summary>
    public partial class UserSettingsDialogControl : UserControl
    {
        public UserSettingsDialogControl()
        {
            InitializeComponent();
        }
    }
}
