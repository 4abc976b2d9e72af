/*
 * Collects one deferred registration callback per serial service role and applies them all to an
 * IServiceCollection when ConfigureServices runs. Each With method overwrites the callback in its
 * slot, so the last call for a role wins. Socket managers are set by both WithSerialPort and
 * WithSocketManager, and message processors by both WithMessageProcessor and
 * WithMessageProcessorFactory. At apply time, unset slots fall back to default implementations,
 * except the socket manager and message processor, which must be set. Every registration goes
 * through TryAdd, so a service already present in the collection is kept.
 */
namespace LanriRen.Serial;

using Devices;
using Devices.Implementation;
using Messaging;
using Messaging.Implementation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Sockets;
using Sockets.Implementation.SerialPort;
using Telegrams;
using Telegrams.Implementation;

public class SerialServicesBuilder {
	/// <summary>
	/// A null slot means the default registration is used, or for the socket manager and message
	/// processor, that ConfigureServices throws.
	/// </summary>
	private Action<IServiceCollection>? _configureDeviceManager;
	private Action<IServiceCollection>? _configureSocketManager;
	private Action<IServiceCollection>? _configureMessageProcessor;
	private Action<IServiceCollection>? _configureTelegramService;
	private Action<IServiceCollection>? _configureTelegramServiceWorker;

	public SerialServicesBuilder WithDeviceManager<TDeviceManager>()
		where TDeviceManager : SerialDeviceManager {
		// TryAddSingleton does nothing if an ISerialDeviceManager was already registered in the
		// collection before this builder is applied.
		this._configureDeviceManager = s
			=> s.TryAddSingleton<ISerialDeviceManager, TDeviceManager>();

		return this;
	}

	/// <summary>
	/// The delegate is applied to the options instance through OptionsBuilder.Configure when the
	/// options are first resolved.
	/// </summary>
	public SerialServicesBuilder WithSerialPort<TOptions>(Action<TOptions> configure)
		where TOptions : SerialPortSocketOptions
		=> this.WithSerialPort<TOptions>(b => b.Configure(configure));

	/// <summary>
	/// Binds the options from the given configuration section; configureBinder adjusts how the
	/// binder treats properties.
	/// </summary>
	public SerialServicesBuilder WithSerialPort<TOptions>(IConfiguration config,
		Action<BinderOptions>? configureBinder = null)
		where TOptions : SerialPortSocketOptions
		=> this.WithSerialPort<TOptions>(b => b.Bind(config, configureBinder));

	/// <summary>
	/// Uses the stock SerialPortSocketManager for TOptions as the socket manager.
	/// </summary>
	public SerialServicesBuilder WithSerialPort<TOptions>(
		Action<OptionsBuilder<TOptions>>? configure)
		where TOptions : SerialPortSocketOptions
		=> this.WithSerialPort<SerialPortSocketManager<TOptions>, TOptions>(configure);

	public SerialServicesBuilder
		WithSerialPort<TSocketManager, TOptions>(Action<OptionsBuilder<TOptions>>? configure)
		where TSocketManager : SerialPortSocketManager<TOptions>
		where TOptions : SerialPortSocketOptions {
		this._configureSocketManager = services => {
			// AddOptions runs even when configure is null, so TOptions is resolvable with default
			// values.
			var builder = services.AddOptions<TOptions>();
			configure?.Invoke(builder);
			services.TryAddSingleton<ISerialSocketManager, TSocketManager>();
		};

		return this;
	}

	/// <summary>
	/// Shares the slot with WithSerialPort, so calling one discards what the other set; this form
	/// registers no options.
	/// </summary>
	public SerialServicesBuilder WithSocketManager<TSocketManager>()
		where TSocketManager : SerialSocketManagerBase {
		this._configureSocketManager = s
			=> s.TryAddSingleton<ISerialSocketManager, TSocketManager>();

		return this;
	}

	public SerialServicesBuilder WithMessageProcessor<TMessageProcessor>()
		where TMessageProcessor : class, ISerialMessageProcessor {
		// The processor type is wrapped in a generic factory registered as transient, so each
		// resolution yields a new factory.
		this._configureMessageProcessor = s
			=> s.TryAddTransient<ISerialMessageProcessorFactory,
				SerialMessageProcessorFactory<TMessageProcessor>>();

		return this;
	}

	public SerialServicesBuilder
		WithMessageProcessorFactory<TMessageProcessorFactory>()
		where TMessageProcessorFactory : class, ISerialMessageProcessorFactory {
		this._configureMessageProcessor = s
			=> s.TryAddTransient<ISerialMessageProcessorFactory, TMessageProcessorFactory>();

		return this;
	}

	/// <summary>
	/// Wraps the service type in the generic factory and stores it in the same slot as
	/// WithTelegramServiceFactory.
	/// </summary>
	public SerialServicesBuilder WithTelegramService<TTelegramService>()
		where TTelegramService : SerialTelegramService
		=> this.WithTelegramServiceFactory<SerialTelegramServiceFactory<TTelegramService>>();

	public SerialServicesBuilder WithTelegramServiceFactory<TTelegramServiceFactory>()
		where TTelegramServiceFactory : SerialTelegramServiceFactory {
		this._configureTelegramService = s
			=> s.TryAddSingleton<ISerialTelegramServiceFactory, TTelegramServiceFactory>();

		return this;
	}

	public SerialServicesBuilder WithTelegramServiceWorker<TTelegramServiceWorker>()
		where TTelegramServiceWorker : SerialTelegramServiceWorker {
		// Registered under the concrete base class rather than an interface, so it can be injected
		// into the telegram service Args.
		this._configureTelegramServiceWorker = s
			=> s.TryAddSingleton<SerialTelegramServiceWorker, TTelegramServiceWorker>();

		return this;
	}

	internal void ConfigureServices(IServiceCollection services) {
		// The throw expressions run while the array is being built, so a missing socket manager or
		// message processor throws before any callback touches the collection.
		Action<IServiceCollection>[] configure = {
			this._configureDeviceManager ??
			(s => s.TryAddSingleton<ISerialDeviceManager, SerialDeviceManager>()),
			this._configureSocketManager ?? throw new
				InvalidOperationException("No socket manager was configured"),
			this._configureMessageProcessor ?? throw new
				InvalidOperationException("No message processor was configured"),
			this._configureTelegramService ??
			(s => s.TryAddSingleton<ISerialTelegramServiceFactory,
				SerialTelegramServiceFactory<SerialTelegramService>>()),
			this._configureTelegramServiceWorker ??
			(s => s.TryAddSingleton<SerialTelegramServiceWorker>())
		};

		// Callbacks run in role order: device manager, socket manager, message processor, telegram
		// service, worker.
		foreach (var c in configure) {
			c(services);
		}

		// Resolves an implicitly registered worker instance,
		// in addition to an explicitly registered instance.
		services.TryAddTransient<ISerialTelegramServiceWorkerStatus>
		(x => x.GetRequiredService<SerialTelegramServiceWorker>());

		// Allows the worker to inject the arguments for the
		// telegram service factory and the serial device.
		services.TryAddTransient<SerialTelegramService.Args>();
		// Transient registrations let DI construct these Args objects, with any extra argument
		// such as a socket supplied by the caller.
		services.TryAddTransient<SerialDevice.Args>();
		services.TryAddTransient<SerialDeviceManager.Args>();
	}
}
