/*
 * A dialog that holds two optional lists of text lines, one describing the project and one
 * describing the connected device, for display side by side.
 */
using ElbeLix.EvalKit.Business.Services;
using ElbeLix.EvalKit.Presentation.Areas.App.Localization;
using System.Collections.Generic;
using LanriRen.WindowsDesktop.App.Localization;
using LanriRen.WindowsDesktop.App.Navigation;
using LanriRen.WindowsDesktop.App.ViewModels.Dialogs;

namespace ElbeLix.EvalKit.Presentation.Areas.App.ViewModels.Dialogs
{
    public class IncompatibleHardwareDialogViewModel : DialogViewModel
    {
        private IUserSettingsService _userSettingsService;
        public List<string>? ProjectInfo { get; set; }
        public List<string>? DeviceInfo { get; set; }

        /// <summary>
        /// The settings service is stored in a field; nothing shown here reads it.
        /// </summary>
        public IncompatibleHardwareDialogViewModel(IDialogNavigator<IncompatibleHardwareDialogViewModel> navigator, IUserSettingsService userSettingsService) : base(navigator)
        {
            _userSettingsService = userSettingsService;
        }
    }
}
