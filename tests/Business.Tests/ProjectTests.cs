/*
 * Checks the project settings service and the catalog and user settings services. It covers the
 * default offline device, saving to memory and to a project file, and loading back with and
 * without a board. It also covers the compatibility check and user settings stored under a
 * redirected config folder. ProjectFile writes the service context's ProjectSettings directly, so
 * a test can load files made both offline and with a board connected. Tests that connect use
 * distinct link numbers for their kits.
 */
using System.Globalization;
using System.Xml.Serialization;
using ElbeLix.EvalKit.Business.Context;
using ElbeLix.EvalKit.Business.Services;
using ElbeLix.EvalKit.Business.Services.Device.Interfaces;
using ElbeLix.EvalKit.Business.Services.ProjectSettings;
using ElbeLix.EvalKit.Business.Services.ProjectSettings.Models;
using ElbeLix.EvalKit.Common.Utils;
using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Serial.Data.Parameters;
using ICSharpCode.SharpZipLib.Zip;
using LanriRen.WindowsDesktop.App.Localization;

namespace Business.Tests
{
    public class ProjectTests
    {
        /// <summary>Writes the project as SaveSettings does after its Save dialog: Contents.xml in a zip with the password.</summary>
        static string ProjectFile(ProjectModel project)
        {
            // Each call gets a new temporary directory, so project files from different tests
            // never overwrite one another.
            var path = Path.Combine(Directory.CreateTempSubdirectory("business-tests").FullName, "project.ndir");
            using var file = File.Create(path);
            using var zip = new ZipOutputStream(file) { Password = Encryption.Password };
            zip.PutNextEntry(new ZipEntry("Contents.xml"));
            // The model is serialized into the open entry before CloseEntry. The usings then
            // dispose the zip stream before the file stream.
            new XmlSerializer(typeof(ProjectModel)).Serialize(zip, project);
            zip.CloseEntry();
            return path;
        }

        [Fact]
        public async Task Default_settings_build_the_offline_device_and_a_renamed_group_is_announced()
        {
            await using var kit = new EvalKit();
            var projects = kit.Get<IProjectSettingsService>();
            ProjectSettingsLoadedEventArgs loaded = null;
            int renamed = 0;
            projects.ProjectSettingsLoaded += (s, e) => loaded = e;
            kit.Get<IOscilloscopeService>().ChannelRenamed += (s, e) => renamed++;

            // On this call, the ProjectSettingsLoaded handler above captures the event args
            // checked next.
            Assert.True(projects.LoadDefaultSettings().Success);

            Assert.True(loaded.IsDefaultData);
            Assert.False(kit.Device.IsCommunicative);
            Assert.Equal(new[] { ParameterGroupType.Emitter, ParameterGroupType.Detector }, kit.Device.ParameterGroups.Select(x => x.ParameterGroupType));
            // The default detector group has four channels followed by the ptc subgroup.
            Assert.Equal(new[] { "channel1", "channel2", "channel3", "channel4", "ptc" }, kit.Device.ParameterGroups[1].ParameterSubGroups.Select(x => x.Id));
            Assert.False(projects.HasUnsavedChanges);
            Assert.Equal("New project file", projects.ProjectSettingsFileName);

            // The rename raises ChannelRenamed once and marks the project as changed.
            kit.Get<IDeviceService>().RenameParameterGroup(kit.Device.ParameterGroups[1], "Gas sensor");

            Assert.Equal("Gas sensor", kit.Device.ParameterGroups[1].Name);
            Assert.Equal(1, renamed);
            Assert.True(projects.HasUnsavedChanges);
        }

        [Fact]
        public async Task Project_settings_go_to_memory_and_to_a_project_file_and_come_back_when_the_hardware_fits()
        {
            string offlineProject;
            // This project comes from the default offline device. Its file later shows that a
            // project made for other hardware is refused.
            await using (var offline = new EvalKit())
            {
                offline.Get<IProjectSettingsService>().LoadDefaultSettings();
                offline.Get<IProjectSettingsService>().SaveSettingsToMemory();
                offlineProject = ProjectFile(offline.Get<IServiceContext>().ProjectSettings);
            }
            await using var kit = new EvalKit(97);
            var device = await kit.ConnectAsync();
            var projects = kit.Get<IProjectSettingsService>();
            // The cast to NumericParameter lets the test set Value directly.
            var gain = (NumericParameter)device.Group(2).ParameterSubGroups[0].Parameters.Parameter("channel1gain");

            // The snapshot holds the gain the board reported on connect, 128. Setting 50 and
            // loading from memory brings back 128.
            projects.SaveSettingsToMemory();
            gain.Value = 50;
            projects.LoadSettingsFromMemory();
            Assert.Equal(128, gain.Value);

            // The file is written from the same snapshot, so it also holds 128 while the live gain
            // is changed to 60.
            var path = ProjectFile(kit.Get<IServiceContext>().ProjectSettings);
            gain.Value = 60;
            Assert.True(projects.ProjectFileIsCompatible(path));
            // The offline file describes the default device rather than this board's groups, so it
            // is not compatible.
            Assert.False(projects.ProjectFileIsCompatible(offlineProject));
            Assert.True(projects.LoadSettings(path).Success);
            // The load queues writes to the board. Settling waits for them before board memory is
            // read.
            await kit.SettleAsync();

            Assert.Equal(128, gain.Value);
            // 0x2060 is where the board keeps channel 1's gain in slot 2.
            Assert.Equal(128, kit.Board.Memory[0x2060]);
            Assert.True(projects.ProjectFileIsOpen);
            Assert.Equal(path, projects.ProjectSettingsFileName);
            Assert.False(projects.HasUnsavedChanges);
            Assert.Equal(new[] { "Emitter", "Pyro 2 Channel", "Thermopile 4 Channel" }, projects.GetDeviceInformation());
            // After loading, the file's device information matches the connected board's.
            Assert.Equal(projects.GetDeviceInformation(), projects.GetProjectFileInformation());
        }

