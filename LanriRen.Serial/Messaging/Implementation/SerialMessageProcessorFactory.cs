/*
 * Builds a message processor of the chosen type for a given socket, with the socket passed in
 * directly and its other constructor parameters resolved from the service provider.
 */
using System;
using Microsoft.Extensions.DependencyInjection;

namespace LanriRen.Serial.Messaging.Implementation;

internal sealed class SerialMessageProcessorFactory<TMessageProcessor> : ISerialMessageProcessorFactory
    where TMessageProcessor : ISerialMessageProcessor
{
    private readonly IServiceProvider _serviceProvider;

    public SerialMessageProcessorFactory(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public ISerialMessageProcessor Create(Sockets.ISerialSocket socket)
    {
        // Each call constructs a new processor; a constructor parameter the socket cannot fill and
        // the provider cannot resolve makes this call throw.
        return ActivatorUtilities.CreateInstance<TMessageProcessor>(_serviceProvider, socket);
    }
}
