/*
 * Typed shortcuts over IServiceProvider.GetService for the XAML services a markup extension may
 * ask for. Each returns null when the provider does not offer that service, and throws
 * InvalidCastException if the provider returns an object of another type. Calling one on a null
 * provider throws NullReferenceException, because the method calls GetService on it directly.
 */
using System;
using System.Windows.Markup;
using System.Xaml;

namespace LanriRen.WindowsDesktop.App.View;

public static class MarkupServiceProviderExtensions
{
    public static IXamlTypeResolver GetXamlTypeResolver(this IServiceProvider services) => (IXamlTypeResolver)services.GetService(typeof(IXamlTypeResolver));

    public static IUriContext GetUriContext(this IServiceProvider services) => (IUriContext)services.GetService(typeof(IUriContext));

    public static IAmbientProvider GetAmbientProvider(this IServiceProvider services) => (IAmbientProvider)services.GetService(typeof(IAmbientProvider));

    public static IXamlSchemaContextProvider GetXamlSchemaContextProvider(this IServiceProvider services) => (IXamlSchemaContextProvider)services.GetService(typeof(IXamlSchemaContextProvider));

    /// <summary>
    /// ActiveViewModelExtensionBase uses this, with GetProvideValueTarget as fallback, to find the
    /// element it binds for.
    /// </summary>
    public static IRootObjectProvider GetRootObjectProvider(this IServiceProvider services) => (IRootObjectProvider)services.GetService(typeof(IRootObjectProvider));

    public static IXamlNamespaceResolver GetXamlNamespaceResolver(this IServiceProvider services) => (IXamlNamespaceResolver)services.GetService(typeof(IXamlNamespaceResolver));

    public static IProvideValueTarget GetProvideValueTarget(this IServiceProvider services) => (IProvideValueTarget)services.GetService(typeof(IProvideValueTarget));

    public static IXamlNameResolver GetXamlNameResolver(this IServiceProvider services) => (IXamlNameResolver)services.GetService(typeof(IXamlNameResolver));

    public static IDestinationTypeProvider GetDestinationTypeProvider(this IServiceProvider services) => (IDestinationTypeProvider)services.GetService(typeof(IDestinationTypeProvider));

    public static IXamlLineInfo GetXamlLineInfo(this IServiceProvider services) => (IXamlLineInfo)services.GetService(typeof(IXamlLineInfo));
}