        [Fact]
        public async Task Project_opened_with_no_board_gives_back_the_values_of_its_groups_and_channels()
        {
            string path;
            await using (var saved = new EvalKit())
            {
                var projects = saved.Get<IProjectSettingsService>();
                projects.LoadDefaultSettings();
                ((NumericParameter)saved.Device.ParameterGroups[0].Parameters.Parameter("power")).Value = 0.25;
                ((NumericParameter)saved.Device.ParameterGroups[1].ParameterSubGroups[0].Parameters.Parameter("channel1gain")).Value = 77;
                projects.SaveSettingsToMemory();
                path = ProjectFile(saved.Get<IServiceContext>().ProjectSettings);
            }
            // A second kit with no board loads the same file on top of its own defaults.
            await using var kit = new EvalKit();
            kit.Get<IProjectSettingsService>().LoadDefaultSettings();

            Assert.True(kit.Get<IProjectSettingsService>().LoadSettings(path).Success);

            Assert.Equal(0.25, kit.Device.ParameterGroups[0].Parameters.Parameter("power").GetValue());
            Assert.Equal(77.0, kit.Device.ParameterGroups[1].ParameterSubGroups[0].Parameters.Parameter("channel1gain").GetValue());
        }

        [Fact]
        public async Task Catalogs_are_read_at_start_and_the_detector_type_changes_offline()
        {
            await using var kit = new EvalKit();
            var context = kit.Get<IServiceContext>();
            var catalogs = kit.Get<ICatalogFileService>();

            // Exactly one detector catalog is read at start. The lookups by id return the same
            // objects held in the context.
            var detectorCatalog = Assert.Single(context.DetectorCatalogData);
            Assert.Equal("D-0001", detectorCatalog.Article.Code);
            Assert.Same(detectorCatalog, catalogs.GetDetectorTypeWithId(detectorCatalog.Id));
            Assert.Same(context.EmitterCatalogData.Single(), catalogs.GetEmitterTypeWithId(context.EmitterCatalogData[0].Id));

            kit.Get<IProjectSettingsService>().LoadDefaultSettings();
            var detector = kit.Device.ParameterGroups[1];
            // Switching the offline detector to a two-channel pyro type rebuilds its subgroups to
            // channel1 and channel2.
            kit.Get<IDeviceService>().ChangeDummyDetectorType(2, DetectorType.Pyro, detector);

            Assert.Equal(new[] { "channel1", "channel2" }, detector.ParameterSubGroups.Select(x => x.Id));
            Assert.Equal(2, ((StringValueDropdownParameter)detector.Parameters.Parameter("detectortype")).ValidValues.Count);
        }

        [Fact]
        public async Task User_settings_are_saved_in_the_application_data_folder_and_loaded_with_their_culture()
        {
            var home = Directory.CreateTempSubdirectory("business-tests").FullName;
            // On Linux, .NET takes the application data folder from XDG_CONFIG_HOME, so the
            // settings file lands under the temporary folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            await using var kit = new EvalKit();
            var userSettings = kit.Get<IUserSettingsService>();
            var localization = kit.Get<ILocalizationManager>();
            try
            {
                userSettings.GetSettings().AutoRecorder = true;
                userSettings.GetSettings().CsvSeperator = ",";
                // The culture is switched before saving so the file records "de". Going back to
                // "en" afterwards makes the load below responsible for restoring it.
                localization.SetCulture(CultureInfo.GetCultureInfo("de"));
                userSettings.SaveSettings();
                localization.SetCulture(CultureInfo.GetCultureInfo("en"));

                // A second kit stands for a restart. LocalizationManager is process-wide, so the
                // culture it loads also shows on the first kit's manager, as checked below.
                await using var restarted = new EvalKit();
                restarted.Get<IUserSettingsService>().LoadSettings();

                Assert.True(File.Exists(Path.Combine(home, "Endiri2", "SettingsFile.eks")));
                Assert.Equal(("de", true, ","), (restarted.Get<IUserSettingsService>().GetSettings().Culture, restarted.Get<IUserSettingsService>().GetSettings().AutoRecorder, restarted.Get<IUserSettingsService>().GetSettings().CsvSeperator));
                Assert.Equal("de", ((ILocalizationService)localization).CurrentCulture.TwoLetterISOLanguageName);
            }
            finally
            {
                // The culture and the environment variable are reset even on failure, so later
                // tests run in English with the normal folder.
                localization.SetCulture(CultureInfo.GetCultureInfo("en"));
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            }
        }
    }
}
