using System.Globalization;
using ElbeLix.EvalKit.Common.Utils.Enums;

namespace ElbeLix.EvalKit.Serial.Data.Parameters;

public class NumericParameter : BaseParameter<double?>
{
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
                return "0x" + ((ulong)Value.Value).ToString("X" + Length * 2);
            }

            return Value.Value.ToString(Format ?? "F" + DecimalPlaces, CultureInfo.CurrentCulture);
        }
    }

    public override void SetValue(object value)
    {
        Value = value == null ? null : Convert.ToDouble(value, CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Sets the value from the little endian bytes of its data type.
    /// </summary>
    public override void SetValueFromBytes(byte[] value)
    {
        Value = DataType switch
        {
            ParameterDataType.UInt16 => BitConverter.ToUInt16(value, 0),
            ParameterDataType.Int16 => BitConverter.ToInt16(value, 0),
            ParameterDataType.UInt32 => BitConverter.ToUInt32(value, 0),
            ParameterDataType.Int32 => BitConverter.ToInt32(value, 0),
            ParameterDataType.UInt64 => BitConverter.ToUInt64(value, 0),
            ParameterDataType.Int64 => BitConverter.ToInt64(value, 0),
            ParameterDataType.Float => BitConverter.ToSingle(value, 0),
            _ => value.Length == 0 ? 0 : value[0],
        };
    }

    /// <summary>
    /// Gets the little endian bytes of the value in its data type.
    /// </summary>
    public override byte[] GetBytesFromValue()
    {
        var value = Value ?? 0;
        return DataType switch
        {
            ParameterDataType.UInt16 => BitConverter.GetBytes((ushort)value),
            ParameterDataType.Int16 => BitConverter.GetBytes((short)value),
            ParameterDataType.UInt32 => BitConverter.GetBytes((uint)value),
            ParameterDataType.Int32 => BitConverter.GetBytes((int)value),
            ParameterDataType.UInt64 => BitConverter.GetBytes((ulong)value),
            ParameterDataType.Int64 => BitConverter.GetBytes((long)value),
            ParameterDataType.Float => BitConverter.GetBytes((float)value),
            _ => new[] { (byte)value },
        };
    }
}
