namespace LanriRen.Serial.Devices;

/// <summary>
/// Represents the device usage changed event data.
/// These are used when changing the state of <see cref="ISerialDevice.IsInUse"/>.
/// </summary>
public class SerialDeviceUsageChangedEventArgs : System.EventArgs
{
    /// <summary>
    /// Gets the target device name.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets the new usage of specific device.
    /// </summary>
    public bool IsUsed { get; }

    /// <summary>
    /// Initializes an instance of the <see cref="SerialDeviceUsageChangedEventArgs" /> class.
    /// </summary>
    /// <param name="name">The target device name.</param>
    /// <param name="isUsed">The new usage of specific device.</param>
    public SerialDeviceUsageChangedEventArgs(string name, bool isUsed)
    {
        // Both values are stored unchanged. Nothing here checks the name against a known device or
        // compares IsUsed with the previous usage.
        this.Name = name;
        this.IsUsed = isUsed;
    }
}
