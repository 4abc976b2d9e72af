/*
 * A dialog view model with no state or commands of its own; it only hands its typed navigator to
 * the base class, which opens and closes it, so anything its view shows comes from there.
 */
using ElbeLix.EvalKit.Business.Services.Device.Models;
using ElbeLix.EvalKit.Business.Services.Device.Interfaces;
using ElbeLix.EvalKit.Presentation.Areas.App.Localization;
using LanriRen.WindowsDesktop.App.Localization;
using LanriRen.WindowsDesktop.App.Navigation;
using LanriRen.WindowsDesktop.App.ViewModels.Dialogs;
using CommunityToolkit.Mvvm.Input;
using ElbeLix.EvalKit.Business.Services;
using ElbeLix.EvalKit.Common.Utils;
using ElbeLix.EvalKit.Common.Utils.Enums;
using LanriRen.Serial;

namespace ElbeLix.EvalKit.Presentation.Areas.App.ViewModels.Dialogs;

public class DeviceConnectDialogViewModel : DialogViewModel
{
    public DeviceConnectDialogViewModel(IDialogNavigator<DeviceConnectDialogViewModel> navigator) : base(navigator) { }
}
