/*
 * Describes a device's parameter group, with its identity, an optional parent Guid, detector type,
 * channel count, parameters and version strings.
 */
using ElbeLix.EvalKit.Common.Utils.Enums;

namespace ElbeLix.EvalKit.Business.Services.ProjectSettings.Models;

public class ProjectParameterGroupModel
{
    /// <summary>
    /// Each new instance gets a fresh Guid, which loading overwrites when the XML has one.
    /// </summary>
    public Guid Guid { get; set; } = Guid.NewGuid();
    public uint DeviceId { get; set; }
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public Guid? ParentGuid { get; set; }
    public ParameterGroupType Type { get; set; }

    public DetectorType DetectorTypeType { get; set; }
    public int ChannelCount { get; set; }
    public List<ProjectParameterModel> Parameters { get; set; } = [];
    public string SwVersion { get; set; } = string.Empty;
    public string HwVersion { get; set; } = string.Empty;
}
