using System;

namespace LanriRen.Serial.Exceptions;

/// <summary>
/// Exception thrown by serial port response error.
/// </summary>
public class InvalidSerialResponseException : SerialException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="InvalidSerialResponseException"/> class.
    /// </summary>
    public InvalidSerialResponseException()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="InvalidSerialResponseException"/> class.
    /// </summary>
    /// <param name="message">The error message that explains the reason for the exception.</param>
    public InvalidSerialResponseException(string? message)
      : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="InvalidSerialResponseException"/> class.
    /// </summary>
    /// <param name="message">The error message that explains the reason for the exception.</param>
    /// <param name="innerException">The exception that is the cause of the current exception.</param>
    public InvalidSerialResponseException(string? message, Exception? innerException)
      : base(message, innerException)
    {
    }
}
