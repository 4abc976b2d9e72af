using System;
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;
using System.ComponentModel.DataAnnotations;

namespace LanriRen.Serial.Sockets.Implementation.SerialPort;

/// <summary>
/// Options for socket by serial port.
/// </summary>
public class SerialPortSocketOptions
{
    /// <summary>
    /// Created once with this instance as the validated object, then reused by every ApplyTo call.
    /// </summary>
    private readonly ValidationContext _validationContext;

    /// <summary>
    /// Initializes a new instance of the <see cref="SerialPortSocketOptions"/> class.
    /// </summary>
    public SerialPortSocketOptions()
    {
        _validationContext = new(this);

        // A new, unopened SerialPort supplies the library defaults and is disposed once they are
        // copied. ApplyDefaultsFrom is virtual, so an override runs before a subclass constructor
        // body.
        using var serialPort = new System.IO.Ports.SerialPort();
        this.ApplyDefaultsFrom(serialPort);
    }

    #region Properties

    /// <summary>
    /// Gets the serial baud rate.
    /// </summary>
    [Required]
    public int? BaudRate { get; [param: DisallowNull] set; }

    /// <summary>
    /// Gets the parity-checking protocol.
    /// </summary>
    [Required]
    public Parity? Parity { get; [param: DisallowNull] set; }

    /// <summary>
    /// Gets the standard length of data bits per byte.
    /// </summary>
    [Required]
    public int? DataBits { get; [param: DisallowNull] set; }

    /// <summary>
    /// Gets the standard number of serial stop bits per byte.
    /// </summary>
    [Required]
    public StopBits? StopBits { get; [param: DisallowNull] set; }

    /// <summary>
    /// Gets the number of bytes in the internal input buffer before a DataReceived event occurs.
    /// </summary>
    [Required, RangeOrDefault(1, int.MaxValue, -1)]
    public int ReceivedBytesThreshold { get; set; }

    /// <summary>
    /// Gets the number of milliseconds before a time-out occurs when a read operation does not finish.
    /// </summary>
    [Required, RangeOrDefault(1, int.MaxValue, -1)]
    public int ReadTimeout { get; set; }

    /// <summary>
    /// Gets the number of milliseconds before a time-out occurs when a write operation does not finish.
    /// </summary>
    [Required, RangeOrDefault(1, int.MaxValue, -1)]
    public int WriteTimeout { get; set; }

    /// <summary>
    /// Accepts a value inside the range or exactly equal to Default, so -1 passes alongside 1 to
    /// int.MaxValue.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = false)]
    private sealed class RangeOrDefaultAttribute : RangeAttribute
    {
        public object Default { get; }

        public RangeOrDefaultAttribute(double minimum, double maximum, double @default)
            : base(minimum, maximum)
        {
            this.Default = @default;
        }

        public RangeOrDefaultAttribute(int minimum, int maximum, int @default)
            : base(minimum, maximum)
        {
            this.Default = @default;
        }

        public override bool IsValid(object? value)
        {
            // Default is a boxed int or double, and CompareTo expects that same type. The
            // properties here use the int overload, so a boxed int -1 matches and skips the range
            // check.
            if (this.Default is IComparable comparable && comparable.CompareTo(value) == 0) return true;
            return base.IsValid(value);
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Applies the options to specific serial port.
    /// </summary>
    /// <param name="serialPort">The target serial port.</param>
    public virtual void ApplyTo(System.IO.Ports.SerialPort serialPort)
    {
        // Passing true makes the Range checks run, not only Required. A failure throws
        // ValidationException before any setting on serialPort changes.
        Validator.ValidateObject(this, _validationContext, true);

        // The null-forgiving operators rely on the Required checks above, which reject null
        // values.
        serialPort.BaudRate = this.BaudRate!.Value;
        serialPort.Parity = this.Parity!.Value;
        serialPort.DataBits = this.DataBits!.Value;
        serialPort.StopBits = this.StopBits!.Value;
        serialPort.ReceivedBytesThreshold = this.ReceivedBytesThreshold;
        serialPort.ReadTimeout = this.ReadTimeout;
        serialPort.WriteTimeout = this.WriteTimeout;
    }

    /// <summary>
    /// Applies properties from <see cref="System.IO.Ports.SerialPort"/> object default settings.
    /// </summary>
    /// <param name="serialPort">The serial port containts default settings.</param>
    protected virtual void ApplyDefaultsFrom(System.IO.Ports.SerialPort serialPort)
    {
        this.BaudRate = serialPort.BaudRate;
        this.Parity = serialPort.Parity;
        this.DataBits = serialPort.DataBits;
        this.StopBits = serialPort.StopBits;
        this.ReceivedBytesThreshold = serialPort.ReceivedBytesThreshold;
        this.ReadTimeout = serialPort.ReadTimeout;
        this.WriteTimeout = serialPort.WriteTimeout;
    }

    #endregion
}
