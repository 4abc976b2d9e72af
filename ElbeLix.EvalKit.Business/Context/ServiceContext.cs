/*
 * Implements the shared context as plain auto-properties and events with no locking of its own.
 * Each Trigger method raises its event synchronously on the calling thread, so every handler has
 * run before the call returns. An exception thrown by a handler reaches the caller and skips the
 * handlers after it. The triggers for a loaded project, a requested update, an update error and an
 * update success wrap their parameters into a new args object on each call.
 */
using System.Collections.Concurrent;
using ElbeLix.EvalKit.Business.Context.Models;
using ElbeLix.EvalKit.Business.Services.Device.Models;
using ElbeLix.EvalKit.Business.Services.ProjectSettings;
using ElbeLix.EvalKit.Business.Services.ProjectSettings.Models;
using ElbeLix.EvalKit.Business.Services.Update.Models;
using ElbeLix.EvalKit.Serial.CatalogFileModels;
using ElbeLix.EvalKit.Serial.Data;
using ElbeLix.EvalKit.Serial.Data.Parameters;
using ElbeLix.EvalKit.Serial.Core;

namespace ElbeLix.EvalKit.Business.Context
{
    public class ServiceContext : IServiceContext
    {
        public event EventHandler? ConnectionChanged;
        public event EventHandler? ConnectionLost;
        public event EventHandler? ErrorsChanged;
        public event EventHandler? OsciChanged;
        public event EventHandler? ChannelRenamed;
        public event EventHandler? AutoRangeRunning;
        public event EventHandler<ParameterHighlightEventArgs>? ParameterHighlighted;
        public event EventHandler<PollRateChangedEventArgs>? PollRateChanged;
        public event ProjectSettingsLoadedEventHandler? ProjectSettingsLoaded;
        public event EventHandler<FWUpdateRequestedEventArgs>? FWUpdateRequested;
        public event EventHandler<FirmwareupdateErrorEventArgs>? FirmwareupdateError;
        public event EventHandler<FirmwareupdateSuccessEventArgs>? SuccessfulFirmwareUpdate;

        public IEvalKitDevice? ConnectedDevice { get; set; }
        /// <summary>
        /// Starts as a fresh SettingsModel (empty Culture, AutoRecorder off, separator ";"), so it
        /// is not null before the user settings are loaded; the setter can still replace it.
        /// </summary>
        public SettingsModel Settings { get; set; } = new SettingsModel();
        public ProjectModel? ProjectSettings { get; set; }
        public bool HasUnsavedChanges { get; set; }
        /// <summary>
        /// These lists are created once and only have their contents changed, since the properties
        /// have no setter; List&lt;T&gt; itself does no locking.
        /// </summary>
        public List<DetectorCatalog> DetectorCatalogData { get; } = new List<DetectorCatalog>();
        public List<EmitterCatalog> EmitterCatalogData { get; } = new List<EmitterCatalog>();
        public List<FirmwareVersion> FirmwareVersions { get; } = new List<FirmwareVersion>();
        public List<OsciDataModel> OsciData { get; } = new List<OsciDataModel>();
        public List<OsciDataModel> OsciErrors { get; } = new List<OsciDataModel>();
        public bool OsciIsRunning { get; set; }
        public double LastHighU { get; set; }
        public double LastHighI { get; set; }
        public ConcurrentDictionary<string, bool> AutoRangesRunning { get; } = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// The ?. reads the delegate once, so with no subscribers nothing happens, and a handler
        /// removed on another thread between the check and the call cannot cause a
        /// NullReferenceException.
        /// </summary>
        public void TriggerConnectionChanged()
        {
            ConnectionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The given sender, not the context, reaches the handlers, so they can tell which object
        /// reported the loss.
        /// </summary>
        public void TriggerConnectionLost(object sender)
        {
            ConnectionLost?.Invoke(sender, EventArgs.Empty);
        }

        public void TriggerErrorsChanged()
        {
            ErrorsChanged?.Invoke(this, EventArgs.Empty);
        }

        public void TriggerParameterHighlighted(ParameterHighlightEventArgs args)
        {
            ParameterHighlighted?.Invoke(this, args);
        }

        public void TriggerChannelRenamed()
        {
            ChannelRenamed?.Invoke(this, EventArgs.Empty);
        }

        public void TriggerOsciChanged()
        {
            OsciChanged?.Invoke(this, EventArgs.Empty);
        }

        public void TriggerPollRateChanged(object sender, PollRateChangedEventArgs args)
        {
            PollRateChanged?.Invoke(sender, args);
        }

        public void TriggerAutoRangeRunning()
        {
            AutoRangeRunning?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Handlers get the project and whether it is the default one in a new
        /// ProjectSettingsLoadedEventArgs; the sender is the context.
        /// </summary>
        public void TriggerProjectSettingsLoaded(ProjectModel projectSettings, bool isDefault)
        {
            ProjectSettingsLoaded?.Invoke(this, new ProjectSettingsLoadedEventArgs(projectSettings, isDefault));
        }

        public void TriggerFWUpdateRequested(object sender, IBaseParameter swParameter, ParameterGroup deviceInterface)
        {
            FWUpdateRequested?.Invoke(sender, new FWUpdateRequestedEventArgs(swParameter, deviceInterface));
        }

        /// <summary>
        /// The exit code is passed as given; FirmwareUpdateService sends -1 when the tool could not
        /// be started and the tool's own non-zero code otherwise.
        /// </summary>
        public void TriggerFirmwareupdateError(object sender, int exitCode, string message)
        {
            FirmwareupdateError?.Invoke(sender, new FirmwareupdateErrorEventArgs(exitCode, message));
        }

        public void TriggerSuccessfulFirmwareUpdate(object sender, string message)
        {
            SuccessfulFirmwareUpdate?.Invoke(sender, new FirmwareupdateSuccessEventArgs(message));
        }
    }
}
