using ElbeLix.EvalKit.Serial.Data;
using ElbeLix.EvalKit.Serial.Data.Parameters;
using LanriRen.Serial.Devices;

namespace ElbeLix.EvalKit.Serial.Core;

/// <summary>
/// An EvalKit: the core board with its parameters and the parameter groups of its interface boards.
/// </summary>
public interface IEvalKitDevice : ISerialDevice
{
    event EventHandler<ParameterUpdateEventArgs> ParameterDataChanged;
    event EventHandler OsciDataChanged;
    event EventHandler DetectorTypeChanged;
    event EventHandler EmitterTypeChanged;

    /// <summary>
    /// Hides the DisplayName of the base interface and makes it settable.
    /// </summary>
    new string DisplayName { get; set; }
    Func<string> Translation { get; set; }
    List<IBaseParameter> Parameters { get; set; }
    List<ParameterGroup> ParameterGroups { get; set; }
    /// <summary>
    /// The dummy device returns false and builds its groups locally.
    /// </summary>
    bool IsCommunicative { get; }
    IEvalKitSocket Socket { get; }

    /// <summary>
    /// Reads the interface boards and builds their parameter groups.
    /// </summary>
    Task LoadInterfaceBoardsAsync();
    List<ParameterGroup> GetAllParameterGroups();
    List<ParameterGroup> GetAllParameterGroups(List<ParameterGroup> parameterGroups);
    List<IBaseParameter> GetDetectorParameters(byte[] address);
    /// <summary>
    /// The dummy device passes the detector parameters whose ID starts with "channelN" and an empty
    /// address.
    /// </summary>
    List<IBaseParameter> GetCHParameters(byte[] address, List<IBaseParameter> additionalChannelParameters);
    List<IBaseParameter> GetPTCParameters(byte[] address);
    List<IBaseParameter> GetEmitterParameters(byte[] address);
}
