using System;

namespace LanriRen.Serial.Exceptions;

/// <summary>
/// Base class of serial communication exception.
/// </summary>
public class SerialException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SerialException"/> class.
    /// </summary>
    public SerialException()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SerialException"/> class.
    /// </summary>
    /// <param name="message">The error message that explains the reason for the exception.</param>
    public SerialException(string message)
      : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SerialException"/> class.
    /// </summary>
    /// <param name="message">The error message that explains the reason for the exception.</param>
    /// <param name="innerException">The exception that is the cause of the current exception.</param>
    public SerialException(string message, Exception? innerException)
      : base(message, innerException)
    {
    }
}
