/*
 * A boolean parameter with per-language display texts for its true and false states. Each text
 * property picks the first entry whose culture's two-letter language code matches
 * LocalizationManager's current culture; entries with a null culture never match, and no match
 * yields an empty string.
 */
using ElbeLix.EvalKit.Presentation.Common.Models;
using LanriRen.WindowsDesktop.App.Localization;

namespace ElbeLix.EvalKit.Serial.Data.Parameters;

public class BooleanParameter : BaseParameter<bool>
{
    public List<TranslationModel> TrueText { get; set; } = new();
    public List<TranslationModel> FalseText { get; set; } = new();

    public string TranslatedTrueText =>
        TrueText.FirstOrDefault(x => x.Culture?.TwoLetterISOLanguageName == LocalizationManager.Current.CurrentCulture
            .TwoLetterISOLanguageName)?.Translation ?? "";

    public string TranslatedFalseText =>
        FalseText.FirstOrDefault(x => x.Culture?.TwoLetterISOLanguageName == LocalizationManager.Current.CurrentCulture
            .TwoLetterISOLanguageName)?.Translation ?? "";
}
