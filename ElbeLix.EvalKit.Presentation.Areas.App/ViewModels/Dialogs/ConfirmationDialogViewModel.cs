/*
 * A modal Yes/No/Cancel question. Each button command stores its answer in Result and then closes
 * the dialog, so the caller reads Result once the dialog has closed. The title and the three
 * button captions start as localized defaults and stay settable, so callers can override them
 * along with Message and CancelButtonVisible.
 */
using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Presentation.Areas.App.Localization;
using LanriRen.WindowsDesktop.App.Localization;
using LanriRen.WindowsDesktop.App.Navigation;
using LanriRen.WindowsDesktop.App.ViewModels.Dialogs;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using System;

namespace ElbeLix.EvalKit.Presentation.Areas.App.ViewModels.Dialogs;

public class ConfirmationDialogViewModel : DialogViewModel
{
    public string Title { get; set; }
    public string? Message { get; set; }
    public bool CancelButtonVisible { get; set; }
    /// <summary>
    /// Only the three command handlers below assign this, so if the dialog closes any other way it
    /// keeps its prior value, which is null unless a caller set it.
    /// </summary>
    public ConfirmationDialogResult? Result { get; set; }
    public IAsyncRelayCommand YesCommand { get; }
    public IAsyncRelayCommand NoCommand { get; }
    public IAsyncRelayCommand CancelCommand { get; }
    public String YesButtonText { get; set; }
    public String NoButtonText { get; set; }
    public String CancelButtonText { get; set; }

    public ConfirmationDialogViewModel(IDialogNavigator<ConfirmationDialogViewModel> navigator, ILocalizationService localizationService) : base(navigator)
    {
        YesCommand = new AsyncRelayCommand(OnYesCommandAsync);
        NoCommand = new AsyncRelayCommand(OnNoCommandAsync);
        CancelCommand = new AsyncRelayCommand(OnCancelCommandAsync);
        // The captions are resolved once, when the view model is constructed; later language
        // changes do not update them.
        Title = localizationService.GetString(() => Localization.Dialogs.ConfirmationDialogHeader);
        YesButtonText = localizationService.GetString(() => Localization.Dialogs.Yes);
        NoButtonText = localizationService.GetString(() => Localization.Dialogs.No);
        CancelButtonText = localizationService.GetString(() => Localization.Dialogs.Cancel);
    }

    private async Task OnYesCommandAsync()
    {
        // The answer is stored before closing so it is already set when the caller resumes after
        // the dialog closes.
        Result = ConfirmationDialogResult.Yes;

        await CloseAsync();
    }

    private async Task OnNoCommandAsync()
    {
        Result = ConfirmationDialogResult.No;

        await CloseAsync();
    }

    private async Task OnCancelCommandAsync()
    {
        Result = ConfirmationDialogResult.Cancel;

        await CloseAsync();
    }
}
