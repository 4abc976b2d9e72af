/*
 * A busy dialog with settable info text that closes itself when an event it handles is raised.
 */
using LanriRen.WindowsDesktop.App.Navigation;
using LanriRen.WindowsDesktop.App.ViewModels.Dialogs;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using System;

namespace ElbeLix.EvalKit.Presentation.Areas.App.ViewModels.Dialogs;

public class LoadingDialogViewModel : DialogViewModel
{
    public LoadingDialogViewModel(IDialogNavigator<LoadingDialogViewModel> navigator) : base(navigator) { }

    public string? LoadingInfoText { get; set; }

    /// <summary>
    /// Has an event handler signature so it can be attached to an event raised from any thread,
    /// such as a completion event.
    /// </summary>
    public async void CloseLoadingScreen(object? sender, EventArgs e)
    {
        // The close is routed through the UI dispatcher, and the task returned by the async lambda
        // is awaited.
        await Application.Current.Dispatcher.Invoke(async () =>
        {
            await CloseAsync();
        });
    }
}
