/*
 * Holds an operation's outcome: a success flag, a status code, an optional error reason and two
 * lists of messages.
 */
namespace ElbeLix.EvalKit.Business.Services.ProjectSettings.Models;

public class SuccessReturnModel
{
    /// <summary>
    /// Both lists start empty rather than null, so callers can add to them at once.
    /// </summary>
    public SuccessReturnModel()
    {
        ProjectInformation = new List<string>();
        DeviceInformation = new List<string>();
    }

    public bool Success { get; set; }
    public int StatusCode { get; set; }
    public List<string> ProjectInformation { get; set; }
    public List<string> DeviceInformation { get; set; }

    public string? ErrorReason { get; set; }
}
