/*
 * A numeric parameter chosen from a fixed set of numbers, each mapped to a display label, and
 * converted to and from bytes according to DataType.
 */
using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Presentation.Common.Models;
using LanriRen.WindowsDesktop.App.Localization;

namespace ElbeLix.EvalKit.Serial.Data.Parameters;

public class NumericDropdownParameter : BaseParameter<double>
{
    public bool IsTranslated { get; set; } = true;
    public Dictionary<double, List<TranslationModel>> TranslatedValidValues { get; set; } = new();
    public Dictionary<double, string> UntranslatedValidValues { get; set; } = new();
    /// <summary>
    /// Rebuilt on every read when IsTranslated is true, translating each label list; otherwise the
    /// untranslated map is returned as is.
    /// </summary>
    public Dictionary<double, string> ValidValues =>
        IsTranslated
            ? TranslatedValidValues.Select(x => new KeyValuePair<double, string>(x.Key, Translate(x.Value)))
                .ToDictionary(x => x.Key, x => x.Value)
            : UntranslatedValidValues;
    public ParameterDataType DataType { get; set; }

    public override void SetValueFromBytes(byte[] value)
    {
        Value = FromBytes(DataType, value);
        NotifyPropertyChanged(nameof(Value));
    }

    public string GetStringValue()
    {
        // A value without an entry yields an empty string instead of throwing.
        if (!ValidValues.ContainsKey(Value))
        {
            return string.Empty;
        }

        return ValidValues[Value];
    }

    public override object GetValue()
    {
        return Value;
    }

    public override void SetValue(object value)
    {
        // A null argument becomes 0; a boxed non-double, such as an int, fails the unboxing cast.
        Value = (double?)value ?? 0;
    }

    public override byte[] GetBytesFromValue()
    {
        return ToBytes(DataType, Value);
    }
}
