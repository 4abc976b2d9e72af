using System.ComponentModel;
using System.Runtime.CompilerServices;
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
        Value = (T)value;
    }

    /// <summary>
    /// Sets the value from the bytes read from the device (here: a bool as one byte).
    /// </summary>
    public virtual void SetValueFromBytes(byte[] value)
    {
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
        return (translations.FirstOrDefault(x => x.Culture?.TwoLetterISOLanguageName == language)
            ?? translations.FirstOrDefault(x => x.Culture?.TwoLetterISOLanguageName == "en"))?.Translation ?? "";
    }

    protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
