using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Presentation.Common.Models;
using LanriRen.WindowsDesktop.App.Localization;

namespace ElbeLix.EvalKit.Serial.Data.Parameters;

public class NumericDropdownParameter : BaseParameter<double>
{
    public bool IsTranslated { get; set; } = true;
    public Dictionary<double, List<TranslationModel>> TranslatedValidValues { get; set; } = new();
    public Dictionary<double, string> UntranslatedValidValues { get; set; } = new();
    public Dictionary<double, string> ValidValues =>
        IsTranslated
            ? TranslatedValidValues.Select(x => new KeyValuePair<double, string>(x.Key, GetTranslation(x.Value)))
                .ToDictionary(x => x.Key, x => x.Value)
            : UntranslatedValidValues;
    public ParameterDataType DataType { get; set; }

    private string GetTranslation(List<TranslationModel> translations)
    {
        if (translations.Any(x =>
                x.Culture?.TwoLetterISOLanguageName.Equals(LocalizationManager.Current.CurrentCulture
                    .TwoLetterISOLanguageName) == true))
        {
            return translations.FirstOrDefault(x =>
                x.Culture?.TwoLetterISOLanguageName == LocalizationManager.Current.CurrentCulture
                    .TwoLetterISOLanguageName)?.Translation ?? "";
        }

        return translations.FirstOrDefault(x => x.Culture?.TwoLetterISOLanguageName == "en")?.Translation ?? "";
    }

    public override void SetValueFromBytes(byte[] value)
    {
        switch (DataType)
        {
            case ParameterDataType.UInt16:
                Value = BitConverter.ToUInt16(value.ToArray(), 0);
                break;
            case ParameterDataType.Int16:
                Value = BitConverter.ToInt16(value.ToArray(), 0);
                break;
            case ParameterDataType.UInt32:
                Value = BitConverter.ToUInt32(value.ToArray(), 0);
                break;
            case ParameterDataType.Int32:
                Value = BitConverter.ToInt32(value.ToArray(), 0);
                break;
            case ParameterDataType.UInt64:
                Value = BitConverter.ToUInt64(value.ToArray(), 0);
                break;
            case ParameterDataType.Int64:
                Value = BitConverter.ToInt64(value.ToArray(), 0);
                break;
            case ParameterDataType.Float:
                Value = BitConverter.ToSingle(value.ToArray(), 0);
                break;
            case ParameterDataType.Byte:
                Value = value.Length == 0 ? 0 : value[0];
                break;
        }

        NotifyPropertyChanged(nameof(Value));
    }

    public string GetStringValue()
    {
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
        Value = (double?)value ?? 0;
    }

    public override byte[] GetBytesFromValue()
    {
        switch (DataType)
        {
            case ParameterDataType.UInt16:
                return BitConverter.GetBytes((ushort)Value);
            case ParameterDataType.Int16:
                return BitConverter.GetBytes((short)Value);
            case ParameterDataType.UInt32:
                return BitConverter.GetBytes((uint)Value);
            case ParameterDataType.Int32:
                return BitConverter.GetBytes((int)Value);
            case ParameterDataType.UInt64:
                return BitConverter.GetBytes((ulong)Value);
            case ParameterDataType.Int64:
                return BitConverter.GetBytes((long)Value);
            case ParameterDataType.Float:
                return BitConverter.GetBytes((float)Value);
            case ParameterDataType.Byte:
                return new[] { (byte)Value };
            default:
                return BitConverter.GetBytes((short)(byte)Value);
        }
    }
}
