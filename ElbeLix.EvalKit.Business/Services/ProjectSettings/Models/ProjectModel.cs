/*
 * Forms the root of a saved project: its name, parameter groups, loose parameters and four
 * separate oscilloscope settings objects.
 */
using System.Xml.Serialization;
using ElbeLix.EvalKit.Common.Utils.Enums;

namespace ElbeLix.EvalKit.Business.Services.ProjectSettings.Models;

public class ProjectModel
{
    /// <summary>
    /// XmlIgnore keeps the file's own path out of the saved XML, so it is empty after loading.
    /// </summary>
    [XmlIgnore] public string SaveFileLocation { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public List<ProjectParameterGroupModel> ParameterGroups { get; set; } = [];
    public List<ProjectParameterModel> Parameters { get; set; } = [];
    public OscilloscopeSettingsModel Osci1Settings { get; set; } = new();
    public OscilloscopeSettingsModel Osci2Settings { get; set; } = new();
    public OscilloscopeSettingsModel Osci3Settings { get; set; } = new();
    public OscilloscopeSettingsModel Osci4Settings { get; set; } = new();
}
