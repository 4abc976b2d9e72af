/*
 * Registers the business-layer services with the dependency-injection container. Singletons share
 * one instance across the application, while transient services such as the CSV, settings and
 * firmware-update services are built anew on each request. Every service receives its context
 * through ServiceBase.Args, so all of them read and write the same ServiceContext.
 */
using ElbeLix.EvalKit.Business.Context;
using ElbeLix.EvalKit.Business.Services;
using ElbeLix.EvalKit.Business.Services.Device;
using ElbeLix.EvalKit.Business.Services.Device.Interfaces;
using ElbeLix.EvalKit.Business.Services.ProjectSettings;
using ElbeLix.EvalKit.Business.Services.Update;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ElbeLix.EvalKit.Business
{
    public static class ServiceCollectionExtensions
    {
        public static void AddBusiness(this IServiceCollection services, IConfiguration config)
        {
            services.AddSingleton<ServiceContext>();
            // IServiceContext is resolved from the concrete ServiceContext registration, so both
            // types hand out one shared instance rather than two separate singletons.
            services.AddSingleton<IServiceContext>(s => s.GetRequiredService<ServiceContext>());
            // Args is transient, but each new Args wraps the singleton context.
            services.AddTransient<ServiceBase.Args>();
            services.AddSingleton<IOscilloscopeService, OscilloscopeService>();
            services.AddSingleton<IDeviceService, DeviceService>();
            services.AddSingleton<IDevicePollService, DevicePollService>();
            services.AddTransient<ICatalogFileService, CatalogFileService>();
            services.AddTransient<ICalculationValuesService, CalculationValuesService>();
            services.AddSingleton<IProjectSettingsService, ProjectSettingsService>();
            services.AddSingleton<IDeviceConnectionService, DeviceConnectionService>();
            services.AddTransient<ICsvService, CsvService>();
            services.AddTransient<IUserSettingsService, UserSettingsService>();
            services.AddTransient<IFirmwareUpdateService, FirmwareUpdateService>();
            services.AddSingleton<IUpdateService, UpdateService>();
        }
    }
}
