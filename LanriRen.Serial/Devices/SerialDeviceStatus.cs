namespace LanriRen.Serial.Devices;

/// <summary>
/// Represents the status of a serial device.
/// </summary>
public enum SerialDeviceStatus
{
    /// <summary>
    /// The device was not validated yet.
    /// </summary>
    NotValidated,

    /// <summary>
    /// The device is valid.
    /// </summary>
    Valid,

    /// <summary>
    /// The validation of the device failed.
    /// </summary>
    ValidationFailed,

    /// <summary>
    /// The device was closed.
    /// </summary>
    Closed,
}
