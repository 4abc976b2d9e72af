/*
 * Produces a one-way binding to LocalizationContext.Service whose converter turns the key into a
 * localized value, and the binding updates whenever Service is replaced. The key comes either from
 * Key as plain text or from an {x:Static} extension captured through XamlSetMarkupExtension. Only
 * the static form is looked up. A plain Key, a missing service or a null lookup yields placeholder
 * text such as __en-US_Title__.
 */
#nullable enable

using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;
using LanriRen.WindowsDesktop.App.Localization;

namespace LanriRen.WindowsDesktop.App.View.Localization;

[MarkupExtensionReturnType(typeof(BindingExpression))]
[XamlSetMarkupExtension(nameof(ReceiveMarkupExtension))]
public sealed class LocalizeExtension :
    MarkupExtension
{
    public string? Key { get; set; }
    public string? StringFormat { get; set; }

    /// <summary>
    /// A captured StaticExtension takes precedence over Key. StringFormat is passed to the Binding,
    /// which formats the converter's result.
    /// </summary>
    public override object ProvideValue(
        IServiceProvider serviceProvider)
        => new Binding
        {
            Mode = BindingMode.OneWay,
            Source = LocalizationContext.Instance,
            Path = new("(0)", LocalizationContext.ServiceProperty),
            Converter = LocalizeConverter.Instance,
            ConverterParameter =
                (object?)_keyExtension ??
                Key,
            StringFormat = StringFormat,
        }.ProvideValue(serviceProvider);



    /// <summary>
    /// XAML calls this when a markup extension is assigned to one of this extension's properties,
    /// for example Key="{x:Static res:Strings.Title}". Keeping the StaticExtension itself preserves
    /// its MemberType and Member for the lookup.
    /// </summary>
    private static void ReceiveMarkupExtension(
        object sender,
        XamlSetMarkupExtensionEventArgs e)
    {
        if (sender is LocalizeExtension localize)
        {
            if (e.Value is StaticExtension extension)
                localize._keyExtension = extension;
        }
    }
    private StaticExtension? _keyExtension;

    private sealed class LocalizeConverter :
        IValueConverter
    {
        public static LocalizeConverter Instance { get; } = new();

        public object ConvertBack(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture)
            => throw new NotSupportedException();

        public object Convert(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture)
        {
            // No service yet gives the culture-less placeholder __key__.
            if (value is not ILocalizationService service)
                return GetDefaultText(null, parameter);

            // A plain string key is never looked up and always shows placeholder text.
            if (parameter is not StaticExtension staticExtension)
                return GetDefaultText(service, parameter);

            // Looks up MemberType.Member through the service. If the result is null, the
            // placeholder with the culture name is returned instead.
            return
                service.GetValue(
                    resourcesType: staticExtension.MemberType,
                    key: staticExtension.Member)
                ?? GetDefaultText(service, parameter);

        }
        /// <summary>
        /// The name comes from the static member or the string key. For example, Title under en-US
        /// gives __en-US_Title__, and with no service it gives __Title__.
        /// </summary>
        private static string GetDefaultText(
            ILocalizationService? service,
            object? parameter)
        {
            var keyName =
                parameter is StaticExtension staticExtension
                    ? staticExtension.Member
                    : parameter as string;

            return
                service is null
                    ? $"__{keyName}__"
                    : $"__{service.CurrentCulture.Name}_{keyName}__";
        }
    }
}
