/*
 * Feeds the status bar: connection state, port, supplied voltage, version and a per-board symbol
 * for the core board, emitter and detector. It listens to connection and error events from the
 * device services and raises change notifications, so every displayed value is recomputed from the
 * services when read. On each connection change it also attaches to the active emitter's
 * supplied-voltage parameter so that voltage updates refresh the display.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElbeLix.EvalKit.Business.Services.Device.Interfaces;
using ElbeLix.EvalKit.Business.Services.Device.Models;
using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Serial.Data.Parameters;
using System;
using System.ComponentModel;
using System.Linq;
using ElbeLix.EvalKit.Serial.Data;
using ElbeLix.EvalKit.Common.Utils.Utilities;

namespace ElbeLix.EvalKit.Presentation.Areas.App.ViewModels;

public class StatusbarViewModel : ObservableObject
{
    private IDeviceService _deviceService;
    private IDeviceConnectionService _deviceConnectionService;

    /// <summary>
    /// Takes the board type from the view and asks the device service to highlight the parameter in
    /// error for that group.
    /// </summary>
    public IRelayCommand<ParameterGroupType> OpenErrorCommand { get; }

    public StatusbarViewModel(IDeviceService deviceService, IDeviceConnectionService deviceConnectionService)
    {
        _deviceService = deviceService;
        _deviceConnectionService = deviceConnectionService;
        // Both subscriptions are made once at construction and never removed, so this instance
        // lives as long as the services raise events to it.
        _deviceConnectionService.ConnectionChanged += OnConnectionChanged;
        _deviceService.ErrorsChanged += OnErrorsChanged;
        OpenErrorCommand = new RelayCommand<ParameterGroupType>(OnOpenError);
    }

    private void OnOpenError(ParameterGroupType type)
    {
        _deviceService.HighlightErrorParameter(type);
    }

    /// <summary>
    /// Raised for connects and disconnects alike; when disconnected it only refreshes the bindings,
    /// which then read their disconnected values.
    /// </summary>
    private void OnConnectionChanged(object? sender, EventArgs e)
    {
        if (_deviceConnectionService.ConnectedDevice != null)
        {
            // Only the first emitter group that is active is watched; if none exists, no voltage
            // handler is attached.
            var pg = _deviceService.GetAllParameterGroups().FirstOrDefault(x => x.ParameterGroupType == ParameterGroupType.Emitter && x.IsActive);
            var suppliedVoltageParameter = pg?.Parameters.FirstOrDefault(x => x.Id == ParameterNameLists.CommonParameterIds.SuppliedVoltage);
            NumericParameter? numericParameter = suppliedVoltageParameter as NumericParameter;
            if (numericParameter != null)
            {
                // Detaching before attaching keeps exactly one handler of each kind when the
                // connection changes repeatedly for the same parameter object, so one update does
                // not raise several notifications.
                numericParameter.AfterValueUpdated -= OnUpdateSuppliedVoltage;
                numericParameter.PropertyChanged -= OnParameterPropertyChanged;
                numericParameter.AfterValueUpdated += OnUpdateSuppliedVoltage;
                numericParameter.PropertyChanged += OnParameterPropertyChanged;
            }
        }

        // Every connection-dependent property is announced, because the getters read live service
        // state and hold no cached values.
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(ConnectedToPort));
        OnPropertyChanged(nameof(SuppliedVoltage));
        OnPropertyChanged(nameof(HasCoreBoard));
        OnPropertyChanged(nameof(HasEmitter));
        OnPropertyChanged(nameof(HasDetector));
        OnPropertyChanged(nameof(CoreBoardSymbol));
        OnPropertyChanged(nameof(EmitterSymbol));
        OnPropertyChanged(nameof(DetectorSymbol));
    }

    private void OnParameterPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(SuppliedVoltage));
    }

    private void OnUpdateSuppliedVoltage(object? sender, ParameterValueUpdateEventArgs e)
    {
        OnPropertyChanged(nameof(SuppliedVoltage));
    }

    /// <summary>
    /// An error change affects the plain symbols as well as the error symbols, since an error
    /// symbol takes precedence over a check mark.
    /// </summary>
    private void OnErrorsChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(CoreBoardErrorSymbol));
        OnPropertyChanged(nameof(EmitterErrorSymbol));
        OnPropertyChanged(nameof(DetectorErrorSymbol));
        OnPropertyChanged(nameof(CoreBoardSymbol));
        OnPropertyChanged(nameof(EmitterSymbol));
        OnPropertyChanged(nameof(DetectorSymbol));
    }

    /// <summary>
    /// Yields "!" if any current error belongs to the core group, otherwise an empty string; the
    /// two other error symbols work the same way for their groups.
    /// </summary>
    public string CoreBoardErrorSymbol
    {
        get
        {
            bool coreBoardError = _deviceService.Errors.Any(x => x.ErrorType == ParameterGroupType.Core);
            return coreBoardError ? "!" : "";
        }
    }

    public string EmitterErrorSymbol
    {
        get
        {
            bool emitterError = _deviceService.Errors.Any(x => x.ErrorType == ParameterGroupType.Emitter);
            return emitterError ? "!" : "";
        }
    }

    public string DetectorErrorSymbol
    {
        get
        {
            bool detectorError = _deviceService.Errors.Any(x => x.ErrorType == ParameterGroupType.Detector);
            return detectorError ? "!" : "";
        }
    }

    /// <summary>
    /// Precedence is error, then presence, then blank: an error gives "!", a board without an error
    /// gives "✓", and a missing board gives an empty string. Emitter and detector follow the same
    /// rule.
    /// </summary>
    public string CoreBoardSymbol
    {
        get { return string.IsNullOrEmpty(CoreBoardErrorSymbol) ? HasCoreBoard ? "✓" : "" : CoreBoardErrorSymbol; }
    }

    public string EmitterSymbol
    {
        get { return string.IsNullOrEmpty(EmitterErrorSymbol) ? HasEmitter ? "✓" : "" : EmitterErrorSymbol; }
    }

    public string DetectorSymbol
    {
        get { return string.IsNullOrEmpty(DetectorErrorSymbol) ? HasDetector ? "✓" : "" : DetectorErrorSymbol; }
    }

    /// <summary>
    /// The core board counts as present whenever the connected device is communicative.
    /// </summary>
    public bool HasCoreBoard { get { return DeviceIsCommunicative ? true : false; } }
    /// <summary>
    /// Presence means that a communicative device reports at least one parameter group of the
    /// matching type; a null group list counts as absent.
    /// </summary>
    public bool HasEmitter { get { if (DeviceIsCommunicative) { var pg = _deviceService.GetAllParameterGroups(); if (pg == null) { return false; } return pg.Any(x => x.ParameterGroupType == ParameterGroupType.Emitter); } else { return false; } } }
    public bool HasDetector { get { if (DeviceIsCommunicative) { var pg = _deviceService.GetAllParameterGroups(); if (pg == null) { return false; } return pg.Any(x => x.ParameterGroupType == ParameterGroupType.Detector); } else { return false; } } }

    private bool DeviceIsCommunicative
    {
        get
        {
            // False when no device is connected.
            return _deviceService.GetConnectedDevice()?.IsCommunicative ?? false;
        }
    }

    /// <summary>
    /// Needs both a non-empty port name and a communicative device, so an open port to a silent
    /// device is shown as disconnected.
    /// </summary>
    public bool IsConnected { get { return !string.IsNullOrEmpty(_deviceConnectionService.ConnectedToPort) && _deviceConnectionService.ConnectedDeviceIsCommunicative; } }

    /// <summary>
    /// Shows "none" when no port is set.
    /// </summary>
    public string ConnectedToPort { get { return _deviceConnectionService.ConnectedToPort ?? "none"; } }

    public string VersionNo { get { return "V" + ElbeLix.EvalKit.Common.Utils.Utilities.Version.VersionNumber; } }

    /// <summary>
    /// Shows "- V" when disconnected or when the service has no emitter voltage; otherwise the
    /// service's string is shown unchanged.
    /// </summary>
    public string SuppliedVoltage
    {
        get
        {
            if (IsConnected)
            {
                var voltage = _deviceService.GetEmitterVoltage();
                if (voltage == null) { return "- V"; }
                return voltage;
            }
            else
            {
                return "- V";
            }
        }
    }
}
