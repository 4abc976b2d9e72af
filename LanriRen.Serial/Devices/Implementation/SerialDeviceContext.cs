using System;
using System.Collections.Generic;
using LanriRen.Serial.Telegrams;

namespace LanriRen.Serial.Devices.Implementation;

/// <summary>
/// Holds the name and the status of a serial device.
/// </summary>
public class SerialDeviceContext
{
    /// <summary>
    /// Sender and handler are kept as pairs so each handler is called with the sender it subscribed
    /// with. The list also serves as the lock object.
    /// </summary>
    private readonly List<(object Sender, EventHandler<SerialDeviceStatusChangedEventArgs> Handler)> _statusChanged = new();

    /// <summary>
    /// Initializes an instance of the <see cref="SerialDeviceContext" /> class.
    /// </summary>
    /// <param name="deviceManager">The manager of the device.</param>
    /// <param name="workerStatus">The status of the telegram worker.</param>
    /// <param name="name">The device name.</param>
    public SerialDeviceContext(ISerialDeviceManager deviceManager, ISerialTelegramServiceWorkerStatus workerStatus, string name)
    {
        this.DeviceManager = deviceManager;
        this.WorkerStatus = workerStatus;
        this.Name = name;
    }

    /// <summary>
    /// Gets the manager of the device.
    /// </summary>
    public ISerialDeviceManager DeviceManager { get; }

    /// <summary>
    /// Gets the status of the telegram worker.
    /// </summary>
    public ISerialTelegramServiceWorkerStatus WorkerStatus { get; }

    /// <summary>
    /// Gets the device name for communication.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets the device name to display in application.
    /// </summary>
    public string DisplayName => this.Name;

    /// <summary>
    /// Gets the device status.
    /// </summary>
    public SerialDeviceStatus Status { get; private set; }

    /// <summary>
    /// Gets the exception when validation failed.
    /// </summary>
    public Exception? Exception { get; private set; }

    /// <summary>
    /// Adds a handler of the status change, called with the given sender.
    /// </summary>
    public void SubscribeStatusChanged(object sender, EventHandler<SerialDeviceStatusChangedEventArgs> handler)
    {
        // Duplicates are allowed, so a handler added twice is called twice per change.
        lock (_statusChanged) _statusChanged.Add((sender, handler));
    }

    /// <summary>
    /// Removes a handler of the status change.
    /// </summary>
    public void UnsubscribeStatusChanged(EventHandler<SerialDeviceStatusChangedEventArgs> handler)
    {
        lock (_statusChanged)
        {
            // Only the first entry whose delegate equals the handler is removed, whatever its
            // sender. An unknown handler is ignored.
            var index = _statusChanged.FindIndex(x => x.Handler == handler);
            if (index >= 0) _statusChanged.RemoveAt(index);
        }
    }

    /// <summary>
    /// Changes the status to <see cref="SerialDeviceStatus.Valid"/>.
    /// </summary>
    public void OnValidated() => this.SetStatus(SerialDeviceStatus.Valid, null);

    /// <summary>
    /// Changes the status to <see cref="SerialDeviceStatus.ValidationFailed"/>.
    /// </summary>
    public void OnValidationFailed(Exception exception) => this.SetStatus(SerialDeviceStatus.ValidationFailed, exception);

    /// <summary>
    /// Changes the status to <see cref="SerialDeviceStatus.Closed"/>.
    /// </summary>
    public void OnClosed() => this.SetStatus(SerialDeviceStatus.Closed, null);

    /// <summary>
    /// Changes the status to <see cref="SerialDeviceStatus.Valid"/> without validating.
    /// </summary>
    public void ResetStatus() => this.SetStatus(SerialDeviceStatus.Valid, null);

    /// <summary>
    /// Called before a telegram of the device is executed.
    /// </summary>
    public virtual void OnTelegramExecuting(object telegram) { }

    /// <summary>
    /// Called after a telegram of the device was executed.
    /// </summary>
    public virtual void OnTelegramExecuted(object telegram) { }

    /// <summary>
    /// Called after a telegram of the device was canceled.
    /// </summary>
    public virtual void OnTelegramCanceled(object telegram, OperationCanceledException exception) { }

    /// <summary>
    /// Called after a telegram of the device failed.
    /// </summary>
    public virtual void OnTelegramFailed(object telegram, Exception exception) { }

    /// <summary>
    /// Status, exception and the handler snapshot are set under one lock, so the status and
    /// exception are written together. Handlers run outside the lock, so they can subscribe,
    /// unsubscribe or set a status themselves without deadlock. They fire even when the status does
    /// not change. A throwing handler stops the rest and propagates to the caller.
    /// </summary>
    private void SetStatus(SerialDeviceStatus status, Exception? exception)
    {
        (object Sender, EventHandler<SerialDeviceStatusChangedEventArgs> Handler)[] handlers;
        lock (_statusChanged)
        {
            this.Status = status;
            this.Exception = exception;
            handlers = _statusChanged.ToArray();
        }

        var args = new SerialDeviceStatusChangedEventArgs(this.Name, status, exception);
        foreach (var (sender, handler) in handlers)
        {
            handler(sender, args);
        }
    }
}
