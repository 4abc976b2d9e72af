using System;

namespace LanriRen.Serial.Devices;

/// <summary>
/// Represents the device status change event data.
/// </summary>
public sealed class SerialDeviceStatusChangedEventArgs : EventArgs
{
    /// <summary>
    /// Gets the target device name.
    /// </summary>
    public string DeviceName { get; }

    /// <summary>
    /// Gets the new device status.
    /// </summary>
    public SerialDeviceStatus Status { get; }

    /// <summary>
    /// Gets the exception to be thrown when status is changed to <seealso cref="SerialDeviceStatus.ValidationFailed"/>.
    /// </summary>
    public Exception? Exception { get; }

    /// <summary>
    /// Initializes an instance of the <see cref="SerialDeviceStatusChangedEventArgs" /> class.
    /// </summary>
    /// <param name="deviceName">The target device name.</param>
    /// <param name="status">The new device status.</param>
    /// <param name="exception">The exception to be thrown.</param>
    public SerialDeviceStatusChangedEventArgs(
        string deviceName,
        SerialDeviceStatus status,
        Exception? exception)
    {
        // The values are stored as passed. Nothing here ties Exception to Status, so any status
        // may carry an exception, or none.
        DeviceName = deviceName;
        Status = status;
        Exception = exception;
    }
}
