/*
 * Binds one-way to the context's CurrentCulture and converts it to an XmlLanguage, the type of
 * FrameworkElement.Language. This way language-sensitive formatting in the UI follows the selected
 * culture.
 */
#nullable enable

using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace LanriRen.WindowsDesktop.App.View.Localization;

[MarkupExtensionReturnType(typeof(BindingExpression))]
public sealed class CurrentXmlLanguageExtension :
    MarkupExtension
{
    /// <summary>
    /// ConverterCulture is fixed to invariant, and the converter never reads its culture argument.
    /// </summary>
    public override object ProvideValue(
        IServiceProvider serviceProvider)
        => new Binding
        {
            Mode = BindingMode.OneWay,
            Source = LocalizationContext.Instance,
            Converter = CultureInfoToXmlLanguageConverter.Instance,
            ConverterCulture = CultureInfo.InvariantCulture,
            Path = new("(0)", LocalizationContext.CurrentCultureProperty),
        }.ProvideValue(serviceProvider);

    /// <summary>
    /// One-way only: Convert builds the language and ConvertBack throws.
    /// </summary>
    [ValueConversion(typeof(CultureInfo), typeof(XmlLanguage))]
    private class CultureInfoToXmlLanguageConverter : IValueConverter
    {
        public static CultureInfoToXmlLanguageConverter Instance { get; } = new();

        /// <summary>
        /// The language is built from the IETF tag, so the culture ja-JP gives the XmlLanguage
        /// "ja-JP". A null value, or one that is not a CultureInfo, returns Binding.DoNothing and
        /// leaves the target unchanged.
        /// </summary>
        public object Convert(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture)
            => value is CultureInfo cultureInfo
                ? XmlLanguage.GetLanguage(cultureInfo.IetfLanguageTag)
                : Binding.DoNothing;

        public object ConvertBack(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture)
            => throw new NotSupportedException();
    }
}
