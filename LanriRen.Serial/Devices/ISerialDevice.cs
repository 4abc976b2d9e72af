using System;
using System.Threading;
using System.Threading.Tasks;
using LanriRen.Serial.Telegrams;

namespace LanriRen.Serial.Devices;

/// <summary>
/// Represents a device that communicates by serial port.
/// </summary>
public interface ISerialDevice
{
    /// <summary>
    /// Occurs when device status was changed.
    /// </summary>
    event EventHandler<SerialDeviceStatusChangedEventArgs> StatusChanged;

    /// <summary>
    /// Gets the device name for communication.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Gets the device name to display in application.
    /// </summary>
    string DisplayName { get; }

    /// <summary>
    /// Gets the status notifies if is valid or not.
    /// </summary>
    SerialDeviceStatus Status { get; }

    /// <summary>
    /// Gets the exception when validation failed.
    /// </summary>
    Exception? Exception { get; }

    /// <summary>
    /// Gets the service executing the telegrams of the device.
    /// </summary>
    ISerialTelegramService Telegram { get; }

    /// <summary>
    /// Checks the device is valid and changes the status accordingly.
    /// </summary>
    Task<bool> ValidateAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Closes the connection of device.
    /// </summary>
    Task CloseAsync();

    /// <summary>
    /// Resets the device error status to valid status.
    /// </summary>
    void ResetStatus();
}
