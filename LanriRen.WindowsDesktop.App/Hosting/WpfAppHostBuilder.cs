/*
 * Collects host setup on an inner HostBuilder and a separate ConfigurationManager, then builds a
 * WpfAppHost around the built host. Build links the two configurations in both directions. The
 * manager's sources are chained into the host's app configuration. Once the host configuration is
 * built, its remaining providers are added back into the manager. The WpfAppHost is created before
 * the host, registered as a singleton, and filled by SetHost after Host.Build has run. Every
 * IHostBuilder method forwards to the inner builder, so its delegates run in the usual HostBuilder
 * order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using LanriRen.WindowsDesktop.App.Hosting.Internal;

namespace LanriRen.WindowsDesktop.App.Hosting;

/// <summary>
/// Builder for <see cref="WpfAppHost"/>.
/// </summary>
public sealed class WpfAppHostBuilder : IHostBuilder
{
	/// <summary>
	/// The <see cref="IHostBuilder"/> used internally.
	/// </summary>
	public IHostBuilder Host { get; }
	
	/// <inheritdoc cref="IConfigurationBuilder" />
	public ConfigurationManager Configuration { get; }
	
	/// <summary>
	/// The <see cref="IHostEnvironment.EnvironmentName"/>.
	/// </summary>
	public string? Environment { get; [param: DisallowNull] set; }
	
	/// <summary>
	/// The <see cref="IHostEnvironment.ApplicationName"/>.
	/// </summary>
	public string? ApplicationName { get; [param: DisallowNull] set; }
	
	/// <summary>
	/// The <see cref="IHostEnvironment.ContentRootPath"/>.
	/// </summary>
	public string? ContentRoot { get; [param: DisallowNull] set; }
	
	/// <summary>
	/// Shared with the inner HostBuilder, so values stored here reach the delegates through
	/// HostBuilderContext.Properties.
	/// </summary>
	public IDictionary<object, object> Properties => Host.Properties;

	internal WpfAppHostBuilder(string[]? args = default)
	{
		Host = new HostBuilder();
		Configuration = new ConfigurationManager();
	}

	/// <summary>
	/// Builds the <see cref="WpfAppHost"/> using <see cref="WpfAppHost"/>.
	/// </summary>
	/// <returns>The built <see cref="WpfAppHost"/>.</returns>
	public WpfAppHost Build()
	{
		// Created empty first so the same instance can be registered in the container; SetHost
		// gives it its inner host after Host.Build.
		var appHost = new WpfAppHost();
		// Wraps the ConfigurationManager so that sources added to Configuration before Build
		// become part of the host's app configuration.
		var chainedConfigSource = new TrackingChainedConfigurationSource(Configuration);
		Host
			.ConfigureAppConfiguration(builder =>
			{
				builder.Add(chainedConfigSource);
				// Builder properties set on Configuration are copied, so app configuration sources
				// see the same values.
				foreach (var property in ((IConfigurationBuilder)Configuration).Properties)
				{
					builder.Properties[property.Key] = property.Value;
				}
			})
			.ConfigureServices((context, services) =>
			{
				// TryAdd means a WpfAppHost or IHost registered by an earlier ConfigureServices
				// delegate is kept instead of this instance.
				services.TryAddSingleton(appHost);
				services.TryAddSingleton<IHost>(appHost);
				
				IConfigurationBuilder configurationBuilder = Configuration;
				var configurationProviders = ((IConfigurationRoot)context.Configuration).Providers;
				// If a later delegate removed the chained source, the manager's own sources no
				// longer feed the host, so they are dropped and the manager mirrors the host
				// providers only.
				if (!configurationProviders.Contains(chainedConfigSource.BuiltProvider))
				{
					configurationBuilder.Sources.Clear();
				}

				foreach (var configurationProvider in configurationProviders)
				{
					// The chained provider was built from Configuration itself, so adding it back
					// would make Configuration read from itself.
					if (configurationProvider != chainedConfigSource.BuiltProvider)
					{
						// Each host provider is added wrapped in
						// IgnoreFirstLoadConfigurationProviderSource rather than added directly.
						configurationBuilder.Add(new IgnoreFirstLoadConfigurationProviderSource(configurationProvider));
					}
				}
			});
		
		// Host.Build runs all queued delegates, including the two above; SetHost then resolves
		// Configuration, Environment, Lifetime and Logger from the built container.
		appHost.SetHost(Host.Build());
		// Initialize all Configurations so their reload token's are build on create and the
		// first change is also captured and triggered
		appHost.Services.GetService<IEnumerable<IConfiguration>>();
		
		return appHost;
    }

    /// <summary>
    /// The interface call returns the same WpfAppHost, so callers through IHostBuilder get the
    /// wrapper, not the inner host.
    /// </summary>
    IHost IHostBuilder.Build() => Build();

    ///<inheritdoc cref="IHostBuilder.ConfigureHostConfiguration(Action{IConfigurationBuilder})" />
	public IHostBuilder ConfigureHostConfiguration(Action<IConfigurationBuilder> configureDelegate) => Host.ConfigureHostConfiguration(configureDelegate);

    ///<inheritdoc cref="IHostBuilder.ConfigureAppConfiguration(Action{HostBuilderContext, IConfigurationBuilder})" />
	public IHostBuilder ConfigureAppConfiguration(Action<HostBuilderContext, IConfigurationBuilder> configureDelegate) => Host.ConfigureAppConfiguration(configureDelegate);

    ///<inheritdoc cref="IHostBuilder.ConfigureServices(Action{HostBuilderContext, IServiceCollection})" />
	public IHostBuilder ConfigureServices(Action<HostBuilderContext, IServiceCollection> configureDelegate) => Host.ConfigureServices(configureDelegate);

    ///<inheritdoc cref="IHostBuilder.UseServiceProviderFactory{TContainerBuilder}(IServiceProviderFactory{TContainerBuilder})" />
	public IHostBuilder UseServiceProviderFactory<TContainerBuilder>(IServiceProviderFactory<TContainerBuilder> factory) => Host.UseServiceProviderFactory(factory);

    ///<inheritdoc cref="IHostBuilder.UseServiceProviderFactory{TContainerBuilder}(Func{HostBuilderContext, IServiceProviderFactory{TContainerBuilder}})" />
	public IHostBuilder UseServiceProviderFactory<TContainerBuilder>(System.Func<HostBuilderContext, IServiceProviderFactory<TContainerBuilder>> factory) => Host.UseServiceProviderFactory(factory);

    ///<inheritdoc cref="IHostBuilder.ConfigureContainer{TContainerBuilder}(Action{HostBuilderContext, TContainerBuilder})" />
	public IHostBuilder ConfigureContainer<TContainerBuilder>(Action<HostBuilderContext, TContainerBuilder> configureDelegate) => Host.ConfigureContainer(configureDelegate);
}
