/*
 * Builds telegram services for a socket. The non-generic base exposes a concrete
 * SerialTelegramService return type and forwards the interface call to it. The generic version
 * asks the service provider to construct Args with the given socket, then the service type itself
 * with those Args.
 */
namespace LanriRen.Serial.Telegrams.Implementation;

using System;
using Microsoft.Extensions.DependencyInjection;
using Sockets;

public abstract class SerialTelegramServiceFactory : ISerialTelegramServiceFactory {
	public abstract SerialTelegramService Create(ISerialSocket socket);

	ISerialTelegramService ISerialTelegramServiceFactory.Create(ISerialSocket socket)
		=> this.Create(socket);
}

public sealed class SerialTelegramServiceFactory<TTelegramService>
	: SerialTelegramServiceFactory
	where TTelegramService : SerialTelegramService {
	private readonly IServiceProvider _serviceProvider;

	public SerialTelegramServiceFactory(IServiceProvider serviceProvider) {
		this._serviceProvider = serviceProvider;
	}

	public override SerialTelegramService Create(ISerialSocket socket) {
		// The socket is passed explicitly; the worker and message processor factory parameters of
		// Args are resolved from the provider.
		var args = ActivatorUtilities.CreateInstance<SerialTelegramService.Args>
			(this._serviceProvider, socket);

		// Args is supplied directly; any further constructor parameters of TTelegramService come
		// from the provider.
		return ActivatorUtilities.CreateInstance<TTelegramService>(this._serviceProvider, args);
	}
}
