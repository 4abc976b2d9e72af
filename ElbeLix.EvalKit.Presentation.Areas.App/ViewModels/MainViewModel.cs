/*
 * Main window view model that keeps the window title in step with the loaded project settings file
 * and decides whether the application may close. The title is recomputed when project settings
 * load or the device connection changes, and a change notification for WindowTitle follows. On
 * closing with unsaved changes, a confirmation dialog is shown. Yes saves and closes only if the
 * save succeeds, No closes without saving, and any other outcome keeps the app open.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElbeLix.EvalKit.Business.Services.Device.Interfaces;
using ElbeLix.EvalKit.Business.Services.ProjectSettings;
using ElbeLix.EvalKit.Business.Services.ProjectSettings.Models;
using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Presentation.Areas.App.Localization;
using ElbeLix.EvalKit.Presentation.Areas.App.ViewModels.Dialogs;
using System;
using System.Threading.Tasks;
using LanriRen.WindowsDesktop.App;
using LanriRen.WindowsDesktop.App.ErrorHandling;
using LanriRen.WindowsDesktop.App.Localization;
using LanriRen.WindowsDesktop.App.Navigation;

namespace ElbeLix.EvalKit.Presentation.Areas.App.ViewModels
{
    public class MainViewModel : ObservableObject, IAppObserver
    {
        private readonly ILocalizationService _localizationService;
        private readonly IProjectSettingsService _projectSettingsService;
        private readonly IDialogNavigator<ConfirmationDialogViewModel> _confirmationDialogNavigator;

        private bool _allowClose;
        private string? _fileName;

        public bool AllowClose
        {
            get => _allowClose;
            set => SetProperty(ref _allowClose, value);
        }

        public string WindowTitle
        {
            get
            {
                // With no settings file the title is only the product text; with a file at
                // "C:\p\demo.json" loaded it becomes "demo.json - Evaluation kit NDIR".
                if (_fileName != null)
                    return _fileName + " - Evaluation kit NDIR";
                else
                    return "Evaluation kit NDIR";
            }
        }

        public IAsyncRelayCommand ThrowCommand { get; }

        public IAsyncRelayCommand CloseCommand { get; }

        public MainViewModel(
            ILocalizationService localizationService,
            IDialogNavigator<ConfirmationDialogViewModel> confirmationDialogNavigator,
            IErrorVisualizer errorVisualizer,
            IProjectSettingsService projectSettingsService,
            IDeviceConnectionService deviceConnectionService,
            IAppService appService)
        {
            _allowClose = true;
            _localizationService = localizationService;
            _projectSettingsService = projectSettingsService;
            _confirmationDialogNavigator = confirmationDialogNavigator;

            // ThrowAsync always throws, so executing this command always ends in an exception.
            ThrowCommand = new AsyncRelayCommand(ThrowAsync);
            CloseCommand = new AsyncRelayCommand(appService.TryCloseAsync);

            // Both events share one handler that ignores sender and args and reads the file name
            // from the settings service each time.
            _projectSettingsService.ProjectSettingsLoaded += UpdateTitle;
            deviceConnectionService.ConnectionChanged += UpdateTitle;
            // Runs after both command properties are assigned, so they exist when this view model
            // is handed to the error visualizer.
            errorVisualizer.ObserverAllAsyncRelayCommands(this);
        }

        private void UpdateTitle(object? sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_projectSettingsService?.ProjectSettingsFileName))
                _fileName = null;
            else
            {
                // FileInfo.Name keeps only the last path segment with its extension and drops the
                // directories.
                var fInfo = new System.IO.FileInfo(_projectSettingsService?.ProjectSettingsFileName ?? "");
                _fileName = fInfo.Name;
            }

            // WindowTitle has no backing field, so this notification is the only signal that makes
            // bindings read it again.
            OnPropertyChanged(nameof(WindowTitle));
        }

        private Task ThrowAsync()
        {
            //Trigger exception
            throw new Exception(_localizationService.GetString(() => Sample.HelloWorld));
        }

        async Task<bool> IAppObserver.OnClosingAsync(AppClosingReason reason, System.Threading.CancellationToken cancellationToken)
        {
            // Without unsaved changes, closing goes ahead without a dialog.
            if (_projectSettingsService.HasUnsavedChanges)
            {
                var result = await _confirmationDialogNavigator.TryShowAsync(vm =>
                {
                    vm.CancelButtonVisible = true;
                    vm.Message = _localizationService.GetString(() => Localization.Dialogs.UnsavedProjectDataClosingText);
                }, cancellationToken);

                // A null result fails both checks below, so it keeps the app open just like
                // Cancel.
                if (result is not null && result.Result == ConfirmationDialogResult.Yes)
                {
                    return _projectSettingsService.SaveSettings(false).Success;
                }

                return result is not null && result.Result == ConfirmationDialogResult.No;
            }

            return true;
        }
    }
}
