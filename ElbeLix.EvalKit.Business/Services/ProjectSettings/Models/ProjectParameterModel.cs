/*
 * Pairs a parameter Id with an untyped, nullable value.
 */
namespace ElbeLix.EvalKit.Business.Services.ProjectSettings.Models;

public class ProjectParameterModel
{
    public string Id { get; set; } = string.Empty;
    public object? Value { get; set; }
}
