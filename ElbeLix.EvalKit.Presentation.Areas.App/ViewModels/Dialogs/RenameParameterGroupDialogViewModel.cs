/*
 * Asks for a new parameter group name and reports through HasSavedData whether the user confirmed
 * it.
 */
using CommunityToolkit.Mvvm.Input;
using ElbeLix.EvalKit.Serial.Data;
using ElbeLix.EvalKit.Serial.Data.Parameters;
using System;
using System.Threading.Tasks;
using LanriRen.WindowsDesktop.App.Navigation;
using LanriRen.WindowsDesktop.App.ViewModels.Dialogs;

namespace ElbeLix.EvalKit.Presentation.Areas.App.ViewModels.Dialogs
{
    public class RenameParameterGroupDialogViewModel : DialogViewModel
    {
        public bool HasSavedData { get; set; }
        /// <summary>
        /// Starts unset; the caller fills it before showing the dialog and reads it back after a
        /// save.
        /// </summary>
        public string NewName { get; set; }
        public IAsyncRelayCommand SaveCommand { get; }


        public RenameParameterGroupDialogViewModel(IDialogNavigator<RenameParameterGroupDialogViewModel> navigator) : base(navigator)
        {
            SaveCommand = new AsyncRelayCommand(OnSaveCommandAsync);
        }
        private async Task OnSaveCommandAsync()
        {
            // Set before closing so that, once the dialog is gone, the caller can tell Save apart
            // from a dismissal.
            HasSavedData = true;
            await CloseAsync();
        }
    }
}
