/*
 * Creates a builder, lets the caller configure it, then applies its registrations, throwing
 * InvalidOperationException if no socket manager or message processor was set.
 */
namespace LanriRen.Serial;

using Microsoft.Extensions.DependencyInjection;

public static class ServiceCollectionExtensions {
	public static IServiceCollection AddSerialDevices(this IServiceCollection services,
		Action<SerialServicesBuilder>? configure) {
		var builder = new SerialServicesBuilder();
		configure?.Invoke(builder);
		builder.ConfigureServices(services);

		return services;
	}
}
