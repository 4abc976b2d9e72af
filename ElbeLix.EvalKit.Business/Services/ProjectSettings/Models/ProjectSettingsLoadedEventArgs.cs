/*
 * Passes a loaded project, possibly null, to event handlers, together with a flag marking default
 * data.
 */
namespace ElbeLix.EvalKit.Business.Services.ProjectSettings.Models;

public class ProjectSettingsLoadedEventArgs : EventArgs
{
    public ProjectSettingsLoadedEventArgs(ProjectModel? data = null, bool isDefaultData = false)
    {
        Data = data;
        IsDefaultData = isDefaultData;
    }

    public ProjectModel? Data { get; set; }
    public bool IsDefaultData { get; set; }
}
