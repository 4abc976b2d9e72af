using System.Collections.Generic;
using System.Threading.Tasks;

namespace LanriRen.Serial.Devices;

/// <summary>
/// Hands out the serial devices by name.
/// </summary>
public interface ISerialDeviceManager
{
    /// <summary>
    /// Gets the names of the devices that can be opened, such as the serial ports of the machine.
    /// </summary>
    IEnumerable<string> OpenDeviceNames { get; }

    /// <summary>
    /// Gets the names of the devices handed out and not closed.
    /// </summary>
    IEnumerable<string> UsedDeviceNames { get; }

    /// <summary>
    /// Gets the device of the name, creating it on first use.
    /// </summary>
    ISerialDevice GetDevice(string name);

    /// <summary>
    /// Closes the device of the name.
    /// </summary>
    Task CloseDeviceAsync(string name);

    /// <summary>
    /// Closes all used devices.
    /// </summary>
    Task CloseAllDevicesAsync();
}
