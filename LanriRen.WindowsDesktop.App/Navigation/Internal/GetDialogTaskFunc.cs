/*
 * Cached delegates that CoreShowAsync awaits to learn when a dialog ends, one per view model type,
 * and also per result type for result dialogs.
 */
using LanriRen.WindowsDesktop.App.ViewModels.Dialogs;
using System;
using System.Threading.Tasks;

namespace LanriRen.WindowsDesktop.App.Navigation.Internal
{
    internal sealed partial class DialogNavigationService
    {
        private static class GetDialogTaskFunc<TViewModel> where TViewModel : IDialogViewModel
        {
            /// <summary>
            /// Returns the view model itself once its Task completes.
            /// </summary>
            public static readonly Func<TViewModel, Task<TViewModel>> Instance = async vm => { await vm.Task; return vm; };
        }

        private static class GetDialogTaskFunc<TViewModel, TResult> where TViewModel : IDialogViewModel<TResult>
        {
            /// <summary>
            /// The true flag marks a dialog that ran to completion, setting a real result apart
            /// from a refused show.
            /// </summary>
            public static readonly Func<TViewModel, Task<(bool, TResult)>> Instance = async vm => { TResult result = await vm.Task; return (true, result); };
        }
    }
}
