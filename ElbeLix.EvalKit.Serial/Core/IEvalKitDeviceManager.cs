using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Serial.CatalogFileModels;
using ElbeLix.EvalKit.Serial.Data;
using LanriRen.Serial.Devices;
using LanriRen.Serial.Devices.Implementation;

namespace ElbeLix.EvalKit.Serial.Core;

/// <summary>
/// Hands out the EvalKit devices by port name, and the offline dummy device.
/// </summary>
public interface IEvalKitDeviceManager : ISerialDeviceManager
{
    /// <summary>
    /// Returns the cached device for the name, or creates and caches one.
    /// </summary>
    new IEvalKitDevice GetDevice(string name);
    /// <summary>
    /// The device leaves the cache before it closes. Unknown names are ignored.
    /// </summary>
    new Task CloseDeviceAsync(string name);
    IEvalKitDevice CreateDevice(SerialDevice.Args args);

    /// <summary>
    /// Creates a device that does not communicate, with the default interface boards if <paramref name="addInterfaces"/>.
    /// </summary>
    SerialDevice CreateDummyDevice(SerialDevice.Args args, List<EmitterCatalog> emitterCatalogs, List<DetectorCatalog> detectorCatalogs, bool addInterfaces = false);

    /// <summary>
    /// Fills the type dropdown parameter of the groups of the type with the catalogs that fit the board.
    /// </summary>
    void AddDataToTypeParameter<T>(List<ParameterGroup> parameterGroups, List<T> catalogs, ParameterGroupType groupType, string parameterId, bool isDummyDevice)
        where T : BaseCatalog;
    /// <summary>
    /// Only dummy devices are changed. Their channel and PTC subgroups are rebuilt for the type and
    /// channel count.
    /// </summary>
    void ChangeDummyDetectorType(int channelCount, DetectorType detectorType, ParameterGroup detector, IEvalKitDevice evalKitDevice);
}
