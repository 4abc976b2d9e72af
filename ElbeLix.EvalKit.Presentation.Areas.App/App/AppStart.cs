using System;
using ElbeLix.EvalKit.Business;
using ElbeLix.EvalKit.Business.Services;
using ElbeLix.EvalKit.Business.Services.Device.Interfaces;
using ElbeLix.EvalKit.Business.Services.ProjectSettings;
using ElbeLix.EvalKit.Business.Services.Update;
using ElbeLix.EvalKit.Serial;
using LanriRen.WindowsDesktop.App;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ElbeLix.EvalKit.App
{
    /// <summary>
    /// The services of the app and the loads at its start (without the WPF host, which adds its own services).
    /// </summary>
    public static class AppStart
    {
        /// <summary>
        /// Called by the host builder, once per start.
        /// </summary>
        public static void ConfigureServices(IServiceCollection services, IConfiguration configuration)
        {
            // The cultures of the texts (TranslationLists), the first is the default.
            services.AddLocalization("en", "de");
            // Device services come before the business services.
            services.AddEvalKitDevices();
            services.AddBusiness(configuration);
        }

        /// <summary>
        /// User settings (and their language), catalogs and updates beside the program, and the default project with the offline device.
        /// </summary>
        public static void Load(IServiceProvider services)
        {
            // Goes first because it also switches the culture, so the later loads run in the saved
            // language.
            services.GetRequiredService<IUserSettingsService>().LoadSettings();
            services.GetRequiredService<ICatalogFileService>().ReadAllCatalogFiles();
            services.GetRequiredService<IUpdateService>().LoadUpdates();
            // Goes last, since the default project and offline device arrive through events the
            // view models already listen to.
            services.GetRequiredService<IProjectSettingsService>().LoadDefaultSettings();
        }
    }
}
