/*
 * Loads, saves and compares project files and keeps a copy of the settings in memory;
 * AppStart.Load calls LoadDefaultSettings last at start.
 */
using ElbeLix.EvalKit.Business.Services.ProjectSettings.Models;

namespace ElbeLix.EvalKit.Business.Services.ProjectSettings
{
    /// <summary>
    /// Has the same signature as EventHandler&lt;ProjectSettingsLoadedEventArgs&gt;;
    /// IServiceContext raises this type with the loaded project and whether it is the default.
    /// </summary>
    public delegate void ProjectSettingsLoadedEventHandler(object sender, ProjectSettingsLoadedEventArgs e);

    public interface IProjectSettingsService
    {
        event ProjectSettingsLoadedEventHandler ProjectSettingsLoaded;

        bool ProjectFileIsOpen { get; }
        bool HasUnsavedChanges { get; set; }
        bool IsLoadingProjectSettings { get; }
        string ProjectSettingsFileName { get; }

        SuccessReturnModel LoadDefaultSettings();
        SuccessReturnModel LoadSettings();
        SuccessReturnModel LoadSettings(string filePath);
        bool ProjectFileHasDifferentHardware();
        bool ProjectFileIsCompatible(string filePath);
        void SaveSettingsToMemory();
        void LoadSettingsFromMemory();
        SuccessReturnModel SaveSettings(bool saveAs = false);
        void ForgetSaveLocation();
        List<string> GetDeviceInformation();
        List<string> GetProjectFileInformation();
    }
}
