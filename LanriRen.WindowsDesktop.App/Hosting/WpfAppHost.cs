using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace LanriRen.WindowsDesktop.App.Hosting;

/// <summary>
/// Wraps the inner generic host and exposes its core services. Every member reads state that stays
/// null until SetHost runs, so the instance is usable only after WpfAppHostBuilder.Build returns
/// it.
/// </summary>
public sealed class WpfAppHost : IHost
{
	#region Static methods
	
	/// <summary>
    /// Creates a new <see cref="WpfAppHost"/> based on <typeparamref name="TStartup"/> instance.
    /// </summary>
    /// <typeparam name="TStartup">The <see cref="Type"/> of startup.</typeparam>
	public static WpfAppHost BuildWithStartup<TStartup, TContainerBuilder>(IServiceProviderFactory<TContainerBuilder> serviceProviderFactory, TStartup startup)
		where TStartup : IStartup<TContainerBuilder>
	{
		// Builder without command line args.
		var builder = CreateBuilder()
			.WithStartup(serviceProviderFactory, startup);
		return builder.Build();
	}
	
	/// <summary>
    /// Creates a new <see cref="WpfAppHost"/> based on <typeparamref name="TStartup"/> instance.
    /// </summary>
    /// <param name="args">The command line args.</param>
    /// <typeparam name="TStartup">The <see cref="Type"/> of startup.</typeparam>
	public static WpfAppHost BuildWithStartup<TStartup, TContainerBuilder>(string[] args, IServiceProviderFactory<TContainerBuilder> serviceProviderFactory, TStartup startup)
		where TStartup : IStartup<TContainerBuilder>
	{
		var builder = CreateBuilder(args)
			.WithStartup(serviceProviderFactory, startup);
		return builder.Build();
	}

	/// <summary>
	/// Create and return a pre-configured <see cref="WpfAppHostBuilder"/>. Doesn't build the host, the consumer
	/// is supposed to build the host from the builder.
	/// </summary>
	/// <returns>The pre-configured <see cref="WpfAppHostBuilder"/>.</returns>
	public static WpfAppHostBuilder CreateBuilder()
	{
		return new WpfAppHostBuilder();
	}

	/// <summary>
	/// Create and return a pre-configured <see cref="WpfAppHostBuilder"/> using commandLine (used for configuring
	/// the config-stack). Doesn't build the host, the consumer is supposed to build the host from
	/// the builder.
	/// </summary>
	/// <returns>The pre-configured <see cref="WpfAppHostBuilder"/>.</returns>
	public static WpfAppHostBuilder CreateBuilder(string[] args)
	{
		return new WpfAppHostBuilder(args);
	}

	#endregion

	/// <summary>
	/// Assigned once in SetHost during Build.
	/// </summary>
	private IHost _host = null!;

	/// <summary>
	/// The programs configured services.
	/// </summary>
	public IServiceProvider Services { get; private set; } = null!;

	/// <summary>
	/// The programs configured configuration.
	/// </summary>
	public IConfiguration Configuration { get; private set; } = null!;

	/// <summary>
	/// The programs hosting environment.
	/// </summary>
	public IHostEnvironment Environment { get; private set; } = null!;

	/// <summary>
	/// The applications lifetime wrapper.
	/// </summary>
	public IHostApplicationLifetime Lifetime { get; private set; } = null!;

	public Microsoft.Extensions.Logging.ILogger Logger { get; private set; } = null!;

	internal WpfAppHost()
	{
	}

	/// <summary>
	/// Must run before any other member is used. Services, Configuration, Environment, Lifetime and
	/// Logger are resolved once here from the built container and are not refreshed afterwards.
	/// </summary>
	internal void SetHost(IHost host)
	{
		_host = host;
		Services = _host.Services;
		Configuration = _host.Services.GetRequiredService<IConfiguration>();
		Environment = _host.Services.GetRequiredService<IHostEnvironment>();
		Lifetime = _host.Services.GetRequiredService<IHostApplicationLifetime>();
		// The logger category is the host's application name, so Environment has to be assigned
		// above this line.
		Logger = host.Services.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>().CreateLogger(Environment.ApplicationName);
	}

	/// <summary>
	/// ConfigureAwait(false) lets the continuation run off the WPF dispatcher context, so awaiting
	/// this from the UI thread does not need that thread to be free.
	/// </summary>
	public async Task StartAsync(CancellationToken cancellationToken = default)
	{
		await _host.StartAsync(cancellationToken)
			.ConfigureAwait(false);
	}

	public async Task StopAsync(CancellationToken cancellationToken = default)
	{
		await _host.StopAsync(cancellationToken)
			.ConfigureAwait(false);
	}

	public void Dispose()
	{
		_host.Dispose();
	}
}
