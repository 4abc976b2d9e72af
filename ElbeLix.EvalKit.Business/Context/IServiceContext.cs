/*
 * Declares the single shared hub: fields the services read and write directly, and twelve events,
 * each with a Trigger method that raises it. The Trigger methods are needed because a C# event can
 * only be invoked from inside its declaring class, so another service that wants listeners told
 * must go through them. Collection members are get-only, so callers fill and clear the same list
 * instance, and a reference taken earlier stays current.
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
    /// <summary>
    /// The state the business services share (one instance in the app) and the events they raise through it.
    /// </summary>
    public interface IServiceContext
    {
        event EventHandler? ConnectionChanged;
        event EventHandler? ConnectionLost;
        event EventHandler? ErrorsChanged;
        event EventHandler? OsciChanged;
        event EventHandler? ChannelRenamed;
        event EventHandler? AutoRangeRunning;
        event EventHandler<ParameterHighlightEventArgs>? ParameterHighlighted;
        event EventHandler<PollRateChangedEventArgs>? PollRateChanged;
        event ProjectSettingsLoadedEventHandler? ProjectSettingsLoaded;
        event EventHandler<FWUpdateRequestedEventArgs>? FWUpdateRequested;
        event EventHandler<FirmwareupdateErrorEventArgs>? FirmwareupdateError;
        event EventHandler<FirmwareupdateSuccessEventArgs>? SuccessfulFirmwareUpdate;

        /// <summary>
        /// Null when no device is set; FirmwareUpdateService checks it with ?. before it sends its
        /// flash-mode telegram.
        /// </summary>
        IEvalKitDevice? ConnectedDevice { get; set; }
        SettingsModel Settings { get; set; }
        ProjectModel? ProjectSettings { get; set; }
        bool HasUnsavedChanges { get; set; }
        List<DetectorCatalog> DetectorCatalogData { get; }
        List<EmitterCatalog> EmitterCatalogData { get; }
        List<FirmwareVersion> FirmwareVersions { get; }
        List<OsciDataModel> OsciData { get; }
        List<OsciDataModel> OsciErrors { get; }
        bool OsciIsRunning { get; set; }
        double LastHighU { get; set; }
        double LastHighI { get; set; }
        /// <summary>
        /// A ConcurrentDictionary, so several threads can add, change and remove its string keys
        /// without an outside lock.
        /// </summary>
        ConcurrentDictionary<string, bool> AutoRangesRunning { get; }

        void TriggerConnectionChanged();
        /// <summary>
        /// Unlike the parameterless triggers, this one and the others taking a sender pass that
        /// sender on to the handlers instead of the context.
        /// </summary>
        void TriggerConnectionLost(object sender);
        void TriggerErrorsChanged();
        void TriggerParameterHighlighted(ParameterHighlightEventArgs args);
        void TriggerChannelRenamed();
        void TriggerOsciChanged();
        void TriggerPollRateChanged(object sender, PollRateChangedEventArgs args);
        void TriggerAutoRangeRunning();
        void TriggerProjectSettingsLoaded(ProjectModel projectSettings, bool isDefault);
        void TriggerFWUpdateRequested(object sender, IBaseParameter swParameter, ParameterGroup deviceInterface);
        void TriggerFirmwareupdateError(object sender, int exitCode, string message);
        void TriggerSuccessfulFirmwareUpdate(object sender, string message);
    }
}
