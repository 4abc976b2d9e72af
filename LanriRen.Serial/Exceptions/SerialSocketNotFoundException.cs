using System;

namespace LanriRen.Serial.Exceptions;

/// <summary>
/// Exception thrown when target socket not found.
/// </summary>
public class SerialSocketNotFoundException : SerialException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SerialSocketNotFoundException"/> class.
    /// </summary>
    public SerialSocketNotFoundException()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SerialSocketNotFoundException"/> class.
    /// </summary>
    /// <param name="message">The error message that explains the reason for the exception.</param>
    public SerialSocketNotFoundException(string? message)
      : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SerialSocketNotFoundException"/> class.
    /// </summary>
    /// <param name="message">The error message that explains the reason for the exception.</param>
    /// <param name="innerException">The exception that is the cause of the current exception.</param>
    public SerialSocketNotFoundException(string? message, Exception? innerException)
      : base(message, innerException)
    {
    }
}
