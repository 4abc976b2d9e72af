using System.Globalization;
using ElbeLix.EvalKit.Common.Utils.Enums;

namespace ElbeLix.EvalKit.Serial.Data.Parameters;

public class NumericParameter : BaseParameter<double?>
{
    /// <summary>
    /// The range defaults to 0..100 with step 1 until the definition sets it.
    /// </summary>
    private double _max = 100;
    private string _unit = string.Empty;

    public bool DisplayAsHex { get; set; }
    public int DecimalPlaces { get; set; }
    public double Min { get; set; }
    public double Step { get; set; } = 1;
    public string? Format { get; set; }
    public ParameterDataType DataType { get; set; }

    public double Max
    {
        get => _max;
        set
        {
            _max = value;
            NotifyPropertyChanged();
        }
    }

    public string Unit
    {
        get => _unit;
        set
        {
            _unit = value;
            NotifyPropertyChanged();
        }
    }

    /// <summary>
    /// Gets the value as displayed: hexadecimal, in the format or with the decimal places.
    /// </summary>
    public string? StringValue
    {
        get
        {
            if (Value == null)
            {
                return null;
            }

            if (DisplayAsHex)
            {
                // Pads to two hex digits per byte: Length 2 and a value of 255 give 0x00FF. A
                // fraction is truncated.
                return "0x" + ((ulong)Value.Value).ToString("X" + Length * 2);
            }

            // Format wins over DecimalPlaces. With 2 places, 3.14159 gives 3.14, using the current
            // culture's decimal sign.
            return Value.Value.ToString(Format ?? "F" + DecimalPlaces, CultureInfo.CurrentCulture);
        }
    }

    public override void SetValue(object value)
    {
        // Strings are parsed with the current culture, so "1,5" is 1.5 under German settings. An
        // unparsable string throws FormatException.
        Value = value == null ? null : Convert.ToDouble(value, CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Sets the value from the little endian bytes of its data type.
    /// </summary>
    public override void SetValueFromBytes(byte[] value)
    {
        Value = FromBytes(DataType, value);
    }

    /// <summary>
    /// Gets the little endian bytes of the value in its data type.
    /// </summary>
    public override byte[] GetBytesFromValue()
    {
        // An unset value is written as 0.
        return ToBytes(DataType, Value ?? 0);
    }
}
