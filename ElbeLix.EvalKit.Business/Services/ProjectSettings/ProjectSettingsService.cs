/*
 * Saves the connected device's parameter values and parameter-group tree as a project file, and
 * restores them from one. A project file is a password-protected zip holding a single
 * "Contents.xml" entry with an XML-serialized ProjectModel. Saving first snapshots the live device
 * into ServiceContext.ProjectSettings, with nested groups flattened into one list linked by parent
 * Guids, and then zips that snapshot to disk. Loading deserializes the entry into
 * ServiceContext.ProjectSettings and pushes values back onto the device groups: first by Id plus
 * version, then by Id alone. Compatibility checks compare top-level groups by count, type, device
 * id and, for detectors, channel count. All state sits in the shared ServiceContext, and changes
 * are announced through its connection-changed and project-loaded events, which this service
 * raises again to its own subscribers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32;
using ElbeLix.EvalKit.Business.Services.Device.Interfaces;
using ElbeLix.EvalKit.Business.Services.Localization;
using ElbeLix.EvalKit.Business.Services.ProjectSettings.Models;
using ElbeLix.EvalKit.Common.Utils;
using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Common.Utils.Utilities;
using ElbeLix.EvalKit.Serial.Core;
using ElbeLix.EvalKit.Serial.Data;
using ElbeLix.EvalKit.Serial.Data.Parameters;
using LanriRen.Serial.Devices;
using LanriRen.Serial.Devices.Implementation;
using LanriRen.Serial.Sockets;
using LanriRen.Serial.Telegrams;
using LanriRen.WindowsDesktop.App.Localization;
using static ElbeLix.EvalKit.Common.Utils.Enums.ParameterNameLists;
using ServiceBase = ElbeLix.EvalKit.Business.Services.ServiceBase<LanriRen.WindowsDesktop.App.Localization.ILocalizationService>;

namespace ElbeLix.EvalKit.Business.Services.ProjectSettings
{

    /// <summary>
    /// Wraps every project operation as a call on the shared ServiceContext, so several services
    /// built on the same context see one project, one device and one dirty flag.
    /// </summary>
    public class ProjectSettingsService : ServiceBase, IProjectSettingsService
    {
        private readonly ILocalizationService _localizationService;
        private readonly IDeviceService _deviceService;
        private readonly IEvalKitDeviceManager _evalKitDeviceManager;
        private readonly ISerialDeviceManager _serialDeviceManager;
        private readonly ISerialSocketManager _serialSocketManager;
        private readonly ISerialTelegramServiceFactory _serialTelegramServiceFactory;
        private readonly ISerialTelegramServiceWorkerStatus _serialTelegramServiceWorkerStatus;
        private readonly IOscilloscopeService _oscilloscopeService;
        /// <summary>
        /// Static, so it is shared by all instances. It is set true by LoadSettings(filePath) and
        /// LoadSettingsFromMemory and cleared at their ends. The dialog-driven LoadSettings also
        /// clears it in its finally block.
        /// </summary>
        private static bool _isLoadingProjectSettings = false;

        /// <summary>
        /// Only a non-blank save location counts as an open file. After ForgetSaveLocation this
        /// reads false even though ProjectSettings is still set.
        /// </summary>
        public bool ProjectFileIsOpen => !string.IsNullOrWhiteSpace(ServiceContext.ProjectSettings?.SaveFileLocation);
        /// <summary>
        /// Stored on ServiceContext rather than here, so every service sharing that context reads
        /// and writes the same flag.
        /// </summary>
        public bool HasUnsavedChanges { get => ServiceContext.HasUnsavedChanges; set => ServiceContext.HasUnsavedChanges = value; }
        public bool IsLoadingProjectSettings => _isLoadingProjectSettings;

        public ProjectSettingsService(
            ServiceBase.Args args,
            ILocalizationService localizationService,
            IDeviceService deviceService,
            IOscilloscopeService oscilloscopeService,
            IEvalKitDeviceManager evalKitDeviceManager,
            ISerialDeviceManager serialDeviceManager,
            ISerialSocketManager serialSocketManager,
            ISerialTelegramServiceFactory serialTelegramServiceFactory,
            ISerialTelegramServiceWorkerStatus serialTelegramServiceWorkerStatus) : base(args)
        {
            _serialSocketManager = serialSocketManager;
            _serialTelegramServiceFactory = serialTelegramServiceFactory;
            _evalKitDeviceManager = evalKitDeviceManager;
            _serialDeviceManager = serialDeviceManager;
            _localizationService = localizationService;
            _serialTelegramServiceWorkerStatus = serialTelegramServiceWorkerStatus;
            _oscilloscopeService = oscilloscopeService;
            _deviceService = deviceService;
            // Forwards the context's load notifications to this service's own
            // ProjectSettingsLoaded event. Subscribers of the service therefore hear about loads
            // triggered by any code that calls the context.
            ServiceContext.ProjectSettingsLoaded += OnProjectSettingsLoaded;
        }

        private void OnProjectSettingsLoaded(object sender, ProjectSettingsLoadedEventArgs e)
        {
            // No handler may be attached, so the event is only invoked when it is non-null.
            if (this.ProjectSettingsLoaded != null)
            {
                this.ProjectSettingsLoaded(sender, e);
            }
        }

        public event ProjectSettingsLoadedEventHandler ProjectSettingsLoaded;

        /// <summary>
        /// Title text for the project: the saved path when there is one, otherwise the localized
        /// "new project file" text.
        /// </summary>
        public string ProjectSettingsFileName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(ServiceContext.ProjectSettings?.SaveFileLocation))
                {
                    return ServiceContext.ProjectSettings.SaveFileLocation;
                }

                return _localizationService.GetString(() => StatusInformation.NewProjectFile);
            }
        }

        /// <summary>
        /// Resets the session to default values taken from an offline device built with the catalog
        /// data (last argument true). A disconnected or non-communicative device is replaced
        /// outright. A communicative device keeps its structure and only receives values and group
        /// names copied by Id. Afterwards an empty ProjectModel becomes the current project and the
        /// dirty flag is cleared.
        /// </summary>
        public SuccessReturnModel LoadDefaultSettings()
        {
            // The offline device gets its own SerialDeviceContext built from the shared managers.
            // It only supplies default values, or becomes the device itself when none is
            // communicating.
            var args = new SerialDevice.Args(new SerialDeviceContext(_serialDeviceManager, _serialTelegramServiceWorkerStatus, "none"),
                _serialSocketManager, _serialTelegramServiceFactory);
            var newDevice = (IEvalKitDevice)_evalKitDeviceManager.CreateDummyDevice(args, ServiceContext.EmitterCatalogData, ServiceContext.DetectorCatalogData, true);

            // Oscilloscope data from the previous session is cleared so it does not appear next to
            // the defaults.
            _oscilloscopeService.ClearOsciData();

            // With no device, or one that does not answer, there is nothing to preserve, so the
            // offline device takes its place entirely.
            if (ServiceContext.ConnectedDevice == null || !ServiceContext.ConnectedDevice.IsCommunicative)
            {
                ServiceContext.ConnectedDevice = newDevice;
                ServiceContext.TriggerConnectionChanged();
            }
            else
            {
                // The offline device's groups go through FlattenParameterGroups before matching,
                // so the Id lookup below searches that flattened list rather than only its
                // top-level groups.
                var deviceParameterGroups = _deviceService.GetAllParameterGroups();
                var newDeviceParameterGroups = _deviceService.FlattenParameterGroups(newDevice.ParameterGroups);

                ServiceContext.ConnectedDevice.DisplayName = _localizationService.GetString(() => StatusInformation.CoreBoard);

                // Device-information parameters are skipped, so identity values read from the
                // hardware survive. Parameters with no counterpart in the offline device keep
                // their current values.
                foreach (var parameter in ServiceContext.ConnectedDevice.Parameters.Where(x => !x.IsDeviceInformation))
                {
                    var newParameter = newDevice.Parameters.FirstOrDefault(x => x.Id == parameter.Id);

                    if (newParameter != null)
                    {
                        parameter.SetValue(newParameter.GetValue());
                    }
                }

                // Group names are copied from the matching default group first, then each
                // parameter with a non-null Id that is not device information gets the default
                // value with the same Id.
                foreach (var parameterGroup in deviceParameterGroups)
                {
                    var newParameterGroup = newDeviceParameterGroups.FirstOrDefault(x => x.Id == parameterGroup.Id);

                    if (newParameterGroup != null)
                    {
                        parameterGroup.Translation = newParameterGroup.Translation;
                        parameterGroup.CustomName = newParameterGroup.CustomName;
                        parameterGroup.DefaultName = newParameterGroup.DefaultName;

                        foreach (var parameter in parameterGroup.Parameters.Where(x => x.Id != null && !x.IsDeviceInformation))
                        {
                            var newParameter = newParameterGroup.Parameters.FirstOrDefault(x => x.Id == parameter.Id);

                            if (newParameter != null)
                            {
                                parameter.SetValue(newParameter.GetValue());
                            }
                        }
                    }
                }
            }

            // Raised in both branches. In the replace branch this is the second time, after the
            // call above.
            ServiceContext.TriggerConnectionChanged();

            // The fresh ProjectModel replaces the old project. The load event is then raised with
            // true as its second argument, whereas every other call in this service passes false.
            var newProjectSettings = new ProjectModel();
            ServiceContext.ProjectSettings = newProjectSettings;

            ServiceContext.TriggerProjectSettingsLoaded(newProjectSettings, true);
            // Set after the event is raised, so a dirty flag set by its handlers during that call
            // is overwritten with false.
            HasUnsavedChanges = false;

            return new SuccessReturnModel { Success = true };
        }

        /// <summary>
        /// Reports whether the in-memory project describes different hardware than the
        /// communicating device. It returns true when the top-level group counts differ, or when
        /// some connected group has no project group that ParameterGroupCanBeLoaded accepts. The
        /// match is not one-to-one: one project group can satisfy several connected groups. With no
        /// communicating device or no project it returns false.
        /// </summary>
        public bool ProjectFileHasDifferentHardware()
        {
            if (ServiceContext.ConnectedDevice != null && ServiceContext.ConnectedDevice.IsCommunicative)
            {
                if (ServiceContext.ProjectSettings != null)
                {
                    var connectedParameterGroups = ServiceContext.ConnectedDevice.ParameterGroups;
                    // The project list is flat and includes subgroups, so only entries without
                    // ParentGuid are counted against the device's top-level groups. Example: a
                    // detector with two channels plus an emitter gives four entries but a count of
                    // 2.
                    var projectSettingsDeviceCount = ServiceContext.ProjectSettings.ParameterGroups.Count(x => !x.ParentGuid.HasValue);

                    if (projectSettingsDeviceCount != connectedParameterGroups.Count)
                    {
                        return true;
                    }

                    foreach (var parameterGroup in connectedParameterGroups)
                    {
                        var parameterExists = ServiceContext.ProjectSettings.ParameterGroups.Any(x => ParameterGroupCanBeLoaded(parameterGroup, x));

                        if (!parameterExists)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Lets the user pick a file and loads it if it fits the connected hardware. An
        /// incompatible file returns Success false with StatusCode 403, together with descriptions
        /// of both the device and the file so the caller can show them. Cancelling the dialog
        /// returns success and clears the dirty flag.
        /// </summary>
        public SuccessReturnModel LoadSettings()
        {
            var openFileDialog = new OpenFileDialog();
            // Only files with the .ndir extension are offered in the dialog.
            openFileDialog.Filter = "EvalKit NDIR Project Files | *.ndir";

            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    // The compatibility check opens and deserializes the file on its own, so a
                    // compatible file is read twice: once here and once by LoadSettings(path).
                    if (!ProjectFileIsCompatible(openFileDialog.FileName))
                    {
                        return new SuccessReturnModel
                        {
                            Success = false,
                            StatusCode = 403,
                            DeviceInformation = GetDeviceInformation(),
                            ProjectInformation = GetProjectFileInformation(openFileDialog.FileName)
                        };
                    }

                    return LoadSettings(openFileDialog.FileName);
                }
                finally
                {
                    // Runs even when reading the zip throws, for example when Contents.xml is
                    // absent, so the shared loading flag does not stay true.
                    _isLoadingProjectSettings = false;
                }
            }
            else
            {
                // Cancelling counts as success and leaves the current project in place with its
                // dirty flag cleared.
                HasUnsavedChanges = false;
                return new SuccessReturnModel { Success = true };
            }
        }

        /// <summary>
        /// Returns false when the file's top-level groups do not fit the communicating device,
        /// using the same count and per-group test as ProjectFileHasDifferentHardware, but applied
        /// to the file. Without a communicating device, or if the entry deserializes to null, it
        /// returns true. Without a communicating device the file is not opened at all.
        /// </summary>
        public bool ProjectFileIsCompatible(string filePath)
        {
            if (ServiceContext.ConnectedDevice != null && ServiceContext.ConnectedDevice.IsCommunicative)
            {
                if (ServiceContext.ConnectedDevice != null)
                {
                    using (var zipFile = new ZipFile(filePath))
                    {
                        // The password has to be set before entries are read. It is the same value
                        // SaveSettings uses when writing.
                        zipFile.Password = Encryption.Password;

                        // FindEntry with ignoreCase false returns a negative index unless an entry
                        // named exactly "Contents.xml" exists. In that case the localized error is
                        // thrown to the caller.
                        if (zipFile.FindEntry("Contents.xml", false) < 0)
                        {
                            throw new Exception(_localizationService.GetString(() => Common.Utils.Localization.ErrorMessages.ProjectFileDoesNotIncludeContentXML));
                        }

                        var zipEntry = zipFile.GetEntry("Contents.xml");
                        // The entry is copied into memory and the copy is rewound before
                        // deserializing. Without resetting Position, the serializer would start
                        // reading at the end of the stream.
                        var stream = zipFile.GetInputStream(zipEntry);
                        var ms = new MemoryStream();

                        stream.CopyTo(ms);

                        var serializer = new XmlSerializer(typeof(ProjectModel));

                        ms.Position = 0;
                        var projectFile = (ProjectModel)serializer.Deserialize(ms);

                        if (projectFile != null)
                        {
                            // The same top-level rules as ProjectFileHasDifferentHardware apply
                            // here, with inverted results: a count mismatch or an unmatched
                            // connected group means incompatible.
                            var connectedParameterGroups = ServiceContext.ConnectedDevice.ParameterGroups;
                            var projectSettingsDeviceCount = projectFile.ParameterGroups.Count(x => !x.ParentGuid.HasValue);

                            if (projectSettingsDeviceCount != connectedParameterGroups.Count)
                            {
                                return false;
                            }

                            foreach (var parameterGroup in connectedParameterGroups)
                            {
                                var parameterExists = projectFile.ParameterGroups.Any(x => ParameterGroupCanBeLoaded(parameterGroup, x));

                                if (!parameterExists)
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Loads a project file onto the current device. An offline device with default values
        /// (last argument false) is created, but it is installed only when no device exists at all;
        /// a connected but silent device is kept. The file's ProjectModel then becomes the current
        /// project, its path is recorded, the values are applied through LoadSettingsFromMemory,
        /// and both context events are raised.
        /// </summary>
        public SuccessReturnModel LoadSettings(string filePath)
        {
            _isLoadingProjectSettings = true;

            var args = new SerialDevice.Args(new SerialDeviceContext(_serialDeviceManager, _serialTelegramServiceWorkerStatus, "none"),
                _serialSocketManager, _serialTelegramServiceFactory);
            // Built on every call, even when the existing device is kept and this one goes unused.
            var newDevice = (IEvalKitDevice)_evalKitDeviceManager.CreateDummyDevice(args, ServiceContext.EmitterCatalogData, ServiceContext.DetectorCatalogData, false);

            if (ServiceContext.ConnectedDevice == null)
            {
                ServiceContext.ConnectedDevice = newDevice;
                ServiceContext.TriggerConnectionChanged();
            }

            if (ServiceContext.ConnectedDevice != null)
            {
                using (var zipFile = new ZipFile(filePath))
                {
                    zipFile.Password = Encryption.Password;

                    // Same exact-name lookup and error as in ProjectFileIsCompatible.
                    if (zipFile.FindEntry("Contents.xml", false) < 0)
                    {
                        throw new Exception(_localizationService.GetString(() => Common.Utils.Localization.ErrorMessages.ProjectFileDoesNotIncludeContentXML));
                    }

                    var zipEntry = zipFile.GetEntry("Contents.xml");
                    var stream = zipFile.GetInputStream(zipEntry);
                    var ms = new MemoryStream();

                    stream.CopyTo(ms);

                    var serializer = new XmlSerializer(typeof(ProjectModel));

                    ms.Position = 0;
                    var projectFile = (ProjectModel)serializer.Deserialize(ms);

                    if (projectFile != null)
                    {
                        // The project has to be in ServiceContext before LoadSettingsFromMemory
                        // runs, because that method reads its source from there. Storing the path
                        // lets ProjectFileIsOpen and ProjectSettingsFileName report it, and lets a
                        // plain save write back to this file.
                        ServiceContext.ProjectSettings = projectFile;
                        ServiceContext.ProjectSettings.SaveFileLocation = filePath;
                        LoadSettingsFromMemory();
                        // The project-loaded event fires before the connection-changed event, and
                        // both come only after the values have been applied.
                        ServiceContext.TriggerProjectSettingsLoaded(projectFile, false);
                        ServiceContext.TriggerConnectionChanged();
                    }
                    else
                    {
                        // A null result yields a model carrying only an ErrorReason, using the
                        // same localized text as the no-device branch.
                        var model = new SuccessReturnModel();
                        model.ErrorReason = _localizationService.GetString(() => StatusInformation.NoDeviceConnected);
                        return model;
                    }
                }

                // Any dirty flag raised while values were being applied is cleared here, because
                // the device now matches the saved file.
                HasUnsavedChanges = false;
                _isLoadingProjectSettings = false;
                return new SuccessReturnModel { Success = true };
            }
            else
            {
                _isLoadingProjectSettings = false;
                var model = new SuccessReturnModel();
                model.ErrorReason = _localizationService.GetString(() => StatusInformation.NoDeviceConnected);
                return model;
            }
        }

        /// <summary>
        /// Removes a project group and all its descendants from the flat list, children before
        /// parents. The Any/First query runs again after each removal, and the loop ends because
        /// every recursive call removes the child it was given. Example: A has children B and C,
        /// and B has child D; the removal order is D, B, C, A.
        /// </summary>
        private void RemoveProjectParameterGroup(List<ProjectParameterGroupModel> parameterGroups, ProjectParameterGroupModel fileParameterGroup)
        {
            while (parameterGroups.Any(x => x.ParentGuid == fileParameterGroup.Guid))
            {
                var child = parameterGroups.First(x => x.ParentGuid == fileParameterGroup.Guid);
                RemoveProjectParameterGroup(parameterGroups, child);
            }

            parameterGroups.Remove(fileParameterGroup);
        }

        /// <summary>
        /// Replaces ServiceContext.ProjectSettings with a fresh snapshot of the connected device:
        /// display name, oscilloscope settings, device-level parameters and the flattened group
        /// tree. The new model carries no save location, so the caller has to restore one. Nothing
        /// happens when no device is connected.
        /// </summary>
        public void SaveSettingsToMemory()
        {
            if (ServiceContext.ConnectedDevice != null)
            {
                var newProjectFile = new ProjectModel
                {
                    Name = ServiceContext.ConnectedDevice.DisplayName
                };

                // The four oscilloscope data models are stored with the project, alongside the
                // parameters.
                newProjectFile.Osci1Settings = _oscilloscopeService.Osci1DataModel;
                newProjectFile.Osci2Settings = _oscilloscopeService.Osci2DataModel;
                newProjectFile.Osci3Settings = _oscilloscopeService.Osci3DataModel;
                newProjectFile.Osci4Settings = _oscilloscopeService.Osci4DataModel;

                // Only parameters that have an Id and are flagged SaveToProjectFile are written.
                // An Id is required because loading matches parameters by Id.
                foreach (var parameter in ServiceContext.ConnectedDevice.Parameters.Where(x => x.Id != null && x.SaveToProjectFile))
                {
                    if (parameter is StringParameter)
                    {
                        newProjectFile.Parameters.Add(new ProjectParameterModel
                        {
                            Id = parameter.Id,
                            Value = parameter.GetValue()?.ToString()?.Replace("\0", "") // null chars get saved in the project and then the parameter static if check does not work
                        });
                    }
                    else
                    {
                        // Non-string values are stored as the object returned by GetValue and left
                        // to XmlSerializer.
                        newProjectFile.Parameters.Add(new ProjectParameterModel
                        {
                            Id = parameter.Id,
                            Value = parameter.GetValue()
                        });
                    }
                }

                // Each top-level group is saved with a null parent. SaveParameterGroupModel then
                // appends its subgroups after it, linked to it by Guid.
                foreach (var pg in _deviceService.GetConnectedDevice().ParameterGroups)
                {
                    SaveParameterGroupModel(pg, null, newProjectFile.ParameterGroups);
                }

                ServiceContext.ProjectSettings = newProjectFile;
            }
        }

        /// <summary>
        /// Applies ServiceContext.ProjectSettings to the connected device. It sets the display name
        /// and device-level parameters first. Groups are then filled in two passes over a copy of
        /// the project list: first requiring the same Id, type, device id and versions, then Id
        /// alone. A matched project group is removed together with its descendants, so each is used
        /// once and strict matches win. On an offline device, top-level project groups still
        /// unmatched afterwards are rebuilt from parameter templates. Without both a project and a
        /// device, only the loading flag is toggled.
        /// </summary>
        public void LoadSettingsFromMemory()
        {
            _isLoadingProjectSettings = true;

            if (ServiceContext.ProjectSettings != null && ServiceContext.ConnectedDevice != null)
            {
                ServiceContext.ConnectedDevice.DisplayName = ServiceContext.ProjectSettings.Name;

                foreach (var parameter in ServiceContext.ConnectedDevice.Parameters.Where(x => !x.IsDeviceInformation))
                {
                    var earlierParameter = ServiceContext.ProjectSettings.Parameters.FirstOrDefault(x => x.Id == parameter.Id);

                    if (earlierParameter != null)
                    {
                        parameter.SetValue(earlierParameter.Value);
                    }
                }

                // A new list holding the same group objects, so the removals below do not shrink
                // ProjectSettings.ParameterGroups itself.
                var projectParameterGroups = ServiceContext.ProjectSettings.ParameterGroups.Select(x => x).ToList();

                // An offline device drops its own groups so that they can be rebuilt from the
                // project file below.
                if (!ServiceContext.ConnectedDevice.IsCommunicative)
                {
                    ServiceContext.ConnectedDevice.ParameterGroups.Clear();
                }

                var fullList = _deviceService.GetConnectedDevice().ParameterGroups;

                // matching Id and device information
                foreach (var parameterGroup in fullList)
                {
                    // Strict pass: Id plus ParameterGroupsAreSameVersion, which also compares
                    // type, device id, hardware version and software version.
                    var projectParameterGroup = projectParameterGroups
                        .FirstOrDefault(x => x.Id == parameterGroup.Id && ParameterGroupsAreSameVersion(parameterGroup, x));

                    if (projectParameterGroup != null)
                    {
                        LoadDataFromProjectFile(parameterGroup, projectParameterGroups, projectParameterGroup.Guid, true);

                        // Removing the match and its children stops the same project group from
                        // filling a second device group, in this pass or the next.
                        RemoveProjectParameterGroup(projectParameterGroups, projectParameterGroup);
                    }
                }

                // only matching Id
                foreach (var parameterGroup in fullList)
                {
                    // Fallback pass on Id only. Example: a device emitter whose software version
                    // differs from the saved one still receives the saved emitter's values,
                    // provided no strict match claimed that project group first.
                    var projectParameterGroup = projectParameterGroups.FirstOrDefault(x => x.Id == parameterGroup.Id);

                    if (projectParameterGroup != null)
                    {
                        LoadDataFromProjectFile(parameterGroup, projectParameterGroups, projectParameterGroup.Guid, true);

                        RemoveProjectParameterGroup(projectParameterGroups, projectParameterGroup);
                    }
                }

                if (!ServiceContext.ConnectedDevice.IsCommunicative)
                {
                    // Only unmatched top-level entries start a rebuilt group. Their children are
                    // found below through ParentGuid.
                    foreach (var projectParameterGroup in projectParameterGroups.Where(x => !x.ParentGuid.HasValue))
                    {
                        var newParameterGroup = new ParameterGroup();

                        newParameterGroup.Id = projectParameterGroup.Id;
                        newParameterGroup.CustomName = projectParameterGroup.Name;
                        newParameterGroup.ParameterGroupType = projectParameterGroup.Type;
                        newParameterGroup.ParameterSubGroups = new List<ParameterGroup>();

                        if (projectParameterGroup.Type == ParameterGroupType.Detector)
                        {
                            // Called with an empty byte array. The values are then filled from the
                            // project entries below.
                            var detectorParameters = ServiceContext.ConnectedDevice.GetDetectorParameters(new byte[0]);

                            // Only Channel and PTC children are rebuilt. Children of any other
                            // type are ignored.
                            foreach (var pg in projectParameterGroups.Where(x => x.ParentGuid == projectParameterGroup.Guid && (x.Type == ParameterGroupType.Channel || x.Type == ParameterGroupType.PTC)))
                            {
                                var subParameterGroup = new ParameterGroup();

                                subParameterGroup.Id = pg.Id;
                                subParameterGroup.CustomName = pg.Name;
                                subParameterGroup.ParameterGroupType = pg.Type;

                                // Channel parameters are taken by Id prefix from the detector
                                // parameter list. Example: a child with Id "channel2" receives
                                // every detector parameter whose Id starts with "channel2".
                                // Channel Ids other than channel1 to channel4 match none of these
                                // branches.
                                if(pg.Type == ParameterGroupType.Channel)
                                {
                                    if (pg.Id == "channel1")
                                    {
                                        var chParameters = detectorParameters.Where(x => x.Id?.StartsWith("channel1") == true).ToList();
                                        subParameterGroup.Parameters = ServiceContext.ConnectedDevice.GetCHParameters(new byte[0], chParameters);
                                        // Each parameter gets a back-reference to the subgroup
                                        // that now owns it.
                                        subParameterGroup.Parameters.ForEach(e => e.ParentParameterGroup = subParameterGroup);
                                    }
                                    else if (pg.Id == "channel2")
                                    {
                                        var chParameters = detectorParameters.Where(x => x.Id?.StartsWith("channel2") == true).ToList();
                                        subParameterGroup.Parameters = ServiceContext.ConnectedDevice.GetCHParameters(new byte[0], chParameters);
                                        subParameterGroup.Parameters.ForEach(e => e.ParentParameterGroup = subParameterGroup);
                                    }
                                    else if (pg.Id == "channel3")
                                    {
                                        var chParameters = detectorParameters.Where(x => x.Id?.StartsWith("channel3") == true).ToList();
                                        subParameterGroup.Parameters = ServiceContext.ConnectedDevice.GetCHParameters(new byte[0], chParameters);
                                        subParameterGroup.Parameters.ForEach(e => e.ParentParameterGroup = subParameterGroup);
                                    }
                                    else if (pg.Id == "channel4")
                                    {
                                        var chParameters = detectorParameters.Where(x => x.Id?.StartsWith("channel4") == true).ToList();
                                        subParameterGroup.Parameters = ServiceContext.ConnectedDevice.GetCHParameters(new byte[0], chParameters);
                                        subParameterGroup.Parameters.ForEach(e => e.ParentParameterGroup = subParameterGroup);
                                    }
                                }
                                else if(pg.Type == ParameterGroupType.PTC)
                                {
                                    var ptcParameters = ServiceContext.ConnectedDevice.GetPTCParameters(new byte[0]);
                                    subParameterGroup.Parameters = ptcParameters;
                                    subParameterGroup.Parameters.ForEach(e => e.ParentParameterGroup = subParameterGroup);
                                }

                                // Values come from the child's own project entry, matched by
                                // parameter Id. Device-information parameters are skipped.
                                foreach (var parameter in subParameterGroup.Parameters.Where(x => !x.IsDeviceInformation))
                                {
                                    var newParameter = pg.Parameters.FirstOrDefault(x => x.Id == parameter.Id);

                                    if (newParameter != null)
                                    {
                                        parameter.SetValue(newParameter.Value);
                                    }
                                }

                                newParameterGroup.ParameterSubGroups.Add(subParameterGroup);
                            }

                            // The detector group keeps every parameter whose Id does not start
                            // with "channel", plus ChannelCount, which is kept whatever its Id
                            // looks like. Channel-prefixed parameters belong to the channel
                            // subgroups built above.
                            newParameterGroup.Parameters = detectorParameters.Where(x => x.Id?.StartsWith("channel") != true || x.Id == DetectorParameterIds.ChannelCount).ToList();
                            newParameterGroup.Parameters.ForEach(e => e.ParentParameterGroup = newParameterGroup);

                            // With no hardware to read identity from, the device id and both
                            // versions come from the project entry. The device id is written as a
                            // double; GetDeviceId later reads it back and casts it to uint.
                            newParameterGroup.Parameters.FirstOrDefault(x => x.Id == CommonParameterIds.DeviceId)?.SetValue((double)projectParameterGroup.DeviceId);
                            newParameterGroup.Parameters.FirstOrDefault(x => x.Id == CommonParameterIds.HardwareVersion)?.SetValue(projectParameterGroup.HwVersion);
                            newParameterGroup.Parameters.FirstOrDefault(x => x.Id == CommonParameterIds.SoftwareVersion)?.SetValue(projectParameterGroup.SwVersion);
                        }
                        else if (projectParameterGroup.Type == ParameterGroupType.Emitter)
                        {
                            var emitterParameters = ServiceContext.ConnectedDevice.GetEmitterParameters(new byte[0]);
                            newParameterGroup.Parameters = emitterParameters;
                            newParameterGroup.Parameters.ForEach(e => e.ParentParameterGroup = newParameterGroup);

                            newParameterGroup.Parameters.FirstOrDefault(x => x.Id == CommonParameterIds.DeviceId)?.SetValue((double)projectParameterGroup.DeviceId);
                            newParameterGroup.Parameters.FirstOrDefault(x => x.Id == CommonParameterIds.HardwareVersion)?.SetValue(projectParameterGroup.HwVersion);
                            newParameterGroup.Parameters.FirstOrDefault(x => x.Id == CommonParameterIds.SoftwareVersion)?.SetValue(projectParameterGroup.SwVersion);
                        }

                        // Values of the rebuilt top-level group come from its project entry by
                        // parameter Id.
                        foreach (var parameter in newParameterGroup.Parameters.Where(x => !x.IsDeviceInformation))
                        {
                            var newParameter = projectParameterGroup.Parameters.FirstOrDefault(x => x.Id == parameter.Id);

                            if (newParameter != null)
                            {
                                parameter.SetValue(newParameter.Value);
                            }
                        }

                        // Added before AddDataToTypeParameter, because that call works on the
                        // device's whole ParameterGroups collection.
                        ServiceContext.ConnectedDevice.ParameterGroups.Add(newParameterGroup);

                        if(projectParameterGroup.Type == ParameterGroupType.Emitter)
                        {
                            // Fills the type parameter with catalog data for the group type. The
                            // last argument is always true here, since this code only runs when
                            // the device is not communicative.
                            _evalKitDeviceManager.AddDataToTypeParameter<Serial.CatalogFileModels.EmitterCatalog>(
                                ServiceContext.ConnectedDevice.ParameterGroups,
                                ServiceContext.EmitterCatalogData,
                                ParameterGroupType.Emitter,
                                EmitterParameterIds.EmitterType,
                                !ServiceContext.ConnectedDevice.IsCommunicative);
                        }
                        else if (projectParameterGroup.Type == ParameterGroupType.Detector)
                        {
                            _evalKitDeviceManager.AddDataToTypeParameter<Serial.CatalogFileModels.DetectorCatalog>(
                                ServiceContext.ConnectedDevice.ParameterGroups,
                                ServiceContext.DetectorCatalogData,
                                ParameterGroupType.Detector,
                                DetectorParameterIds.DetectorType,
                                !ServiceContext.ConnectedDevice.IsCommunicative);
                        }
                    }

                    // Raised once, after all rebuilt groups are added, and only for an offline
                    // device. For a communicating device, LoadSettings(path) raises it after this
                    // method returns.
                    ServiceContext.TriggerConnectionChanged();
                }
            }

            // Cleared whether or not anything was applied.
            _isLoadingProjectSettings = false;
        }

        /// <summary>
        /// Fills one device group from the project entry with the given Guid: the custom name, then
        /// matching subgroups recursively, then its own non-device-information values by parameter
        /// Id. If no entry has that Guid, the group is left untouched.
        /// </summary>
        public void LoadDataFromProjectFile(ParameterGroup parameterGroup, List<ProjectParameterGroupModel> fileParameterGroups, Guid fileParameterGroupId, bool checkCompatibility)
        {
            var fileParameterGroup = fileParameterGroups.FirstOrDefault(x => x.Guid == fileParameterGroupId);

            if (fileParameterGroup != null)
            {
                parameterGroup.CustomName = fileParameterGroup.Name;

                GetDeviceId(parameterGroup);
                GetSwVersion(parameterGroup);
                GetHwVersion(parameterGroup);

                if (parameterGroup.ParameterSubGroups != null)
                {
                    foreach (var subGroup in parameterGroup.ParameterSubGroups)
                    {
                        // Subgroups are matched by Id only among children of this entry. Example:
                        // channel1 of one detector cannot pick up channel1 saved under another
                        // detector.
                        var sub = fileParameterGroups.FirstOrDefault(x => x.Id == subGroup.Id && (x.ParentGuid == fileParameterGroup.Guid));

                        if (sub != null)
                        {
                            LoadDataFromProjectFile(subGroup, fileParameterGroups, sub.Guid, false);
                        }
                    }
                }

                foreach (var parameter in parameterGroup.Parameters.Where(x => !x.IsDeviceInformation))
                {
                    var newParameter = fileParameterGroup.Parameters.FirstOrDefault(x => x.Id == parameter.Id);

                    if (newParameter != null)
                    {
                        parameter.SetValue(newParameter.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the project to disk. The dialog is shown for save-as or when the project has no
        /// location; otherwise the existing file is overwritten. It returns NoDataPresent without a
        /// device, SaveFileDialogCanceled when the dialog is cancelled, and UnknownError if no
        /// snapshot exists after SaveSettingsToMemory.
        /// </summary>
        public SuccessReturnModel SaveSettings(bool saveAs)
        {
            if (ServiceContext.ConnectedDevice != null)
            {
                var saveFileDialog = new SaveFileDialog();
                saveFileDialog.Filter = "EvalKit NDIR Project Files | *.ndir";

                var path = "";
                var isOk = false;

                if (saveAs || string.IsNullOrWhiteSpace(ServiceContext.ProjectSettings?.SaveFileLocation))
                {
                    isOk = saveFileDialog.ShowDialog() == true;

                    if (isOk)
                    {
                        path = saveFileDialog.FileName;
                    }
                }
                else
                {
                    isOk = true;
                    // The path is read here, before SaveSettingsToMemory replaces ProjectSettings
                    // with a model that has no save location.
                    path = ServiceContext.ProjectSettings.SaveFileLocation;
                }

                if (isOk)
                {
                    // The snapshot is taken only after a path is settled, so a cancelled dialog
                    // leaves the current project untouched.
                    SaveSettingsToMemory();

                    if (ServiceContext.ProjectSettings != null)
                    {
                        // Serialize the object into memory and then we will zip the memory stream into the project file
                        Stream memoryStream = new MemoryStream();
                        XmlSerializer xmlSerializer = new XmlSerializer(typeof(ProjectModel));
                        xmlSerializer.Serialize(memoryStream, ServiceContext.ProjectSettings);
                        // Rewound after serializing so that CopyTo sends the whole XML into the
                        // zip entry.
                        memoryStream.Position = 0;

                        // File.Create creates the file or truncates an existing one before the zip
                        // is written.
                        using (var fileStream = File.Create(path))
                        {
                            using (var zipStream = new ZipOutputStream(fileStream))
                            {
                                // Deflate level 2 on SharpZipLib's 0 to 9 scale: fast, light
                                // compression.
                                zipStream.SetLevel(2);
                                // The password must be set before PutNextEntry so that the entry
                                // is encrypted. The loaders set the same password to read it.
                                zipStream.Password = Encryption.Password;

                                // The entry size is the length of the serialized XML in the memory
                                // stream.
                                ZipEntry entry = new ZipEntry("Contents.xml")
                                {
                                    DateTime = DateTime.Now,
                                    Size = memoryStream.Length,
                                };

                                zipStream.PutNextEntry(entry);
                                memoryStream.CopyTo(zipStream);
                                zipStream.CloseEntry();
                            }
                        }
                        // Set on the new snapshot only after the zip has been closed. The path
                        // chosen in the dialog becomes the location for later plain saves.
                        ServiceContext.ProjectSettings.SaveFileLocation = path;
                        HasUnsavedChanges = false; // Save succesfull
                        // The event is raised with the saved model, so listeners such as the
                        // file-name display refresh.
                        ServiceContext.TriggerProjectSettingsLoaded(ServiceContext.ProjectSettings, false);

                        return new SuccessReturnModel { Success = true };
                    }
                    else
                    {
                        return new SuccessReturnModel { ErrorReason = _localizationService.GetString(() => StatusInformation.UnknownError) };
                    }
                }
                else
                {
                    return new SuccessReturnModel { ErrorReason = _localizationService.GetString(() => StatusInformation.SaveFileDialogCanceled) };
                }
            }
            else
            {
                return new SuccessReturnModel { ErrorReason = _localizationService.GetString(() => StatusInformation.NoDataPresent) };
            }
        }

        /// <summary>
        /// Appends a group and then all its subgroups, depth-first, to the flat list, each linked
        /// to its parent by the parent entry's Guid. It records identity, channel count, detector
        /// type and the saved parameter values. Example: a detector with channel1 and channel2
        /// yields three entries: the detector (ParentGuid null, ChannelCount 2), then both channels
        /// with ParentGuid set to the detector's Guid.
        /// </summary>
        public void SaveParameterGroupModel(ParameterGroup pg, Guid? parentParameterGroupId, List<ProjectParameterGroupModel> parameterGroups)
        {
            var newPg = new ProjectParameterGroupModel
            {
                Id = pg.Id,
                Name = pg.Name,
                Type = pg.ParameterGroupType,
                ParentGuid = parentParameterGroupId
            };

            var deviceId = GetDeviceId(pg);
            newPg.DeviceId = deviceId;

            newPg.SwVersion = GetSwVersion(pg);

            newPg.HwVersion = GetHwVersion(pg);

            // Counts only direct Channel subgroups. A group with no subgroup list gets 0.
            newPg.ChannelCount = pg.ParameterSubGroups?.Count(x => x.ParameterGroupType == ParameterGroupType.Channel) ?? 0;
            // The detector type is looked up from the device id's bytes, as BitConverter.GetBytes
            // gives them in machine byte order. If no type is found, the enum default is stored.
            // Emitter groups get this field as well.
            newPg.DetectorTypeType = DetectorTypeTools.GetByDeviceID(BitConverter.GetBytes(deviceId)) ?? default;

            foreach (var parameter in pg.Parameters.Where(x => x.Id != null && x.SaveToProjectFile))
            {
                if (parameter is StringParameter)
                {
                    newPg.Parameters.Add(new ProjectParameterModel
                    {
                        Id = parameter.Id,
                        Value = parameter.GetValue()?.ToString()?.Replace("\0", "") // null chars get saved in the project and then the parameter static if check does not work
                    });
                }
                else
                {
                    newPg.Parameters.Add(new ProjectParameterModel
                    {
                        Id = parameter.Id,
                        Value = parameter.GetValue()
                    });
                }
            }

            // The parent is added before its children, so in the list it always comes before its
            // descendants.
            parameterGroups.Add(newPg);

            if (pg.ParameterSubGroups != null)
            {
                foreach (var subGroup in pg.ParameterSubGroups)
                {
                    SaveParameterGroupModel(subGroup, newPg.Guid, parameterGroups);
                }
            }
        }

        /// <summary>
        /// Blanks the save location, so ProjectFileIsOpen reads false and the next SaveSettings
        /// asks for a path. The settings themselves stay loaded.
        /// </summary>
        public void ForgetSaveLocation()
        {
            if (ServiceContext.ProjectSettings != null)
            {
                ServiceContext.ProjectSettings.SaveFileLocation = string.Empty;
                ServiceContext.TriggerProjectSettingsLoaded(ServiceContext.ProjectSettings, false);
            }
        }

        /// <summary>
        /// Strict match used by the first pass of LoadSettingsFromMemory. Versions are compared
        /// after NUL characters are stripped, so "1.0\0\0" read from a device equals "1.0" from a
        /// file.
        /// </summary>
        private bool ParameterGroupsAreSameVersion(ParameterGroup pg, ProjectParameterGroupModel pgm)
        {
            var pgDeviceId = GetDeviceId(pg);
            var pgHwVersion = GetHwVersion(pg);
            var pgSwVersion = GetSwVersion(pg);

            return pg.ParameterGroupType == pgm.Type &&
                pgDeviceId == pgm.DeviceId &&
                pgHwVersion == pgm.HwVersion &&
                pgSwVersion == pgm.SwVersion;
        }

        /// <summary>
        /// One description string per top-level group of the connected device, in order. The list
        /// is empty when no device exists.
        /// </summary>
        public List<string> GetDeviceInformation()
        {
            var modelParts = new List<string>();

            if (ServiceContext.ConnectedDevice != null)
            {
                foreach (var i in ServiceContext.ConnectedDevice.ParameterGroups)
                {
                    modelParts.Add(GetParameterGroupString(i));
                }
            }

            return modelParts;
        }

        /// <summary>
        /// Describes a live group as "Emitter" or, for a detector, as its type, its channel count
        /// and the localized "Channel" word; other types give an empty string. Example: a detector
        /// with two Channel subgroups yields "&lt;type&gt; 2 &lt;Channel&gt;". A detector group
        /// without a DeviceId parameter makes First throw. An unknown type prints the enum default.
        /// </summary>
        private string GetParameterGroupString(ParameterGroup connectedInterface)
        {
            if (connectedInterface.ParameterGroupType == ParameterGroupType.Emitter)
            {
                return "Emitter";
            }
            else if (connectedInterface.ParameterGroupType == ParameterGroupType.Detector)
            {
                var type = DetectorTypeTools.GetByDeviceID(connectedInterface.Parameters.First(x => x.Id == CommonParameterIds.DeviceId).GetBytesFromValue());

                return $"{type.GetValueOrDefault()} {connectedInterface.ParameterSubGroups?.Count(x => x.ParameterGroupType == ParameterGroupType.Channel) ?? 0} {_localizationService.GetString(() => StatusInformation.Channel)}";
            }

            return "";
        }

        /// <summary>
        /// Reads the file on its own to describe its top-level groups for the incompatibility
        /// result. It throws if Contents.xml is absent and returns an empty list if the entry
        /// deserializes to null.
        /// </summary>
        private List<string> GetProjectFileInformation(string filePath)
        {
            using (var zipFile = new ZipFile(filePath))
            {
                zipFile.Password = Encryption.Password;

                if (zipFile.FindEntry("Contents.xml", false) < 0)
                {
                    throw new Exception(_localizationService.GetString(() => Common.Utils.Localization.ErrorMessages.ProjectFileDoesNotIncludeContentXML));
                }

                var zipEntry = zipFile.GetEntry("Contents.xml");
                var stream = zipFile.GetInputStream(zipEntry);
                var ms = new MemoryStream();

                stream.CopyTo(ms);

                var serializer = new XmlSerializer(typeof(ProjectModel));

                ms.Position = 0;
                var projectFile = (ProjectModel)serializer.Deserialize(ms);

                if (projectFile != null)
                {
                    return GetProjectFileInformation(projectFile);
                }
            }

            return new List<string>();
        }

        /// <summary>
        /// Only top-level entries are described, matching the top-level list that
        /// GetDeviceInformation produces for the device.
        /// </summary>
        private List<string> GetProjectFileInformation(ProjectModel projectModel)
        {
            var modelParts = new List<string>();

            if (projectModel != null)
            {
                foreach (var i in projectModel.ParameterGroups.Where(x => !x.ParentGuid.HasValue))
                {
                    modelParts.Add(GetParameterGroupString(i));
                }
            }

            return modelParts;
        }

        public List<string> GetProjectFileInformation()
        {
            if (ServiceContext.ProjectSettings != null)
            {
                return GetProjectFileInformation(ServiceContext.ProjectSettings);
            }

            return new List<string>();
        }

        /// <summary>
        /// Project-side counterpart of the live description. It uses the stored DetectorTypeType
        /// and ChannelCount, so both lists read alike for the same hardware.
        /// </summary>
        private string GetParameterGroupString(ProjectParameterGroupModel connectedInterface)
        {
            if (connectedInterface.Type == ParameterGroupType.Emitter)
            {
                return "Emitter";
            }
            else if (connectedInterface.Type == ParameterGroupType.Detector)
            {
                return $"{connectedInterface.DetectorTypeType} {connectedInterface.ChannelCount} {_localizationService.GetString(() => StatusInformation.Channel)}";
            }

            return "";
        }

        /// <summary>
        /// Looser than ParameterGroupsAreSameVersion: versions are ignored. A detector must match
        /// type, device id and channel count; any other group needs only type and device id. If a
        /// detector's ParameterSubGroups is null, the count comparison is null against an int and
        /// therefore false, so such a detector never matches.
        /// </summary>
        private bool ParameterGroupCanBeLoaded(ParameterGroup pg, ProjectParameterGroupModel pgm)
        {
            var pgDeviceId = GetDeviceId(pg);

            if (pg.ParameterGroupType == ParameterGroupType.Detector)
            {
                if (pg.ParameterGroupType == pgm.Type &&
                    pgDeviceId == pgm.DeviceId &&
                    pg.ParameterSubGroups?.Count(x => x.ParameterGroupType == ParameterGroupType.Channel) == pgm.ChannelCount)
                {
                    return true;
                }

                return false;
            }

            return pg.ParameterGroupType == pgm.Type &&
                pgDeviceId == pgm.DeviceId;
        }

        /// <summary>
        /// A group without a DeviceId parameter, or one that is not a NumericParameter, yields 0.
        /// Otherwise the value is cast to uint.
        /// </summary>
        private uint GetDeviceId(ParameterGroup pg)
        {
            var deviceId = pg.Parameters.Where(x => x.Id == CommonParameterIds.DeviceId).FirstOrDefault() as NumericParameter;
            return (uint)(deviceId?.Value ?? 0);
        }

        /// <summary>
        /// Strips NUL padding from the software version. Example: "2.1\0\0" becomes "2.1". If the
        /// parameter is absent or its value is null, the result is an empty string. The hard cast
        /// throws if the parameter exists but is not a StringParameter.
        /// </summary>
        private string GetSwVersion(ParameterGroup pg)
        {
            return ((StringParameter)pg.Parameters.Where(x => x.Id == CommonParameterIds.SoftwareVersion).FirstOrDefault())?.Value?.Replace("\0", "") ?? "";
        }

        /// <summary>
        /// Same rules as GetSwVersion, applied to the hardware version parameter.
        /// </summary>
        private string GetHwVersion(ParameterGroup pg)
        {
            return ((StringParameter)pg.Parameters.Where(x => x.Id == CommonParameterIds.HardwareVersion).FirstOrDefault())?.Value?.Replace("\0", "") ?? "";
        }
    }
}
