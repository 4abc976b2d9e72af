using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Versioning;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.CommandLine;
using Microsoft.Extensions.Configuration.EnvironmentVariables;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.Configuration.UserSecrets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using LanriRen.WindowsDesktop.App.ErrorHandling;
using LanriRen.WindowsDesktop.App.Hosting;

namespace LanriRen.WindowsDesktop.App;

public static partial class WpfAppHostBuilderExtensions
{
    /// <summary>
    /// Configures <see cref="WpfAppHostBuilder"/> base on <typeparamref name="TStartup"/> class instance.
    /// </summary>
    /// <param name="builder">The <see cref="WpfAppHostBuilder"/> to configure.</param>
    /// <typeparam name="TStartup">The <see cref="Type"/> of startup.</typeparam>
    /// <returns>The same object that was passed in.</returns>
    public static WpfAppHostBuilder WithStartup<TStartup>(this WpfAppHostBuilder builder)
        where TStartup : IStartup, new()
    {
        // TStartup needs a public parameterless constructor.
        return builder.WithStartup(new TStartup());
    }
    
    /// <summary>
    /// Configures <see cref="WpfAppHostBuilder"/> base on <typeparamref name="TStartup"/> class instance.
    /// </summary>
    /// <param name="builder">The <see cref="WpfAppHostBuilder"/> to configure.</param>
    /// <param name="serviceProviderFactory">An <see cref="IServiceProviderFactory{TContainerBuilder}"/> that'll be use for <see cref="HostBuilder"/></param>
    /// <typeparam name="TStartup">The <see cref="Type"/> of startup.</typeparam>
    /// <typeparam name="TContainerBuilder">The <see cref="Type"/> of container builder.</typeparam>
    /// <returns>The same object that was passed in.</returns>
    public static WpfAppHostBuilder WithStartup<TStartup, TContainerBuilder>(this WpfAppHostBuilder builder, IServiceProviderFactory<TContainerBuilder> serviceProviderFactory)
        where TStartup : IStartup<TContainerBuilder>, new()
    {
        return builder.WithStartup(serviceProviderFactory, new TStartup());
    }
    
    /// <summary>
    /// Configures <see cref="WpfAppHostBuilder"/> base on <typeparamref name="TStartup"/> instance.
    /// </summary>
    /// <param name="builder">The <see cref="WpfAppHostBuilder"/> to configure.</param>
    /// <param name="serviceProviderFactory">An <see cref="IServiceProviderFactory{TContainerBuilder}"/> that'll be use for <see cref="HostBuilder"/></param>
    /// <param name="startup">A starup instance.</param>
    /// <typeparam name="TStartup">The <see cref="Type"/> of startup.</typeparam>
    /// <typeparam name="TContainerBuilder">The <see cref="Type"/> of container builder.</typeparam>
    /// <returns>The same object that was passed in.</returns>
    public static WpfAppHostBuilder WithStartup<TStartup, TContainerBuilder>(this WpfAppHostBuilder builder, IServiceProviderFactory<TContainerBuilder> serviceProviderFactory, TStartup startup)
        where TStartup : IStartup<TContainerBuilder>
    {
        // The startup's base stages are registered first. UseServiceProviderFactory replaces any
        // factory set earlier, and ConfigureContainer receives the builder that this factory
        // creates.
        builder.WithStartup(startup);
        builder.Host.UseServiceProviderFactory(serviceProviderFactory);
        builder.Host.ConfigureContainer<TContainerBuilder>((x, c) => startup.ConfigureContainer(x.HostingEnvironment, x.Configuration, c));
        return builder;
    }

    /// <summary>
    /// Sets the <see cref="HostEnvironment"/> to use.
    /// </summary>
    /// <param name="builder">The <see cref="WpfAppHostBuilder"/> to configure.</param>
    /// <param name="value">The <see cref="T:Microsoft.Extensions.Hosting.Environments" /> to use.</param>
    /// <returns>The same builder.</returns>
    public static WpfAppHostBuilder WithEnvironment(this WpfAppHostBuilder builder, string value)
    {
        // Read lazily by ConfigureDefaults when the host builds, so setting it at any point before
        // Build takes effect. The same applies to ApplicationName and ContentRoot.
        builder.Environment = value;
        return builder;
    }
    
    /// <summary>
    /// Sets the <see cref="ApplicationName"/> to use.
    /// </summary>
    /// <param name="builder">The <see cref="WpfAppHostBuilder"/> to configure.</param>
    /// <param name="value">The application name to use.</param>
    /// <returns>The same builder.</returns>
    public static WpfAppHostBuilder WithApplicationName(this WpfAppHostBuilder builder, string value)
    {
        builder.ApplicationName = value;
        return builder;
    }

    /// <summary>
    /// Sets the <see cref="ContentRoot"/> to use.
    /// </summary>
    /// <param name="builder">The <see cref="WpfAppHostBuilder"/> to configure.</param>
    /// <param name="value">The root directory of the application.</param>
    /// <returns>The same builder.</returns>
    public static WpfAppHostBuilder WithContentRoot(this WpfAppHostBuilder builder, string value)
    {
        builder.ContentRoot = value;
        return builder;
    }
    
    /// <summary>
    /// Registers the default configuration stack and the framework services shared by every
    /// application.
    /// </summary>
    internal static void ConfigureDefaults(this WpfAppHostBuilder hostBuilder, LanriRenApplication application, string[] args)
    {
        var applicationType = application.GetType();
        // The application type must be declared in a namespace. Embedded resource names are
        // resolved relative to it, so appsettings.json is looked up as a resource under that
        // namespace in the application's assembly.
        var embeddedFileProvider = new EmbeddedFileProvider(applicationType.Assembly, applicationType.Namespace!);

        hostBuilder.ConfigureHostConfiguration(builder =>
        {
            // Later sources override earlier ones. The embedded JSON files therefore override
            // command line, environment variables and user secrets, and the machine-named file
            // wins over all of them. Defaults are Production, the entry assembly name or "WpfApp",
            // and the local application data folder.
            builder
                .AddInMemoryCollection(new Dictionary<string, string?>
                {
                    [HostDefaults.EnvironmentKey] = hostBuilder.Environment ?? Environments.Production,
                    [HostDefaults.ApplicationKey] = hostBuilder.ApplicationName ?? Assembly.GetEntryAssembly()?.GetName()?.Name ?? "WpfApp",
                    [HostDefaults.ContentRootKey] = hostBuilder.ContentRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                })
                .AddCommandLine(args)
                .AddEnvironmentVariables()
                .AddUserSecrets(applicationType.Assembly, true, true)
                .AddJsonFile(embeddedFileProvider, "appsettings.json", true, false)
                .AddJsonFile(embeddedFileProvider, "appsettings.0local.json", true, false)
                .AddJsonFile(embeddedFileProvider, $"appsettings.{System.Environment.MachineName}.json", true, false);
        });

        hostBuilder
            .ConfigureAppConfiguration((context, builder) =>
            {
                // The environment name is known only after the host configuration is built. For
                // example, Development loads appsettings.Development.json here, above all host
                // configuration sources.
                builder.AddJsonFile(embeddedFileProvider, $"appsettings.{context.HostingEnvironment.EnvironmentName}.json", true, false);
            })
            .ConfigureServices(services =>
            {
                // The application instance itself serves as IAppService. TryAdd keeps an earlier
                // registration.
                services.TryAddSingleton<IAppService>(application);
                services.AddResourceProvider(application);
                services.AddCurrentViewSynchronizer();
                services.AddErrorVisualizer<MessageBoxErrorVisualizer>();
                services.AddNavigation();
            });
    }
}
