using System;

namespace LanriRen.Serial.Exceptions;

/// <summary>
/// Exception thrown when socket is disconnected from device or system.
/// </summary>
public class SerialSocketDisconnectedException : SerialSocketNotFoundException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SerialSocketDisconnectedException"/> class.
    /// </summary>
    public SerialSocketDisconnectedException()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SerialSocketDisconnectedException"/> class.
    /// </summary>
    /// <param name="message">The error message that explains the reason for the exception.</param>
    public SerialSocketDisconnectedException(string message)
      : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SerialSocketDisconnectedException"/> class.
    /// </summary>
    /// <param name="innerException">The exception that is the cause of the current exception.</param>
    public SerialSocketDisconnectedException(Exception? innerException)
        : base(null, innerException)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SerialSocketDisconnectedException"/> class.
    /// </summary>
    /// <param name="message">The error message that explains the reason for the exception.</param>
    /// <param name="innerException">The exception that is the cause of the current exception.</param>
    public SerialSocketDisconnectedException(string? message, Exception? innerException)
      : base(message, innerException)
    {
    }
}
