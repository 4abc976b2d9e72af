/*
 * Backs the board screen by exposing the connected device's parameter groups, the selected group
 * and its parameters, and by keeping them in step with connection, oscilloscope, highlight and
 * firmware-update events from injected services. Selection runs through the SelectedGroup setter
 * and then AfterSelectParameterGroupCommand. These share the mouseWasUp and _tempSelectedGroup
 * fields, so a click on a single-parameter node ends with that parameter's owning group selected
 * and the parameter focused. When a detector or emitter type parameter changes, the matching
 * catalog entry is checked for compatibility and its values are copied into channel or power
 * parameters, or else the previous type is restored. Collections are rebuilt on every read, so
 * each mutation is followed by explicit change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ElbeLix.EvalKit.Business.Services.Device.Interfaces;
using ElbeLix.EvalKit.Business.Services.Device.Models;
using ElbeLix.EvalKit.Business.Services.ProjectSettings;
using ElbeLix.EvalKit.Business.Services.Update;
using ElbeLix.EvalKit.Business.Services.Update.Models;
using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Presentation.Areas.App.Localization;
using ElbeLix.EvalKit.Presentation.Areas.App.ViewModels.Dialogs;
using ElbeLix.EvalKit.Serial.Data;
using ElbeLix.EvalKit.Serial.Data.Parameters;
using ElbeLix.EvalKit.Serial.CatalogFileModels;
using LanriRen.WindowsDesktop.App.Localization;
using LanriRen.WindowsDesktop.App.Navigation;
using ElbeLix.EvalKit.Serial.Core;

namespace ElbeLix.EvalKit.Presentation.Areas.App.ViewModels;

/// <summary>
/// Keeps no device data of its own apart from the selection fields and the synthetic device group;
/// the device, its groups and its parameters are read back through the device service.
/// </summary>
public class BoardViewModel : ObservableObject
{
    private readonly IDeviceService _deviceService;
    private readonly IDeviceConnectionService _deviceConnectionService;
    private readonly IProjectSettingsService _projectSettingsService;
    private readonly ICatalogFileService _catalogFileService;
    private readonly ILocalizationService _localizationService;
    private readonly IOscilloscopeService _oscilloscopeService;
    private readonly IUpdateService _updateService;
    private readonly IDialogNavigator<RenameParameterGroupDialogViewModel> _renameDialogNavigationService;
    private readonly IDialogNavigator<MessageDialogViewModel> _messageDialogNavigationService;
    private readonly IDialogNavigator<ConfirmationDialogViewModel> _confirmationDialogNavigationService;
    private readonly IDialogNavigator<LoadingDialogViewModel> _loadingDialogNavigationService;
    private readonly IDialogNavigator<FwUpdateErrorDialogViewModel> _fwUpdateErrorDialogNavigationService;
    /// <summary>
    /// True between selection gestures. The first SelectedGroup assignment after it captures the
    /// value into _tempSelectedGroup and sets it false, so later assignments in the same gesture do
    /// not overwrite the captured node until OnAfterSelectParameterGroup sets it true again.
    /// </summary>
    private bool mouseWasUp = true;
    /// <summary>
    /// Detector type id last accepted. It is used both to tell a real change from a repeat and as
    /// the value restored when a new type is rejected; empty means none has been accepted.
    /// </summary>
    private string lastSelectedDetector = "";
    /// <summary>
    /// Emitter type id last accepted, restored when a new emitter type is unknown or rejected.
    /// </summary>
    private string lastSelectedEmitter = "";
    /// <summary>
    /// Backing value for SelectedGroup. Once the setter has resolved it, it holds a real owning
    /// group rather than a single-parameter node.
    /// </summary>
    private ParameterGroup? _selectedGroup;
    /// <summary>
    /// The node first assigned during a gesture, kept so OnAfterSelectParameterGroup can focus the
    /// parameter behind it.
    /// </summary>
    private ParameterGroup? _tempSelectedGroup;

    #region Constructors
    public BoardViewModel(IDeviceService deviceService, IUpdateService updateService,
        IDeviceConnectionService deviceConnectionService, ILocalizationService localizationService, 
        IProjectSettingsService projectSettingsService, ICatalogFileService catalogFileService,
        IOscilloscopeService oscilloscopeService, IDialogNavigator<LoadingDialogViewModel> loadingDialogNavigationService,
        IDialogNavigator<RenameParameterGroupDialogViewModel> renameDialogNavigationService,
        IDialogNavigator<FwUpdateErrorDialogViewModel> fwUpdateErrorDialogNavigationService,
        IDialogNavigator<MessageDialogViewModel> messageDialogNavigationService,
        IDialogNavigator<ConfirmationDialogViewModel> confirmationDialogNavigationService)
    {
        _deviceService = deviceService;
        _updateService = updateService;
        _deviceConnectionService = deviceConnectionService;
        _catalogFileService = catalogFileService;
        _projectSettingsService = projectSettingsService;
        _renameDialogNavigationService = renameDialogNavigationService;
        _messageDialogNavigationService = messageDialogNavigationService;
        _confirmationDialogNavigationService = confirmationDialogNavigationService;
        _loadingDialogNavigationService = loadingDialogNavigationService;
        _fwUpdateErrorDialogNavigationService = fwUpdateErrorDialogNavigationService;

        _oscilloscopeService = oscilloscopeService;
        _localizationService = localizationService;
        // Removing each handler before adding it keeps this instance subscribed at most once per
        // event.
        _deviceConnectionService.ConnectionChanged -= OnConnectionChanged;
        _deviceConnectionService.ConnectionChanged += OnConnectionChanged;
        _oscilloscopeService.OsciChanged -= OnOsciChanged;
        _oscilloscopeService.OsciChanged += OnOsciChanged;
        _deviceService.ParameterHighlighted -= OnParameterHighlighted;
        _deviceService.ParameterHighlighted += OnParameterHighlighted;
        _updateService.FWUpdateRequested -= OnFwUpdateRequested;
        _updateService.FWUpdateRequested += OnFwUpdateRequested;
        _updateService.FWUpdateSuccess -= OnFwUpdateSuccess;
        _updateService.FWUpdateSuccess += OnFwUpdateSuccess;
        _updateService.FWUpdateError -= OnFwUpdateError;
        _updateService.FWUpdateError += OnFwUpdateError;

        // Commands are created once here. Of the properties that expose them, only
        // RunActionCommand has a setter.
        SelectDeviceParameterGroupCommand = new RelayCommand(SelectDeviceParameterGroup);
        AfterSelectParameterGroupCommand = new RelayCommand(OnAfterSelectParameterGroup);
        RenameParameterGroupCommand = new AsyncRelayCommand<ParameterGroup?>(OnRenameParameterGroupAsync);
        SetActiveCommand = new RelayCommand<ParameterGroup?>(OnSetActive);
        RunActionCommand = new RelayCommand<Action?>(OnRunAction);
    }
    #endregion

    #region Event Handler
    /// <summary>
    /// Runs when the update service reports a failed firmware update. Both steps are marshalled
    /// onto the UI thread and their tasks are awaited in turn, so the loading dialog is dropped
    /// back to the main view before the error dialog shows the message and exit code.
    /// </summary>
    private async void OnFwUpdateError(object? sender, FirmwareupdateErrorEventArgs e)
    {
        await Application.Current.Dispatcher.Invoke(async () =>
        {
            await _loadingDialogNavigationService.TryDropToMainAsync(_loadingDialogNavigationService.ActiveViewModel!);
        });

        await Application.Current.Dispatcher.Invoke(async () =>
        {
            await _fwUpdateErrorDialogNavigationService.TryShowAsync(vm =>
            {
                vm.Message = e.Message;
                vm.ErrorCode = e.ExitCode;
            });
        });
    }
    /// <summary>
    /// Success counterpart of OnFwUpdateError, with the same order: the loading dialog closes
    /// first, then a localized success message is shown.
    /// </summary>
    private async void OnFwUpdateSuccess(object? sender, FirmwareupdateSuccessEventArgs e)
    {
        await Application.Current.Dispatcher.Invoke(async () =>
        {
            await _loadingDialogNavigationService.TryDropToMainAsync(_loadingDialogNavigationService.ActiveViewModel!);
        });

        await Application.Current.Dispatcher.Invoke(async () =>
        {
            await _messageDialogNavigationService.TryShowAsync(vm =>
            {
                vm.Message = _localizationService.GetString(() => Localization.Dialogs.SuccessfulFirmwareUpdateMessage);
            });
        });
    }

    /// <summary>
    /// Asks for confirmation before a firmware update. Only an explicit Yes starts it; a null
    /// result from the dialog navigator counts as no.
    /// </summary>
    private async void OnFwUpdateRequested(object? sender, FWUpdateRequestedEventArgs e)
    {

        var confimation = await _confirmationDialogNavigationService.TryShowAsync(vm =>
        {
            vm.CancelButtonVisible = false;
            vm.YesButtonText = _localizationService.GetString(() => Localization.Dialogs.Continue);
            vm.NoButtonText = _localizationService.GetString(() => Localization.Dialogs.Cancel);
            vm.Message = _localizationService.GetString(() => Localization.Dialogs.UpdateFirmwareText);
        });

        if (confimation?.Result == ConfirmationDialogResult.Yes)
        {
            // The update is started on the thread pool and not awaited, so the loading dialog
            // below can open while it runs. Its end is reported through the FWUpdateSuccess or
            // FWUpdateError events rather than through this task.
            _ = Task.Run(async () => await _updateService.RunInterfaceFWUpdateAsync(e.SwParameter, e.DeviceInterface));


            await _loadingDialogNavigationService.TryShowAsync(vm =>
            {

                vm.LoadingInfoText = _localizationService.GetString(() => Localization.Dialogs.RunningFirmwareUpdateMessage);
                // The loading dialog's view model is hooked to both completion events, so it
                // closes on either outcome.
                _updateService.FWUpdateSuccess += vm.CloseLoadingScreen;
                _updateService.FWUpdateError += vm.CloseLoadingScreen;
            });
        }
    }

    /// <summary>
    /// Lets the view pass any delegate through RunActionCommand; a null delegate does nothing.
    /// </summary>
    private void OnRunAction(Action? func)
    {
        func?.Invoke();
    }

    /// <summary>
    /// Only raises a notification, because OsciIsRunning reads the live value from the oscilloscope
    /// service.
    /// </summary>
    private void OnOsciChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(OsciIsRunning));
    }

    /// <summary>
    /// Moves the selection to where a highlighted parameter lives. Everything is first unselected.
    /// Then either the synthetic device group, for a parameter with no parent group, or the
    /// parameter's own parent group is selected. The parameter is highlighted only after that, so
    /// SetAllUnselected cannot clear the new highlight. Events with a null parameter are ignored.
    /// </summary>
    private void OnParameterHighlighted(object? sender, ParameterHighlightEventArgs e)
    {
        if (e.Parameter is not null)
        {
            SetAllUnselected();
            if (e.Parameter.ParentParameterGroup is null)
            {
                SelectDeviceParameterGroup();
            }
            else
            {
                SelectedGroup = e.Parameter.ParentParameterGroup;
            }
            e.Parameter.IsHighlighted = true;

            OnPropertyChanged(nameof(SelectedGroup));
            OnPropertyChanged(nameof(Parameters));
        }
    }

    // Setting the parameter group to "active", making all other groups with the same ParameterGroupType inactive.

    private void OnSetActive(ParameterGroup? parameterGroup)
    {
        // Only groups in the device's top-level ParameterGroups list that share the
        // ParameterGroupType are switched off; nested subgroups are not visited. Example: with
        // Emitter groups A (active) and B, activating B sets both inactive and then B active. With
        // no connected device, only the given group is set active.
        if (parameterGroup != null)
        {
            var device = _deviceService.GetConnectedDevice();
            if (device != null)
            {
                foreach (var group in device.ParameterGroups.Where(x => x.ParameterGroupType == parameterGroup.ParameterGroupType))
                {
                    group.IsActive = false;
                }
            }

            parameterGroup.IsActive = true;
            OnPropertyChanged(nameof(Parameters));
            OnPropertyChanged(nameof(SelectedDevice));
            OnPropertyChanged(nameof(ParameterGroups));
            OnPropertyChanged(nameof(SelectedGroup));
            OnPropertyChanged(nameof(SelectedGroupName));
        }
    }

    /// <summary>
    /// Renames a group through the rename dialog, which is prefilled with the service's current
    /// name. Nothing happens without a connected device or unless the dialog reports saved data. A
    /// null new name is stored as an empty string.
    /// </summary>
    private async Task OnRenameParameterGroupAsync(ParameterGroup? parameterGroup)
    {
        if (SelectedDevice is not null)
        {
            var currentName = _deviceService.GetParameterGroupName(parameterGroup);
            var result = await _renameDialogNavigationService.TryShowAsync(
                vm => { vm.NewName = currentName; });

            if (result is { HasSavedData: true })
            {
                _deviceService.RenameParameterGroup(parameterGroup, result.NewName ?? "");
                // After a rename the device group is rebuilt. This reads the device's DisplayName
                // again for its label and keeps the group selected if it was.
                CreateDeviceParameterGroup();

                OnPropertyChanged(nameof(SelectedDevice));
                OnPropertyChanged(nameof(ParameterGroups));
                OnPropertyChanged(nameof(SelectedGroup));
                OnPropertyChanged(nameof(SelectedGroupName));
                OnPropertyChanged(nameof(Parameters));
            }
        }
    }
    #endregion

    #region Properties

    /// <summary>
    /// Read through the service on every access, so it reflects the current connection without
    /// caching.
    /// </summary>
    public IEvalKitDevice? SelectedDevice => _deviceService.GetConnectedDevice();

    /// <summary>
    /// A new collection is built on every read, so bindings see changes only after a
    /// PropertyChanged for ParameterGroups. With no device, an empty collection is returned.
    /// </summary>
    public ObservableCollection<ParameterGroup> ParameterGroups => _deviceService.GetConnectedDevice() is null ? 
            new() : new ObservableCollection<ParameterGroup>(_deviceService.GetConnectedDevice()!.ParameterGroups);

    /// <summary>
    /// Synthetic group that holds the device's own parameters. CreateDeviceParameterGroup replaces
    /// it on each connection change or rename.
    /// </summary>
    public ParameterGroup? DeviceParameterGroup { get; set; }

    /// <summary>
    /// Also true when both are null.
    /// </summary>
    public bool SelectedGroupIsDeviceGroup => SelectedGroup == DeviceParameterGroup;

    #endregion

    /// <summary>
    /// Reacts to a connect or disconnect. For a connected device, the parameter, detector and
    /// emitter events are resubscribed with remove-then-add, so reconnecting the same device does
    /// not attach the handlers twice. In either case the device group is rebuilt and every
    /// dependent property is refreshed, including ProjectFileIsOpen.
    /// </summary>
    private void OnConnectionChanged(object? sender, EventArgs e)
    {
        if (_deviceConnectionService.ConnectedDevice is not null)
        {
            _deviceConnectionService.ConnectedDevice.ParameterDataChanged            -= OnParametersChanged;
            _deviceConnectionService.ConnectedDevice.DetectorTypeChanged             -= OnDetectorTypeChanged;
            _deviceConnectionService.ConnectedDevice.EmitterTypeChanged              -= OnEmitterTypeChanged;
            _deviceConnectionService.ConnectedDevice.ParameterDataChanged            += OnParametersChanged;
            _deviceConnectionService.ConnectedDevice.DetectorTypeChanged             += OnDetectorTypeChanged;
            _deviceConnectionService.ConnectedDevice.EmitterTypeChanged              += OnEmitterTypeChanged;

        }
        CreateDeviceParameterGroup();

        OnPropertyChanged(nameof(SelectedDevice));
        OnPropertyChanged(nameof(ParameterGroups));
        OnPropertyChanged(nameof(SelectedGroup));
        OnPropertyChanged(nameof(SelectedGroupName));
        OnPropertyChanged(nameof(Parameters));
        OnPropertyChanged(nameof(ProjectFileIsOpen));
    }
    /// <summary>
    /// Applies a newly chosen detector type from the catalog. Only StringValueDropdownParameter
    /// senders whose parent group has subgroups are handled. With a connected, communicative
    /// device, the catalog entry is applied when the id changed or a project is loading. With a
    /// connected device that is not communicative, a dummy detector is set up after confirmation.
    /// </summary>
    private async void OnDetectorTypeChanged(object? sender, EventArgs e)
    {
        if (sender is not null and StringValueDropdownParameter detectorTypeParameter)
        {

            var parameterGroup = detectorTypeParameter.ParentParameterGroup;


            if (parameterGroup is not null && parameterGroup.ParameterSubGroups is not null)
            {
                // The catalog is looked up by the dropdown's current value; a null value is passed
                // as an empty id.
                DetectorCatalog? detectorTypeCatalog = _catalogFileService.GetDetectorTypeWithId(detectorTypeParameter?.GetValue() ?? "");

                if (_deviceConnectionService.IsDeviceConnected && _deviceConnectionService.ConnectedDeviceIsCommunicative && (lastSelectedDetector != (detectorTypeParameter?.GetValue() ?? "") || _projectSettingsService.IsLoadingProjectSettings))
                {
                    if (detectorTypeCatalog is not null)
                    {
                        // The catalog entry is accepted only if it lists exactly as many channels
                        // as the group has Channel subgroups, and its compatibility block matches
                        // the group's hardware version, firmware version and device id. Example: a
                        // two-channel article against a group with three channel subgroups is
                        // rejected with the incompatible-detector message.
                        if (detectorTypeCatalog?.Article?.Channels is not null && detectorTypeCatalog?.Article.Channels.Count == parameterGroup.ParameterSubGroups?.Where(x => x.ParameterGroupType == ParameterGroupType.Channel).Count() && IsCompatibleCatalogFile(parameterGroup.Parameters, detectorTypeCatalog.Compatibility))
                        {
                            // Changing the names of the channels in the channel group, changing CWL and Responsitivity Value and Unit
                            var channelGroup = parameterGroup.ParameterSubGroups.Where(x => x.ParameterGroupType == ParameterGroupType.Channel).ToList();
                            // Catalog channel i is matched by position to the i-th Channel
                            // subgroup for its name. For values it is matched by the id "channel"
                            // + (i + 1), so index 0 writes into the subgroup with id channel1.
                            for (int i = 0; i < detectorTypeCatalog.Article.Channels.Count; i++)
                            {
                                channelGroup[i].DefaultName = detectorTypeCatalog.Article.Channels[i].Name;
                                // Clearing the custom name lets the catalog's default name show.
                                channelGroup[i].CustomName = "";
                                var detectorResponsivityParameter = channelGroup.Where(x => x.Id == "channel" + (i+1).ToString()).SelectMany(x => x.Parameters).Where(e => e.Id == ElbeLix.EvalKit.Common.Utils.Enums.ParameterNameLists.ChannelParameterIds.HW).FirstOrDefault();
                                var wavelengthParameter = channelGroup.Where(x => x.Id == "channel" + (i+1).ToString()).SelectMany(x => x.Parameters).Where(e => e.Id == ElbeLix.EvalKit.Common.Utils.Enums.ParameterNameLists.ChannelParameterIds.CWL).FirstOrDefault();
                                // Catalog numbers are parsed with the invariant culture, so "0.45"
                                // reads as 0.45 under any UI culture, and a missing value becomes
                                // 0. The HW and CWL parameters both take the channel's Unit field.
                                if (detectorResponsivityParameter is not null && detectorResponsivityParameter is ElbeLix.EvalKit.Serial.Data.Parameters.NumericParameter)
                                {
                                    (detectorResponsivityParameter as NumericParameter)!.Value = double.Parse(detectorTypeCatalog.Article.Channels[i].HW ?? "0", CultureInfo.InvariantCulture);
                                    (detectorResponsivityParameter as NumericParameter)!.Unit = detectorTypeCatalog.Article.Channels[i].Unit ?? "";
                                }
                                if (wavelengthParameter is not null)
                                {
                                    (wavelengthParameter as NumericParameter)!.Value = double.Parse(detectorTypeCatalog.Article.Channels[i].CWL ?? "0", CultureInfo.InvariantCulture);
                                    (wavelengthParameter as NumericParameter)!.Unit = detectorTypeCatalog.Article.Channels[i].Unit ?? "";
                                }
                            }

                            OnPropertyChanged(nameof(ParameterGroups));
                            OnPropertyChanged(nameof(Parameters));
                            // The id is recorded only after the values are written, so a later
                            // event carrying the same id fails the change check and is skipped.
                            lastSelectedDetector = detectorTypeParameter?.GetValue() ?? "";

                        }
                        else
                        {
                            // On rejection the user is told first, and then the dropdown is set
                            // back to the last accepted detector type.
                            await _messageDialogNavigationService.TryShowAsync(vm => { vm.Message = _localizationService.GetString(() => Localization.Dialogs.IncompatibleDetectorMessage); });
                            if (detectorTypeParameter is not null)
                            {
                                detectorTypeParameter.SetValue(lastSelectedDetector);
                            }
                        }
                    }

                    else
                    {
                        // When there is no catalog entry, a non-empty unknown id is reverted to
                        // the last accepted type, while an empty selection is left empty. In both
                        // cases the remembered type is reset to empty.
                        if (detectorTypeParameter is not null && "" != detectorTypeParameter.GetValue())
                        {
                            detectorTypeParameter.SetValue(lastSelectedDetector);
                        }
                        lastSelectedDetector = "";
                        OnPropertyChanged(nameof(ParameterGroups));
                        OnPropertyChanged(nameof(Parameters));
                    }
                }
                else if (_deviceConnectionService.IsDeviceConnected && !_deviceConnectionService.ConnectedDeviceIsCommunicative)
                {
                    // Without communication, the dummy detector is changed only when the id
                    // actually differs from the last accepted one. When the id is unchanged, only
                    // an empty value leads to a Parameters refresh.
                    if (lastSelectedDetector != (detectorTypeParameter?.GetValue() ?? ""))
                    {
                        //Changing the Responsitivity Parameter Value to without change noneditable/editable if the Dummy detector Type Gets Changed without a connection to a device
                        Enum.TryParse(detectorTypeCatalog?.Article?.Technology ?? "", out DetectorType detectorType);
                        // A missing catalog entry or channel list, or a channel count of zero,
                        // leaves the dummy detector with one channel.
                        var detectorChannelCount = detectorTypeCatalog?.Article?.Channels?.Count;
                        if (detectorChannelCount.GetValueOrDefault() <= 0)
                        {
                            detectorChannelCount = 1;
                        }
                        // While project settings are loading, the change is accepted without
                        // asking. Otherwise only a Yes in the confirmation dialog accepts it.
                        var userconfirmation = _projectSettingsService.IsLoadingProjectSettings || await _confirmationDialogNavigationService.TryShowAsync(vm =>
                        {
                            vm.CancelButtonVisible = false;
                            vm.Message = _localizationService.GetString(() => Localization.Dialogs.ChangeDummyDetectorTypeText);
                        }) is { Result: ConfirmationDialogResult.Yes };

                        if (userconfirmation)
                        {
                            // The group is handed to ChangeDummyDetectorType first, with the
                            // channel count and the type parsed from the catalog's Technology text
                            // (the enum default if that text does not parse). Only after that are
                            // catalog names and values copied in, using the same index and
                            // "channel" + (i + 1) rules as the communicative path.
                            _deviceService.ChangeDummyDetectorType(detectorChannelCount.GetValueOrDefault(), detectorType, parameterGroup);
                            if (detectorTypeCatalog?.Article?.Channels is not null)
                            {
                                for (int i = 0; i < detectorTypeCatalog.Article.Channels.Count; i++)
                                {
                                    // The i-th Channel subgroup is looked up again on each pass,
                                    // against the subgroups as they stand after
                                    // ChangeDummyDetectorType.
                                    parameterGroup.ParameterSubGroups.Where(x => x.ParameterGroupType == ParameterGroupType.Channel).ToList()[i].DefaultName = detectorTypeCatalog.Article.Channels[i].Name;
                                    var detectorResponsivityParameter = parameterGroup.ParameterSubGroups.Where(x => x.Id == "channel" + (i+1).ToString()).SelectMany(x => x.Parameters).Where(e => e.Id == ElbeLix.EvalKit.Common.Utils.Enums.ParameterNameLists.ChannelParameterIds.HW).FirstOrDefault();
                                    var wavelengthParameter = parameterGroup.ParameterSubGroups.Where(x => x.Id == "channel" + (i+1).ToString()).SelectMany(x => x.Parameters).Where(e => e.Id == ElbeLix.EvalKit.Common.Utils.Enums.ParameterNameLists.ChannelParameterIds.CWL).FirstOrDefault();
                                    if (detectorResponsivityParameter is not null && detectorResponsivityParameter is ElbeLix.EvalKit.Serial.Data.Parameters.NumericParameter)
                                    {
                                        (detectorResponsivityParameter as NumericParameter)!.Value = double.Parse(detectorTypeCatalog.Article.Channels[i].HW ?? "0", CultureInfo.InvariantCulture);
                                        (detectorResponsivityParameter as NumericParameter)!.Unit = detectorTypeCatalog.Article.Channels[i].Unit ?? "";
                                    }
                                    if (wavelengthParameter is not null)
                                    {
                                        (wavelengthParameter as NumericParameter)!.Value = double.Parse(detectorTypeCatalog.Article.Channels[i].CWL ?? "0", CultureInfo.InvariantCulture);
                                        (wavelengthParameter as NumericParameter)!.Unit = detectorTypeCatalog.Article.Channels[i].Unit ?? "";
                                    }
                                }

                                OnPropertyChanged(nameof(ParameterGroups));
                                OnPropertyChanged(nameof(Parameters));
                                lastSelectedDetector = detectorTypeParameter?.GetValue() ?? "";
                            }
                        }
                        else if (detectorTypeParameter is not null)
                        {
                            // Declining restores the previous type in the dropdown and refreshes
                            // the parameter list.
                            detectorTypeParameter?.SetValue(lastSelectedDetector);
                            OnPropertyChanged(nameof(Parameters));
                        }
                    }
                    else if ("" == (detectorTypeParameter?.GetValue()))
                    {
                        lastSelectedDetector = detectorTypeParameter?.GetValue() ?? "";
                        OnPropertyChanged(nameof(Parameters));
                    }

                }
            }
        }
    }

    /// <summary>
    /// Applies a newly chosen emitter type. Only senders whose parent group is an Emitter group
    /// with subgroups are handled, and the type is read from that group's EmitterType parameter
    /// rather than from the sender. Unknown ids are reverted as for detectors. An incompatible
    /// catalog entry is rejected only while the device is communicative, so without communication
    /// any known emitter is applied.
    /// </summary>
    private async void OnEmitterTypeChanged(object? sender, EventArgs e)
    {
        if (sender is not null and IBaseParameter changedParameter)
        {
            var parameterGroup = changedParameter.ParentParameterGroup;

            if (parameterGroup is not null && parameterGroup.ParameterSubGroups is not null && parameterGroup.ParameterGroupType == ParameterGroupType.Emitter)
            {
                var parameters = parameterGroup.Parameters;
                var emitterTypeParameter = parameters.FirstOrDefault(x => x.Id == ElbeLix.EvalKit.Common.Utils.Enums.ParameterNameLists.EmitterParameterIds.EmitterType);
                if (emitterTypeParameter is null)
                {
                    // Without an EmitterType parameter there is no id to look up.
                    return;
                }
                var emitterCatalog = _catalogFileService.GetEmitterTypeWithId(emitterTypeParameter?.GetValue() ?? "");
                var powerParameter = (NumericParameter?)parameters.FirstOrDefault(x => x.Id == ElbeLix.EvalKit.Common.Utils.Enums.ParameterNameLists.EmitterParameterIds.Power);
                var maxPowerParameter = (NumericParameter?)parameters.FirstOrDefault(x => x.Id == ElbeLix.EvalKit.Common.Utils.Enums.ParameterNameLists.EmitterParameterIds.MaxPower);

                if (emitterCatalog is null)
                {
                    // When the id is unknown, a non-empty value falls back to the last accepted
                    // emitter and the remembered emitter is cleared.
                    if (emitterTypeParameter is not null && "" != emitterTypeParameter.GetValue())
                    {
                        emitterTypeParameter.SetValue(lastSelectedEmitter);
                    }
                    lastSelectedEmitter = "";
                    OnPropertyChanged(nameof(ParameterGroups));
                    OnPropertyChanged(nameof(Parameters));
                }
                else if (!IsCompatibleCatalogFile(parameterGroup.Parameters.ToList(), emitterCatalog.Compatibility) && _deviceConnectionService.ConnectedDeviceIsCommunicative)
                {
                    // The user is told first, and then the dropdown returns to the last accepted
                    // emitter.
                    await _messageDialogNavigationService.TryShowAsync(vm => { vm.Message = _localizationService.GetString(() => Localization.Dialogs.IncompatibleEmitterMessage); });
                    if (emitterTypeParameter is not null)
                    {
                        emitterTypeParameter.SetValue(lastSelectedEmitter);
                    }
                }
                else
                {
                    if (powerParameter is not null)
                    {
                        // Catalog powers are divided by 1000 for the Power parameter: a nominal
                        // "1500" with a maximum "2000" gives a value of 1.5 and an upper bound of
                        // 2.0. MaxPower instead gets the undivided maximum, 2000 here, together
                        // with the catalog's unit.
                        powerParameter.Value = (Convert.ToDouble(emitterCatalog?.Article?.Nominalpower?.Value ?? "0", CultureInfo.InvariantCulture))/1000;
                        powerParameter.Max = Convert.ToDouble(emitterCatalog?.Article?.Maximumpower?.Value ?? "0", CultureInfo.InvariantCulture) /1000;
                    }
                    if (maxPowerParameter is not null)
                    {
                        maxPowerParameter.Unit = emitterCatalog?.Article?.Maximumpower?.Unit ?? "";
                        maxPowerParameter.Value = Convert.ToDouble(emitterCatalog?.Article?.Maximumpower?.Value ?? "0", CultureInfo.InvariantCulture);
                    }
                    OnPropertyChanged(nameof(ParameterGroups));
                    OnPropertyChanged(nameof(Parameters));
                    lastSelectedEmitter = emitterTypeParameter?.GetValue() ?? "";
                }
            }
        }
    }

    /// <summary>
    /// Checks a catalog compatibility block against the hardware version, software version and
    /// device id parameters found in the given list, and fails for a null block. A hardware version
    /// is compared only when it has no dot, and then as integers: "3" against a minimum of "4"
    /// fails, while "3.1" or a missing value skips the check. The software version must parse as a
    /// Version. "1.2" against a firmware minimum of "1.3" fails, and a minimum that does not parse
    /// skips the comparison.
    /// </summary>
    private bool IsCompatibleCatalogFile(List<IBaseParameter> relevantParameters, Compatibility? compatibility)
    {
        if (compatibility is null)
            return false;

        string? epromHWVersion = relevantParameters.FirstOrDefault(x => x.Id == ElbeLix.EvalKit.Common.Utils.Enums.ParameterNameLists.CommonParameterIds.HardwareVersion)?.GetValue();
        if (epromHWVersion?.Contains(".") == false)
        {
            if (int.TryParse(epromHWVersion, out var hwVersion) && int.TryParse(compatibility.Hardware, out var minHwVersion) && hwVersion < minHwVersion)
            {
                return false;
            }
        }

        string? epromSWVersion = relevantParameters.FirstOrDefault(x => x.Id == ElbeLix.EvalKit.Common.Utils.Enums.ParameterNameLists.CommonParameterIds.SoftwareVersion)?.GetValue();
        if (!Version.TryParse(epromSWVersion, out var swVersion) || Version.TryParse(compatibility.Firmware, out var minSwVersion) && swVersion < minSwVersion)
        {
            return false;
        }
        
        // The device id bytes are reversed and written as two-digit uppercase hex after "0x", so
        // bytes 0x34, 0x12 become "0x1234". That string must equal the catalog's DeviceID exactly.
        // If no bytes are obtained, for example when there is no device id parameter, the check is
        // skipped.
        var epromDeviceID = ((NumericParameter?)relevantParameters.FirstOrDefault(x => x.Id == ElbeLix.EvalKit.Common.Utils.Enums.ParameterNameLists.CommonParameterIds.DeviceId))?.GetBytesFromValue();
        if (epromDeviceID is not null)
        {
            var epromDeviceIDStr = ("0x" + string.Join("", epromDeviceID.Reverse().Select(x => x.ToString("X2"))));
            if (epromDeviceIDStr != compatibility.DeviceID)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Parameters is rebuilt from SelectedGroup on every read, so a device data change only needs
    /// this notification.
    /// </summary>
    private void OnParametersChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(Parameters));
    }

    /// <summary>
    /// Reads null whenever no device is connected, even though the backing field keeps its value.
    /// </summary>
    public ParameterGroup? SelectedGroup
    {
        get
        {
            return SelectedDevice is null ? null : _selectedGroup;
        }
        set
        {
            // Only the first assignment of a gesture is captured; see mouseWasUp.
            if (mouseWasUp) { _tempSelectedGroup = value; }
            mouseWasUp = false;

            _selectedGroup = value;
            
            // A node that stands for a single parameter is replaced by the group that directly
            // contains that parameter. The search covers the device's groups plus the synthetic
            // device group, or an empty new group when there is no device group. The group found
            // is marked selected, and if none is found the selection becomes null.
            if (value?.IsParameterParameterGroup is true)
            {
                _selectedGroup = GetParentParameterGroup(value.Parameter, SelectedDevice?.ParameterGroups.Concat(new List<ParameterGroup>() { DeviceParameterGroup ?? new ParameterGroup() }).ToList());
            }

            OnPropertyChanged(nameof(SelectedGroup));
            OnPropertyChanged(nameof(SelectedGroupName));
            OnPropertyChanged(nameof(Parameters));
            OnPropertyChanged(nameof(SelectedGroupIsDeviceGroup));
        }
    }

    /// <summary>
    /// A fresh snapshot of the selected group's parameters on each read, empty when nothing is
    /// selected.
    /// </summary>
    public ObservableCollection<IBaseParameter> Parameters => SelectedGroup == null ? new() : new ObservableCollection<IBaseParameter>(SelectedGroup.Parameters);

    public string? SelectedGroupName => SelectedGroup?.Name;

    public bool OsciIsRunning => _oscilloscopeService.OsciIsRunning;

    /// <summary>
    /// True only for a connected device that is not communicative; false when no device is
    /// connected.
    /// </summary>
    public bool ProjectFileIsOpen => SelectedDevice?.IsCommunicative == false;

    public IAsyncRelayCommand RenameParameterGroupCommand { get; }

    public ICommand SelectDeviceParameterGroupCommand { get; }

    public ICommand AfterSelectParameterGroupCommand { get; }

    public IRelayCommand RunActionCommand { get; set; }

    public IRelayCommand SetActiveCommand { get; }

    /// <summary>
    /// Second half of a selection gesture. If the captured node wraps a parameter, the selection is
    /// cleared and the owning group is set on the backing field without going through the setter,
    /// so nothing is captured again. The parameter then gets focus and highlight after
    /// SetAllUnselected, so they are kept. mouseWasUp is reset in every case, ready for the next
    /// gesture.
    /// </summary>
    private void OnAfterSelectParameterGroup()
    {
        if (_tempSelectedGroup?.Parameter is not null)
        {
            var parameter = _tempSelectedGroup.Parameter;
            SetAllUnselected();
            if (_tempSelectedGroup is null)
            {
                return;
            }
            _selectedGroup = GetParentParameterGroup(_tempSelectedGroup.Parameter, SelectedDevice?.ParameterGroups.Concat(new List<ParameterGroup>() { DeviceParameterGroup ?? new ParameterGroup() }).ToList());
            OnPropertyChanged(nameof(SelectedGroup));
            OnPropertyChanged(nameof(SelectedGroupName));
            OnPropertyChanged(nameof(SelectedGroupIsDeviceGroup));

            parameter.HasFocus = true;
            parameter.IsHighlighted = true;
        }
        mouseWasUp = true;
    }

    /// <summary>
    /// Builds the synthetic device group from the device's translation and parameters, and does
    /// nothing without a device. The selection is compared before the group is replaced, so if the
    /// old group was selected the new instance takes its place. When both were null, as on a first
    /// connection with nothing selected, the new device group becomes the selection.
    /// </summary>
    private void CreateDeviceParameterGroup()
    {
        if (SelectedDevice is not null)
        {
            var wasSelected = false;
            if (DeviceParameterGroup == SelectedGroup)
            {
                wasSelected = true;
            }
            DeviceParameterGroup = new ParameterGroup()
            {
                Translation = SelectedDevice.Translation,
                Parameters = SelectedDevice.Parameters,
            };

            // The device's DisplayName is used as the label, falling back to the localized
            // core-board status text.
            DeviceParameterGroup.CustomName = _deviceService.GetConnectedDevice()?.DisplayName ?? _localizationService.GetString(() => Statusbar.CoreBoard);
            if (wasSelected)
            {
                SelectedGroup = DeviceParameterGroup;
            }
        }
    }

    /// <summary>
    /// Clears all selection and highlights, refreshes the device group's label and selects the
    /// group through the setter, so the setter's notifications fire.
    /// </summary>
    private void SelectDeviceParameterGroup()
    {
        SetAllUnselected();

        if (DeviceParameterGroup is not null)
        {
            DeviceParameterGroup.CustomName = _deviceService.GetConnectedDevice()?.DisplayName ?? _localizationService.GetString(() => Statusbar.CoreBoard);
        }
        SelectedGroup = DeviceParameterGroup;
    }

    /// <summary>
    /// Depth-first search in which each group's own parameters are checked before its subgroups,
    /// and the first match in list order wins. The matched group is marked IsSelected as a side
    /// effect. Returns null for a null list or when there is no match.
    /// </summary>
    private ParameterGroup? GetParentParameterGroup(IBaseParameter parameter, List<ParameterGroup>? parameterGroups)
    {
        if (parameterGroups is null)
        {
            return null;
        }
        foreach (var group in parameterGroups)
        {
            if (group.Parameters.Contains(parameter))
            {
                group.IsSelected = true;
                return group;
            }
            var foundGroup = GetParentParameterGroup(parameter, group.ParameterSubGroups);
            if (foundGroup is not null)
            {
                return foundGroup;
            }
        }
        return null;
    }

    /// <summary>
    /// Recursively clears IsSelected on groups and IsHighlighted on their parameters, starting by
    /// default from the device's top-level groups, or from nothing when no device is connected.
    /// HasFocus is not reset here.
    /// </summary>
    private void SetAllUnselected(List<ParameterGroup>? parameterGroups = null)
    {
        if (parameterGroups is null)
        {
            parameterGroups = SelectedDevice?.ParameterGroups ?? new List<ParameterGroup>();
        }
        foreach (var parametergroup in parameterGroups)
        {
            parametergroup.IsSelected = false;
            foreach(var parameter in parametergroup.Parameters)
            {
                parameter.IsHighlighted = false;
            }
            SetAllUnselected(parametergroup.ParameterSubGroups);
        }
    }
}
