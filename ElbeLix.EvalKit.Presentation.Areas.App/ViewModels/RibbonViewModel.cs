/*
 * Backs the application's ribbon: its buttons are relay commands that drive the device,
 * oscilloscope, project-settings, firmware-update and update services and show dialogs through
 * injected navigators. The enable flags the ribbon binds to are read-only properties computed from
 * service state. The view learns of changes only when this class raises property-changed for them,
 * which it does after commands and on service events for connection loss, auto-range activity and
 * oscilloscope changes. The connect flow settles prompts about open or unsaved project files,
 * connects according to the number of devices found, and restores settings that the disconnect
 * flow kept in memory. An installer update check runs once at construction and again from the
 * update command, always showing its dialog through the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElbeLix.EvalKit.Business.Services.Device.Interfaces;
using ElbeLix.EvalKit.Business.Services.ProjectSettings;
using ElbeLix.EvalKit.Business.Services.ProjectSettings.Models;
using ElbeLix.EvalKit.Business.Services.Update;
using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Presentation.Areas.App.ViewModels.Dialogs;
using Microsoft.VisualStudio.Threading;
using LanriRen.Serial.Devices;
using LanriRen.Serial.Telegrams;
using LanriRen.WindowsDesktop.App;
using LanriRen.WindowsDesktop.App.ErrorHandling;
using LanriRen.WindowsDesktop.App.Localization;
using LanriRen.WindowsDesktop.App.Navigation;

namespace ElbeLix.EvalKit.Presentation.Areas.App.ViewModels
{
    /// <summary>
    /// Apart from its commands and one private event, the class holds only injected services, and
    /// every bound flag is read from those services on each get.
    /// </summary>
    public class RibbonViewModel : ObservableObject, IAppObserver
    {
        #region Dependency Injection ###########################################

        private readonly ILocalizationService _localizationService;

        private readonly IDeviceService _deviceService;
        private readonly IDeviceConnectionService _deviceConnectionService;
        private readonly IDevicePollService _devicePollService;
        private readonly IOscilloscopeService _oscilloscopeService;
        private readonly IProjectSettingsService _projectSettingsService;
        private readonly IFirmwareUpdateService _firmwareUpdateService;
        private readonly IUpdateService _updateService;
        private readonly IDialogNavigator<LicenseDialogViewModel> _licenseNavigationService;
        private ISerialDeviceManager _deviceManager { get; }
        private readonly IDialogNavigator<DeviceConnectDialogViewModel> _deviceConnectDialogNavigator;
        /// <summary>
        /// Every failed save or load in this class reports its ErrorReason text through this plain
        /// message dialog.
        /// </summary>
        private readonly IDialogNavigator<MessageDialogViewModel> _messageDialogNavigator;
        private readonly IDialogNavigator<IncompatibleHardwareDialogViewModel> _incompatibleHardwareDialogNavigator;
        /// <summary>
        /// Serves all yes/no/cancel prompts here; callers check the returned view model for null
        /// before reading Result, and a null result is never treated as Yes.
        /// </summary>
        private readonly IDialogNavigator<ConfirmationDialogViewModel> _confirmationDialogNavigator;
        private readonly IDialogNavigator<LoadingDialogViewModel> _loadingDialogNavigator;
        private readonly IDialogNavigator<UserSettingsDialogViewModel> _userSettingsDialogNavigator;

        #endregion Dependency Injection

        #region Commands ########################################################

        public IAsyncRelayCommand CloseCommand { get; }
        public IAsyncRelayCommand SetFlashModeInterface2Command { get; }
        public IAsyncRelayCommand ConnectDeviceCommand { get; }
        public IAsyncRelayCommand DisconnectDeviceCommand { get; }
        /// <summary>
        /// StartOsciDataCommand and StopOsciDataCommand are typed as IRelayCommand but are assigned
        /// AsyncRelayCommand instances in the constructor.
        /// </summary>
        public IRelayCommand AutoRangeCommand { get; }
        public IRelayCommand CoreBoardErrorCommand { get; }
        public IAsyncRelayCommand OpenLicenseDialogCommand { get; }
        public IRelayCommand StartOsciDataCommand { get; }
        public IRelayCommand StopOsciDataCommand { get; }
        public IAsyncRelayCommand SaveOsciDataCommand { get; }
        public IRelayCommand OpenManualCommand { get; }
        public IRelayCommand OpenSettingsCommand { get; }
        public IAsyncRelayCommand SaveProjectSettingsCommand { get; }
        public IAsyncRelayCommand SaveProjectSettingsAsCommand { get; }
        public IAsyncRelayCommand LoadProjectSettingsCommand { get; }
        public IAsyncRelayCommand NewProjectSettingsCommand { get; }
        public IAsyncRelayCommand CheckDFUCommand { get; }
        public IAsyncRelayCommand UpdateCommand { get; }

        #endregion Commands

        #region Constructors and Destructors ###################################

        /// <summary>
        /// Stores the services and navigators, builds each command from its handler, attaches the
        /// service event handlers and starts the startup installer check.
        /// </summary>
        public RibbonViewModel(ILocalizationService localizationService, IErrorVisualizer errorVisualizer,
            IAppService appService, IDeviceService deviceService, IDeviceConnectionService deviceConnectionService,
            IOscilloscopeService oscilloscopeService, IDevicePollService devicePollService,
            ISerialDeviceManager deviceManager, IProjectSettingsService projectSettingsService,
            IFirmwareUpdateService firmwareUpdateService, IUpdateService updateService,
            IDialogNavigator<LicenseDialogViewModel> licenseNavigationService,
            IDialogNavigator<DeviceConnectDialogViewModel> deviceConnectDialogNavigator,
            IDialogNavigator<IncompatibleHardwareDialogViewModel> incompatibleHardwareDialogNavigator,
            IDialogNavigator<MessageDialogViewModel> messageDialogNavigator,
            IDialogNavigator<ConfirmationDialogViewModel> confirmationDialogNavigator,
            IDialogNavigator<LoadingDialogViewModel> loadingDialogNavigator,
            IDialogNavigator<UserSettingsDialogViewModel> userSettingsDialogNavigator)
        {
            _deviceManager = deviceManager;
            _localizationService = localizationService;
            _deviceService = deviceService;
            _deviceConnectionService = deviceConnectionService;
            _devicePollService = devicePollService;
            _oscilloscopeService = oscilloscopeService;
            _firmwareUpdateService = firmwareUpdateService;
            _messageDialogNavigator = messageDialogNavigator;
            _deviceConnectDialogNavigator = deviceConnectDialogNavigator;
            _projectSettingsService = projectSettingsService;
            _confirmationDialogNavigator = confirmationDialogNavigator;
            _loadingDialogNavigator = loadingDialogNavigator;
            _userSettingsDialogNavigator = userSettingsDialogNavigator;

            _licenseNavigationService = licenseNavigationService;
            _incompatibleHardwareDialogNavigator = incompatibleHardwareDialogNavigator;
            _updateService = updateService;

            CoreBoardErrorCommand = new RelayCommand(OnSetCoreBoardError);
            OpenLicenseDialogCommand = new AsyncRelayCommand(OnOpenLicenseDialogAsync);

            StartOsciDataCommand = new AsyncRelayCommand(OnStartOsciDataAsync);
            StopOsciDataCommand = new AsyncRelayCommand(OnStopOsciDataAsync);
            SaveOsciDataCommand = new AsyncRelayCommand(OnSaveOsciDataAsync);

            SaveProjectSettingsAsCommand = new AsyncRelayCommand(OnSaveProjectSettingsAsAsync);
            SaveProjectSettingsCommand = new AsyncRelayCommand(OnSaveProjectSettingsAsync);
            LoadProjectSettingsCommand = new AsyncRelayCommand(OnLoadProjectSettingsAsync);

            NewProjectSettingsCommand = new AsyncRelayCommand(OnNewProjectSettingsAsync);

            ConnectDeviceCommand = new AsyncRelayCommand(OnConnectDeviceAsync);
            DisconnectDeviceCommand = new AsyncRelayCommand(OnDisconnectDeviceAsync);

            AutoRangeCommand = new RelayCommand(OnAutoRangeCommand);

            OpenManualCommand = new RelayCommand(OnOpenManual);
            OpenSettingsCommand = new AsyncRelayCommand(OnOpenSettingsAsync);

            CheckDFUCommand = new AsyncRelayCommand(OnSetDFUModeAsync);

            UpdateCommand = new AsyncRelayCommand(OnUpdateAsync);

            // Closing is delegated directly to the app service's TryCloseAsync.
            CloseCommand = new AsyncRelayCommand(appService.TryCloseAsync);
            SetFlashModeInterface2Command = new AsyncRelayCommand(OnSetFlashModeInterface2Async);

            // Placed after every command property is assigned, so all commands exist when this
            // instance is handed to the error visualizer.
            errorVisualizer.ObserverAllAsyncRelayCommands(this);

            // Removing the handler before adding it keeps exactly one subscription, because
            // removing a handler that is not attached does nothing for .NET events.
            _deviceConnectionService.ConnectionLost -= OnConnectionLost;
            _deviceConnectionService.ConnectionLost += OnConnectionLost;

            _oscilloscopeService.AutoRangeRunning -= OnAutoRangeRunning;
            _oscilloscopeService.AutoRangeRunning += OnAutoRangeRunning;

            _oscilloscopeService.OsciChanged -= OnOsciChanged;
            _oscilloscopeService.OsciChanged += OnOsciChanged;

            // Same remove-then-add pattern for this class's own installer event.
            OpenNewInstaller -= OnOpenNewInstaller;
            OpenNewInstaller += OnOpenNewInstaller;

            // Runs the installer check once at startup without blocking the constructor. Task.Run
            // moves the work off the caller, and Dispatcher.Invoke marshals the async lambda to
            // the UI thread. Invoke returns the lambda's Task, and the background delegate awaits
            // it.
            Task.Run(async () =>
            {
                await Application.Current.Dispatcher.Invoke(async () =>
                {
                    await OpenNewInstallerAsync();
                });
            });
        }

        #endregion Constructors and Destructors

        #region Committing Methodes #############################################

        private async Task OnSetFlashModeInterface2Async()
        {
            // Builds one write-data telegram from fixed byte values and runs it on the connected
            // device's telegram channel, so ConnectedDevice must be set when this command runs.
            ISerialTelegram<byte[]> flashInterface2Telegram = new Serial.Telegrams.WriteDataTelegram(new byte[] { 0x20, 0x28 }, new byte[] { 0x01 }, 1);
            await _deviceConnectionService.ConnectedDevice.Telegram.ExecuteAsync(flashInterface2Telegram);
        }

        private async Task OnUpdateAsync()
        {
            // Triggers a device update check first, then runs the same installer prompt that the
            // constructor starts.
            _updateService.CheckForDeviceUpdates();
            await OpenNewInstallerAsync();
        }

        #endregion Committing Methodes

        #region Command Methodes ################################################

        private async Task OnOpenLicenseDialogAsync()
        {
            await _licenseNavigationService.TryShowAsync();
        }

        private async Task OnOpenSettingsAsync()
        {
            // Fires the connection-changed trigger only after the settings dialog has been
            // awaited, so listeners re-read state the user may have changed in it.
            await _userSettingsDialogNavigator.TryShowAsync();
            _deviceService.TriggerConnectionChanged();
        }

        #region OpenNewInstaller ########################################

        /// <summary>
        /// Triggers the open new installer. Shows a confirmation dialog and asks for the update process.
        /// If confirmed (and data are saved), a new version of the installer gets started.
        /// </summary>
        private event EventHandler OpenNewInstaller;

        /// <summary>
        /// Triggers the open new installer.
        /// </summary>
        private void TriggerOpenNewInstaller()
        {
            // Raises the event with an empty EventArgs; the null-conditional skips the call when
            // no handler is attached.
            OpenNewInstaller?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Called when [open new installer].
        /// </summary>
        private async void OnOpenNewInstaller(object sender, EventArgs args)
        {
            // async void is needed to match the EventHandler signature, so the prompt keeps
            // running after the raiser has already returned.
            await OpenNewInstallerAsync();
        }

        /// <summary>
        /// Opens the new installer dialog. Shows a confirmation dialog and asks for the update process.
        /// If confirmed (and data are saved), a new version of the installer gets started.
        /// </summary>
        private async Task OpenNewInstallerAsync()
        {
            // Two gates: HasNewerInstallerVersion must be true and GetNewestInstallerVersion must
            // return a value. If either check fails, no dialog appears.
            if (_updateService.HasNewerInstallerVersion())
            {
                KeyValuePair<string, Version>? newestVersion = _updateService.GetNewestInstallerVersion();
                if (newestVersion != null)
                {
                    // The dialog goes through the UI dispatcher because this method is reached
                    // both from the startup background task and from UI commands. The Task
                    // returned by Invoke is awaited, so the method ends only after the dialog and
                    // any installer run have finished.
                    await Application.Current.Dispatcher.Invoke(async () =>
                    {
                        ConfirmationDialogViewModel result = await _confirmationDialogNavigator.TryShowAsync(
                              vm =>
                              {
                                  vm.Title = _localizationService.GetString(() => Localization.Dialogs.UpdateSoftwareTitle);
                                  // The Version part of the pair is formatted into the localized
                                  // text by string.Format; for example, a Version of 2.1.0 puts
                                  // "2.1.0" at the text's placeholder.
                                  vm.Message = string.Format(_localizationService.GetString(() => Localization.Dialogs.UpdateSoftwareText), newestVersion.Value.Value.ToString());
                              },
                              CancellationToken.None);

                        // Only an explicit Yes starts the installer; any other answer or a null
                        // result leaves the application running unchanged.
                        if (result != null && result.Result == ConfirmationDialogResult.Yes)
                        {
                            await _updateService.RunInstallerAsync(newestVersion);
                        }
                    });
                }
            }
        }

        #endregion OpenNewInstaller

        #region Ribbon Dependency Properties ####################################

        /// <summary>
        /// Handles a lost connection in this order: stop the oscilloscope in the background, tell
        /// the user, offer to save captured data, then refresh the button states. It is async void
        /// to fit EventHandler.
        /// </summary>
        private async void OnConnectionLost(object sender, EventArgs e)
        {
            string message = _localizationService.GetString(() => Localization.Dialogs.DeviceConnectionLostMessage);

            // default equals CancellationToken.None, so no dialog in this handler can be cancelled
            // by token.
            CancellationToken cancellationToken = default;

            if (CanStopOsci)
            {
                // Forget discards the stop task, so the message dialog opens without waiting for
                // the stop to finish.
                Task.Run(() => _oscilloscopeService.StopOsciDataAsync()).Forget();
            }

            await Application
                .Current
                .Dispatcher
                .Invoke(async () =>
                    await _messageDialogNavigator.TryShowAsync(
                        vm => vm.Message = message,
                        cancellationToken)
                );

            // DataIsPresent is read only after the message dialog closes, so the save prompt
            // reflects the data state at that moment.
            if (_oscilloscopeService.DataIsPresent == true)
            {
                await Application
                    .Current
                    .Dispatcher
                    .Invoke(async () =>
                    {
                        ConfirmationDialogViewModel? result = await _confirmationDialogNavigator.TryShowAsync(
                            vm =>
                            {
                                vm.Message = _localizationService.GetString(() => Localization.Dialogs.SaveMeasurementDataText);
                                vm.Title = "";
                            },
                            cancellationToken);

                        if (result?.Result == ConfirmationDialogResult.Yes)
                        {
                            // Reuses the save-data command body, including its error message on
                            // failure.
                            await OnSaveOsciDataAsync();
                        }
                    });
            }

            // The enable properties have no setters, so the ribbon only updates after these
            // notifications.
            TriggerButtonEnables();
        }

        /// <summary>
        /// Being connected alone is not enough: the device must also be communicative for the
        /// oscilloscope start and stop buttons to enable.
        /// </summary>
        public bool IsDeviceConnected => _deviceConnectionService.IsDeviceConnected && _deviceConnectionService.ConnectedDeviceIsCommunicative;
        public bool CanStartOsci => IsDeviceConnected && !_oscilloscopeService.OsciIsRunning;
        public bool CanStopOsci => IsDeviceConnected && _oscilloscopeService.OsciIsRunning;
        /// <summary>
        /// Saving needs captured data and a stopped oscilloscope. It does not check the connection,
        /// so data can still be saved after the device is gone.
        /// </summary>
        public bool CanSaveOsci => !_oscilloscopeService.OsciIsRunning && _oscilloscopeService.DataIsPresent;

        /// <summary>
        /// AutoRangesRunning is a count. For example, 0 running with the oscilloscope on enables
        /// the button, while a count of 1 disables it and makes AutoRangeIsRunning true.
        /// </summary>
        public bool CanRunAutoRange => (_oscilloscopeService.AutoRangesRunning == 0) && _oscilloscopeService.OsciIsRunning;

        public bool AutoRangeIsRunning => _oscilloscopeService.AutoRangesRunning > 0;

        /// <summary>
        /// Raised by the oscilloscope service; re-notifies the two properties that derive from
        /// AutoRangesRunning.
        /// </summary>
        private void OnAutoRangeRunning(object sender, EventArgs e)
        {
            OnPropertyChanged(nameof(CanRunAutoRange));
            OnPropertyChanged(nameof(AutoRangeIsRunning));
        }

        /// <summary>
        /// Passes the service's value straight through; the view refreshes it only when
        /// OnOsciChanged raises its notification.
        /// </summary>
        public int ErrorsPerSecond => _oscilloscopeService.ErrorsPerSecond;

        private void OnOsciChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(nameof(ErrorsPerSecond));
            OnPropertyChanged(nameof(CanRunAutoRange));
            OnPropertyChanged(nameof(AutoRangeIsRunning));
        }

        /// <summary>
        /// Central refresh for the connection and oscilloscope enable states, called at the end of
        /// the connect, disconnect, start, stop and connection-lost flows. The auto-range
        /// properties are notified separately.
        /// </summary>
        private void TriggerButtonEnables()
        {
            OnPropertyChanged(nameof(IsDeviceConnected));
            OnPropertyChanged(nameof(CanStartOsci));
            OnPropertyChanged(nameof(CanStopOsci));
            OnPropertyChanged(nameof(CanSaveOsci));
        }

        private void OnAutoRangeCommand()
        {
            // The notifications that follow fire as soon as StartAutoRange returns, in addition to
            // those raised by the service's AutoRangeRunning event.
            _oscilloscopeService.StartAutoRange();
            OnPropertyChanged(nameof(CanRunAutoRange));
            OnPropertyChanged(nameof(AutoRangeIsRunning));
        }

        #endregion Ribbon Dependency Properties

        #region File Section ####################################################

        /// <summary>
        /// Opens doc\Manual.pdf beside the executable in the default viewer; if the file is
        /// missing, nothing happens and no message is shown.
        /// </summary>
        private void OnOpenManual()
        {
            // The base folder is the executable's directory when ProcessPath is known (an empty
            // string if that path has no directory), otherwise the current working directory. For
            // example, an executable in C:\Tools gives C:\Tools\doc\Manual.pdf.
            string folderPath = Environment.ProcessPath != null ? new FileInfo(Environment.ProcessPath).DirectoryName ?? "" : Environment.CurrentDirectory;
            if (File.Exists(folderPath + "\\doc\\Manual.pdf"))
            {
                // UseShellExecute lets the OS choose the program registered for the file. The
                // returned Process, which may be null, is disposed at once; this releases only
                // that object and not the opened viewer.
                Process.Start(new ProcessStartInfo(folderPath + "\\doc\\Manual.pdf") { UseShellExecute = true })?.Dispose();
            }
        }

        private async Task OnLoadProjectSettingsAsync()
        {
            CancellationToken cancellationToken = default;

            // Three-way guard: Yes saves first and aborts if the save fails, Cancel aborts, and No
            // or a null result go on to load without saving.
            if (_projectSettingsService.HasUnsavedChanges == true)
            {
                ConfirmationDialogViewModel? confirmationResult = await _confirmationDialogNavigator.TryShowAsync(
                    vm =>
                    {
                        vm.Message = _localizationService.GetString(() => Localization.Dialogs.UnsavedProjectDataText);
                        vm.CancelButtonVisible = true;
                    },
                    cancellationToken);

                if (confirmationResult?.Result == ConfirmationDialogResult.Yes)
                {
                    SuccessReturnModel savingResult = _projectSettingsService.SaveSettings();
                    if (savingResult.Success == false)
                    {
                        await _messageDialogNavigator.TryShowAsync(
                            vm => vm.Message = savingResult.ErrorReason,
                            cancellationToken);
                        return;
                    }
                }
                else if (confirmationResult?.Result == ConfirmationDialogResult.Cancel)
                {
                    return;
                }
            }

            // Loading runs only once the guard above has passed or was not needed because nothing
            // was unsaved.
            SuccessReturnModel result = _projectSettingsService.LoadSettings();

            // The 403 status is tested before Success, so that case shows only the
            // incompatible-hardware dialog with the project and device info carried in the result.
            // Any other failure shows ErrorReason.
            if (result.StatusCode == 403)
            {
                await _incompatibleHardwareDialogNavigator.TryShowAsync(
                    vm =>
                    {
                        vm.ProjectInfo = result.ProjectInformation;
                        vm.DeviceInfo = result.DeviceInformation;
                    },
                    cancellationToken);
            }
            else if (result.Success == false)
            {
                await _messageDialogNavigator.TryShowAsync(
                    vm => vm.Message = result.ErrorReason,
                    cancellationToken);
            }
        }

        /// <summary>
        /// Uses the same unsaved-changes guard as loading, then replaces the settings through
        /// LoadDefaultSettings.
        /// </summary>
        private async Task OnNewProjectSettingsAsync()
        {
            CancellationToken cancellationToken = default;

            if (_projectSettingsService.HasUnsavedChanges == true)
            {
                ConfirmationDialogViewModel? result = await _confirmationDialogNavigator.TryShowAsync(
                    vm =>
                    {
                        vm.Message = _localizationService.GetString(() => Localization.Dialogs.UnsavedProjectDataText);
                        vm.CancelButtonVisible = true;
                    },
                    cancellationToken);

                if (result?.Result == ConfirmationDialogResult.Yes)
                {
                    SuccessReturnModel savingResult = _projectSettingsService.SaveSettings();
                    if (savingResult.Success == false)
                    {
                        await _messageDialogNavigator.TryShowAsync(
                            vm => vm.Message = savingResult.ErrorReason,
                            cancellationToken);
                        return;
                    }
                }
                else if (result?.Result == ConfirmationDialogResult.Cancel)
                {
                    return;
                }
            }

            // If LoadDefaultSettings fails, its ErrorReason is shown; a successful load shows
            // nothing.
            SuccessReturnModel result2 = _projectSettingsService.LoadDefaultSettings();

            if (result2.Success == false)
            {
                await _messageDialogNavigator.TryShowAsync(
                    vm => vm.Message = result2.ErrorReason,
                    cancellationToken);
            }
        }

        /// <summary>
        /// Differs from OnSaveProjectSettingsAsync only by passing true to SaveSettings. Both show
        /// a failed save's ErrorReason and stay silent on success.
        /// </summary>
        private async Task OnSaveProjectSettingsAsAsync()
        {
            CancellationToken cancellationToken = default;

            SuccessReturnModel savingResult = _projectSettingsService.SaveSettings(true);

            if (savingResult.Success == false)
            {
                await _messageDialogNavigator.TryShowAsync(
                    vm => vm.Message = savingResult.ErrorReason,
                    cancellationToken);
            }
        }

        private async Task OnSaveProjectSettingsAsync()
        {
            CancellationToken cancellationToken = default;

            SuccessReturnModel savingResult = _projectSettingsService.SaveSettings();

            if (savingResult.Success == false)
            {
                await _messageDialogNavigator.TryShowAsync(
                    vm => vm.Message = savingResult.ErrorReason,
                    cancellationToken);
            }
        }

        /// <summary>
        /// Writes oscilloscope data through SaveCSVData. It is also reached from the stop and
        /// connection-lost flows when the user agrees to save.
        /// </summary>
        private async Task OnSaveOsciDataAsync()
        {
            CancellationToken cancellationToken = default;

            SuccessReturnModel savingResult = _oscilloscopeService.SaveCSVData();

            if (savingResult.Success == false)
            {
                await _messageDialogNavigator.TryShowAsync(
                    vm => vm.Message = savingResult.ErrorReason,
                    cancellationToken);
            }
        }

        #endregion File Section

        #region Device Connection Section ################################

        private async Task OnDisconnectDeviceAsync()
        {
            // A running oscilloscope is stopped through the full stop flow first, including its
            // loading dialog and save prompt.
            if (_oscilloscopeService.OsciIsRunning == true)
            {
                await OnStopOsciDataAsync();
            }

            // Settings are kept in memory before disconnecting; OnConnectDeviceAsync restores them
            // with LoadSettingsFromMemory after the next connect.
            _projectSettingsService.SaveSettingsToMemory();
            await _deviceConnectionService.DisconnectDeviceAsync();

            TriggerButtonEnables();
        }

        /// <summary>
        /// Connect flow, in order: switch the device to application mode, settle the open-project
        /// and unsaved-change prompts, and connect according to the device count. It then either
        /// rejects a project file made for different hardware or restores settings and clears old
        /// oscilloscope data.
        /// </summary>
        private async Task OnConnectDeviceAsync()
        {
            await _firmwareUpdateService.SetDeviceIntoApplicationModeAsync();

            CancellationToken cancellationToken = default;

            // Stays empty unless the user keeps the open project file and saving it succeeds.
            // Whether it is empty later decides if the hardware check runs.
            string projectFileName = string.Empty;

            if (_projectSettingsService.ProjectFileIsOpen == true)
            {
                ConfirmationDialogViewModel? result = await _confirmationDialogNavigator.TryShowAsync(
                    vm =>
                    {
                        vm.Message = _localizationService.GetString(() => Localization.Dialogs.KeepProjectFileOnDeviceConnect);
                        vm.CancelButtonVisible = true;
                    },
                    cancellationToken);

                // Yes saves to the open file and remembers its name, Cancel aborts the whole
                // connect, and No makes the service forget the save location. A null result does
                // none of these.
                if (result?.Result == ConfirmationDialogResult.Yes)
                {
                    SuccessReturnModel savingResult = _projectSettingsService.SaveSettings(false);
                    if (savingResult.Success == false)
                    {
                        await _messageDialogNavigator.TryShowAsync(
                            vm => vm.Message = savingResult.ErrorReason,
                            cancellationToken);
                        return;
                    }

                    projectFileName = _projectSettingsService.ProjectSettingsFileName;
                }
                else if (result?.Result == ConfirmationDialogResult.Cancel)
                {
                    return;
                }
                else
                {
                    if (result != null && result.Result == ConfirmationDialogResult.No)
                    {
                        _projectSettingsService.ForgetSaveLocation();
                    }
                }
            }

            // This second prompt appears only when no project file name was kept, so a user who
            // just saved with Yes is not asked again.
            if (string.IsNullOrWhiteSpace(projectFileName) == true && _projectSettingsService.HasUnsavedChanges == true)
            {
                ConfirmationDialogViewModel? result = await _confirmationDialogNavigator.TryShowAsync(
                    vm =>
                    {
                        vm.Message = _localizationService.GetString(() =>
                            Localization.Dialogs.UnsavedProjectDataText);
                        vm.CancelButtonVisible = true;
                    },
                    cancellationToken);

                if (result?.Result == ConfirmationDialogResult.Yes)
                {
                    SuccessReturnModel savingResult = _projectSettingsService.SaveSettings(false);
                    if (savingResult.Success == false)
                    {
                        await _messageDialogNavigator.TryShowAsync(
                            vm => vm.Message = savingResult.ErrorReason,
                            cancellationToken);
                        return;
                    }
                }
                else if (result?.Result == ConfirmationDialogResult.Cancel)
                {
                    return;
                }
            }

            // Exactly one device connects directly and starts polling; a count of 0 or less shows
            // a not-found message. More than one device opens the device-connect dialog with an
            // empty setup action.
            int numberOfDevices = await _deviceConnectionService.AvailableDeviceCountAsync();

            if (numberOfDevices == 1)
            {
                await _deviceConnectionService.ConnectToDeviceAsync();
                _devicePollService.StartPollingData();
            }
            else if (numberOfDevices < 1)
            {
                await _messageDialogNavigator.TryShowAsync(
                    vm =>
                        vm.Message = _localizationService.GetString(() =>
                            Localization.Ribbon.NoDeviceFound),
                    cancellationToken);
            }
            else if (numberOfDevices > 1)
            {
                await _deviceConnectDialogNavigator.TryShowAsync(vm => { }, cancellationToken);
            }

            // A hardware mismatch is acted on only when a kept project file name exists. For
            // example, with a project open and the user answering Yes, a differing device is
            // disconnected again, the in-memory settings are restored and the
            // incompatible-hardware dialog is shown.
            if (_projectSettingsService.ProjectFileHasDifferentHardware() == true &&
                string.IsNullOrWhiteSpace(projectFileName) == false)
            {
                // Both info lists are captured before DisconnectDeviceAsync runs.
                List<string> deviceInfo = _projectSettingsService.GetDeviceInformation();
                List<string> projectInfo = _projectSettingsService.GetProjectFileInformation();

                await _deviceConnectionService.DisconnectDeviceAsync();

                _projectSettingsService.LoadSettingsFromMemory();

                await _incompatibleHardwareDialogNavigator.TryShowAsync(
                    vm =>
                    {
                        vm.ProjectInfo = projectInfo;
                        vm.DeviceInfo = deviceInfo;
                    },
                    cancellationToken);
            }
            else
            {
                // On the normal path, the in-memory settings are restored, oscilloscope data from
                // earlier sessions is dropped and the device is checked for updates.
                _projectSettingsService.LoadSettingsFromMemory();

                _oscilloscopeService.ClearOsciData();
                CheckForDeviceUpdates();
            }

            // The early returns above all happen before any connection attempt, so skipping this
            // refresh on those paths leaves no state out of date.
            TriggerButtonEnables();
        }

        private void CheckForDeviceUpdates()
        {
            // Thin wrapper over the update service's device check, used after a successful
            // connect.
            _updateService.CheckForDeviceUpdates();
        }

        private void OnSetCoreBoardError()
        {
            _deviceService.SetCoreBoardError();
        }

        #endregion Device Connection Section

        #region Oscilloscope Section ############################################

        private async Task OnStartOsciDataAsync()
        {
            // Enable states are re-read once the start has completed.
            await _oscilloscopeService.StartOsciDataAsync();
            TriggerButtonEnables();
        }

        #endregion Oscilloscope Section

        #region Firmware Update Section ##########################################

        private async Task OnSetDFUModeAsync()
        {
            // The DFU request is sent before disconnecting, and the query for DFU-mode devices
            // runs only after the disconnect has finished.
            await _firmwareUpdateService.SetDeviceIntoDFUModeAsync();
            await _deviceConnectionService.DisconnectDeviceAsync();
            await _firmwareUpdateService.GetDevicesInDFUModeAsync();
        }

        #endregion Firmware Update Section

        #region Osci Functions ##################################################

        /// <summary>
        /// Stops the oscilloscope behind a loading dialog, then offers to save if the auto recorder
        /// is enabled, and finally refreshes the enable states.
        /// </summary>
        private async Task OnStopOsciDataAsync()
        {
            CancellationToken cancellationToken = default;

            // The stop starts on the thread pool before the loading dialog opens, so the dialog
            // waits on it without blocking the UI thread.
            Task stopping = Task.Run(() => _oscilloscopeService.StopOsciDataAsync());

            LoadingDialogViewModel loading = await _loadingDialogNavigator.TryShowAsync(
                vm =>
                {
                    vm.LoadingInfoText = _localizationService.GetString(() => Localization.Dialogs.WaitForEndingAutoMode);
                    // The dialog closes when the service reports AutoModeStopped or, through the
                    // OnlyOnFaulted continuation, when the stop task faults, so a failed stop does
                    // not leave the dialog open.
                    _oscilloscopeService.AutoModeStopped += vm.CloseLoadingScreen;
                    stopping.ContinueWith(x => vm.CloseLoadingScreen(this, EventArgs.Empty), TaskContinuationOptions.OnlyOnFaulted).Forget();
                },
                cancellationToken);
            // Detaches the close handler after the dialog returns, so later AutoModeStopped events
            // no longer reach this dialog's view model.
            _oscilloscopeService.AutoModeStopped -= loading.CloseLoadingScreen;
            // Awaiting here rethrows any fault from the stop into the command, after the dialog
            // has closed.
            await stopping;

            // The save prompt appears only when the auto recorder is enabled; otherwise the data
            // stays available for the save command.
            if (_oscilloscopeService.IsAutoRecorderEnabled == true)
            {
                ConfirmationDialogViewModel? result = await _confirmationDialogNavigator.TryShowAsync(
                    vm =>
                    {
                        vm.Message = _localizationService.GetString(() => Localization.Dialogs.SaveMeasurementDataText);
                        vm.Title = "";
                    },
                    cancellationToken);

                if (result?.Result == ConfirmationDialogResult.Yes)
                {
                    await OnSaveOsciDataAsync();
                }
            }

            TriggerButtonEnables();
        }

        #endregion Osci Functions
    }

    #endregion Command Methodes
}
