/*
 * Code-behind for the dialog control paired with DeviceConnectDialogViewModel. Its content is
 * declared in XAML, and this class does nothing except load it.
 */
using ElbeLix.EvalKit.Presentation.Areas.App.ViewModels.Dialogs;
using System.Windows;
using System.Windows.Controls;
using LanriRen.Serial;

namespace ElbeLix.EvalKit.Presentation.Areas.App.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for DeviceConnectDialogControl.xaml
    /// </summary>
    public partial class DeviceConnectDialogControl : UserControl
    {
        public DeviceConnectDialogControl()
        {
            // Loads the generated XAML content; named elements exist only after this call.
            InitializeComponent();
        }
    }
}
