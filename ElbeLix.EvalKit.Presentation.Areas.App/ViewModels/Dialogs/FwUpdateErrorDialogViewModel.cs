/*
 * Carries an optional message and numeric error code for a firmware update failure; closing goes
 * through the base dialog.
 */
using ElbeLix.EvalKit.Presentation.Areas.App.Localization;
using LanriRen.WindowsDesktop.App.Localization;
using LanriRen.WindowsDesktop.App.Navigation;
using LanriRen.WindowsDesktop.App.ViewModels.Dialogs;
using CommunityToolkit.Mvvm.Input;

namespace ElbeLix.EvalKit.Presentation.Areas.App.ViewModels.Dialogs;

public class FwUpdateErrorDialogViewModel : DialogViewModel
{
    public string? Message { get; set; }
    /// <summary>
    /// Nullable, so a failure without a code can be shown.
    /// </summary>
    public int? ErrorCode { get; set; }

    public FwUpdateErrorDialogViewModel(IDialogNavigator<FwUpdateErrorDialogViewModel> navigator) : base(navigator) { }
}
