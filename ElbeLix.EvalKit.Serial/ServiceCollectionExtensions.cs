using ElbeLix.EvalKit.Serial.Core;
using LanriRen.Serial;
using LanriRen.Serial.Devices;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

using System.IO.Ports;

namespace ElbeLix.EvalKit.Serial;

/// <summary>
/// Provides extension methods for adding device management services to an <see cref="IServiceCollection"/>.
/// </summary>
public static class ServiceCollectionExtensions
{
	/// <summary>
	/// Adds EvalKit device services to the specified <see cref="IServiceCollection"/>.
	/// </summary>
	/// <param name="services">The service collection to add services to.</param>
	/// <returns>The updated service collection.</returns>
	public static IServiceCollection AddEvalKitDevices(this IServiceCollection services)
	{
		// Shares the one ISerialDeviceManager singleton, so the registered device manager must
		// implement IEvalKitDeviceManager. TryAdd keeps any earlier registration.
		services.TryAddSingleton<IEvalKitDeviceManager>(sp => (IEvalKitDeviceManager)sp.GetRequiredService<ISerialDeviceManager>());

		return services.AddSerialDevices(
			b =>
			{
				b.WithDeviceManager<EvalKitDeviceManager>()
					.WithMessageProcessor<EvalKitMessageProcessor>()
					.WithTelegramService<EvalKitTelegramService>()
					.WithSerialPort<EvalKitSocketManager, EvalKitSocketOptions>(
						ob =>
						{
							ob.Configure(o =>
							{
								// 9600 baud, 8N1. DataReceived fires once 5 bytes are waiting. The
								// 500 ms ReadTimeout also bounds EvalKitReadRequest's wait for a
								// full reply.
								o.BaudRate = 9600;
								o.Parity = Parity.None;
								o.DataBits = 8;
								o.StopBits = StopBits.One;
								o.ReceivedBytesThreshold = 5;
								o.ReadTimeout = 500;
								o.WriteTimeout = 500;
							});
						}
					);
			}
		);
	}
}
