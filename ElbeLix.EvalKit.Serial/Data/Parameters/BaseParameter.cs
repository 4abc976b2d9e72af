/*
 * Holds one device parameter of type T with its address, display flags and translations, and
 * raises PropertyChanged for the UI and AfterValueUpdated when the value really changes.
 * Subclasses override the byte conversion, using the protected FromBytes and ToBytes to map
 * numbers to the bytes of a data type, and GetReadDataTelegram builds the read request from
 * CombinedAddress and Length.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Presentation.Common.Models;
using ElbeLix.EvalKit.Serial.Telegrams;
using ElbeLix.EvalKit.Serial.Utils;
using LanriRen.Serial.Telegrams;
using LanriRen.WindowsDesktop.App.Localization;

namespace ElbeLix.EvalKit.Serial.Data.Parameters;

public class BaseParameter<T> : IBaseParameter
{
    private T _value = default!;
    private bool _visible = true;
    private string? _warningMessage;
    private bool _isHighlighted;

    public string? Id { get; set; }
    public List<TranslationModel> Translations { get; set; } = new();
    /// <summary>
    /// Uses the translation of the current culture, then the English one; if both are missing or
    /// empty it falls back to Id, and to an empty string when Id is null.
    /// </summary>
    public string Name => Translate(Translations) is { Length: > 0 } name ? name : Id ?? "";
    public bool IsReadOnly { get; set; }
    public bool CanWriteExpertMode { get; set; }
    public bool IsDeviceInformation { get; set; }
    public byte[]? Address { get; set; }
    public int Length { get; set; }
    public bool IgnoresInterfaceBoardAddress { get; set; }
    public bool SaveToProjectFile { get; set; }
    public bool SaveToCsvFile { get; set; }
    public byte[] BoardAddress { get; set; } = Array.Empty<byte>();
    /// <summary>
    /// Recomputed on each get from BoardAddress, so a changed board address moves every later read;
    /// null while Address is null, which GetReadDataTelegram turns into no telegram.
    /// </summary>
    public byte[]? CombinedAddress => Address == null ? null : AdressCombiner.Combine(BoardAddress, Address, IgnoresInterfaceBoardAddress);
    public List<IBaseParameter> RelatedParameters { get; } = new();
    public ParameterGroup? ParentParameterGroup { get; set; }
    public bool DisplayWarningMessageAsButton { get; set; }
    public Action? ClickWarningMessage { get; set; }
    public bool HasFocus { get; set; }

    public bool Visible
    {
        get => _visible;
        set
        {
            _visible = value;
            NotifyPropertyChanged();
        }
    }

    public string? WarningMessage
    {
        get => _warningMessage;
        set
        {
            _warningMessage = value;
            NotifyPropertyChanged();
        }
    }

    public bool IsHighlighted
    {
        get => _isHighlighted;
        set
        {
            _isHighlighted = value;
            NotifyPropertyChanged();
        }
    }

    /// <summary>
    /// Gets or sets the value; a changed value raises <see cref="AfterValueUpdated"/>.
    /// </summary>
    public T Value
    {
        get => _value;
        set
        {
            // Compared before assigning: PropertyChanged fires on every set, but AfterValueUpdated
            // fires only when the value differs by the default equality of T, so setting the same
            // value again reaches no value listeners.
            var changed = !EqualityComparer<T>.Default.Equals(_value, value);
            _value = value;
            NotifyPropertyChanged();
            if (changed)
            {
                TriggerValueUpdated();
            }
        }
    }

    public event EventHandler<ParameterValueUpdateEventArgs>? AfterValueUpdated;
    public event PropertyChangedEventHandler? PropertyChanged;

    public virtual dynamic GetValue()
    {
        return Value!;
    }

    public virtual void SetValue(object value)
    {
        // A direct cast, so the object must already be a boxed T or an InvalidCastException is
        // thrown; subclasses override this to convert.
        Value = (T)value;
    }

    /// <summary>
    /// Sets the value from the bytes read from the device (here: a bool as one byte).
    /// </summary>
    public virtual void SetValueFromBytes(byte[] value)
    {
        // Acts only while the current value is a bool: any nonzero first byte gives true, an empty
        // array gives false; otherwise the bytes are ignored here.
        if (Value is bool)
        {
            SetValue(value.Length > 0 && value[0] != 0);
        }
    }

    /// <summary>
    /// Gets the bytes to write to the device (here: a bool as one byte).
    /// </summary>
    public virtual byte[] GetBytesFromValue()
    {
        return Value is bool boolean ? new[] { (byte)(boolean ? 1 : 0) } : Array.Empty<byte>();
    }

    public ISerialTelegram<byte[]>? GetReadDataTelegram()
    {
        var address = CombinedAddress;
        // The request data is the length as one byte, e.g. Length 4 sends {4} and expects a reply
        // with 4 data bytes.
        return address == null ? null : new ReadDataTelegram(address, new[] { (byte)Length }, Length);
    }

    public void TriggerValueUpdated()
    {
        AfterValueUpdated?.Invoke(this, new ParameterValueUpdateEventArgs());
    }

    /// <summary>
    /// Gets the translation of the current culture, else the English one.
    /// </summary>
    protected static string Translate(List<TranslationModel> translations)
    {
        var language = LocalizationManager.Current.CurrentCulture.TwoLetterISOLanguageName;
        // E.g. with a German culture and only English and French entries, the English text is
        // returned; with neither present, an empty string.
        return (translations.FirstOrDefault(x => x.Culture?.TwoLetterISOLanguageName == language)
            ?? translations.FirstOrDefault(x => x.Culture?.TwoLetterISOLanguageName == "en"))?.Translation ?? "";
    }

    /// <summary>
    /// Gets the number from the little endian bytes of its data type.
    /// </summary>
    protected static double FromBytes(ParameterDataType dataType, byte[] value)
    {
        // Reads from index 0 in the byte order of BitConverter, e.g. UInt16 from {0x34, 0x12}
        // gives 4660 on a little-endian machine; any other type takes the first byte, or 0 for an
        // empty array.
        return dataType switch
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
    /// Gets the little endian bytes of the number in its data type.
    /// </summary>
    protected static byte[] ToBytes(ParameterDataType dataType, double value)
    {
        // The casts drop the fraction, e.g. 2.7 as UInt16 becomes 2 and gives {0x02, 0x00}; types
        // without a case become a single byte.
        return dataType switch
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

    protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
