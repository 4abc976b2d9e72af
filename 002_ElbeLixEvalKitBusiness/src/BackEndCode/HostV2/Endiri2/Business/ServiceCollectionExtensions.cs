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
            services.AddSingleton<IServiceContext>(s => s.GetRequiredService<ServiceContext>());
            services.AddTransient<ServiceBase.Args>();
            services.AddTransient<IOscilloscopeService, OscilloscopeService>();
            services.AddTransient<IDeviceService, DeviceService>();
            services.AddTransient<IDevicePollService, DevicePollService>();
            services.AddTransient<ICatalogFileService, CatalogFileService>();
            services.AddTransient<ICalculationValuesService, CalculationValuesService>();
            services.AddTransient<IProjectSettingsService, ProjectSettingsService>();
            services.AddTransient<IDeviceConnectionService, DeviceConnectionService>();
            services.AddTransient<ICsvService, CsvService>();
            services.AddTransient<IUserSettingsService, UserSettingsService>();
            services.AddTransient<IFirmwareUpdateService, FirmwareUpdateService>();
            services.AddTransient<IUpdateService, UpdateService>();
        }
    }
}
