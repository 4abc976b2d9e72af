using ElbeLix.EvalKit.Presentation.Common.Models;

namespace ElbeLix.EvalKit.Serial.Data.Parameters;

/// <summary>
/// A choice among texts (e.g. catalog ids), held by the software only.
/// </summary>
public class StringValueDropdownParameter : BaseParameter<string?>
{
    public bool IsTranslated { get; set; } = true;
    public Dictionary<string, List<TranslationModel>> TranslatedValidValues { get; set; } = new();
    public Dictionary<string, string> UntranslatedValidValues { get; set; } = new();
    /// <summary>
    /// Rebuilt on every read, so the texts follow a change of language.
    /// </summary>
    public Dictionary<string, string> ValidValues =>
        IsTranslated
            ? TranslatedValidValues.ToDictionary(x => x.Key, x => Translate(x.Value))
            : UntranslatedValidValues;

    /// <summary>
    /// Gets the text of the current value.
    /// </summary>
    public string? CurrentValueText => ValidValues.TryGetValue(Value ?? "", out var text) ? text : null;

    /// <summary>
    /// Sets the value; also tells that the valid values may have changed.
    /// </summary>
    public override void SetValue(object value)
    {
        Value = value?.ToString();
        // Raised in addition to the Value notification, so views bound to ValidValues re-read the
        // list.
        NotifyPropertyChanged(nameof(ValidValues));
    }
}
