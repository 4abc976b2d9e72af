using CommunityToolkit.Mvvm.Input;
using ElbeLix.EvalKit.Business.Services.Device.Interfaces;
using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Serial.Data;
using ElbeLix.EvalKit.Serial.Data.Parameters;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LanriRen.WindowsDesktop.App.Localization;
using LanriRen.WindowsDesktop.App.Navigation;
using LanriRen.WindowsDesktop.App.ViewModels.Dialogs;

namespace ElbeLix.EvalKit.Presentation.Areas.App.ViewModels.Dialogs
{
    /// <summary>
    /// Collects a formula for an oscilloscope channel. The user picks from channels read live from
    /// the oscilloscope service, and the Save command marks the input as confirmed before closing.
    /// </summary>
    public class EnterFormulaDialogViewModel : DialogViewModel
    {
        public bool HasSavedData { get; set; }
        public string SelectedChannel { get; set; } = "";
        private string _formula;
        /// <summary>
        /// The input is normalized on assignment: " A + B" becomes "a+b", lowercased with every
        /// space removed.
        /// </summary>
        public string Formula { get { return _formula; } set { _formula = value.ToLower().Replace(" ", ""); } }
        private IOscilloscopeService _oscilloscopeService;
        /// <summary>
        /// The service is queried again on every read, so the list reflects the channels available
        /// at that moment.
        /// </summary>
        public List<ChannelModel> AvailableChannels { get { return _oscilloscopeService.AvailableChannels(); } }
        public IAsyncRelayCommand SaveCommand { get; }


        public EnterFormulaDialogViewModel(IDialogNavigator<EnterFormulaDialogViewModel> navigator, IOscilloscopeService oscilloscopeService) : base(navigator)
        {
            SaveCommand = new AsyncRelayCommand(OnSaveCommandAsync);
            _formula = "";
            _oscilloscopeService = oscilloscopeService;
        }
        private async Task OnSaveCommandAsync()
        {
            // Set before closing so the caller can tell a save from a dismissal.
            HasSavedData = true;
            await CloseAsync();
        }
    }
}
