using LanriRen.WindowsDesktop.App.Hosting;

namespace LanriRen.WindowsDesktop.App;

public static partial class WpfAppHostBuilderExtensions
{
    /// <summary>
    /// Configures <see cref="WpfAppHostBuilder"/> base on a <see cref="IStartup"/> instance.
    /// </summary>
    /// <param name="builder">The <see cref="WpfAppHostBuilder"/> to configure.</param>
    /// <param name="startup">A startup instance.</param>
    /// <returns>The same object that was passed in.</returns>
    public static WpfAppHostBuilder WithStartup(this WpfAppHostBuilder builder, IStartup startup)
    {
        // ConfigureOnCreated is called at once. The rest are handed to the builder as callbacks
        // that get the hosting environment and configuration from its context.
        startup.ConfigureOnCreated(builder);
        builder.ConfigureHostConfiguration(startup.ConfigureHostConfiguration);
        builder.ConfigureAppConfiguration((context, configurationBuilder) => startup.ConfigureAppConfiguration(context.HostingEnvironment, context.Configuration, configurationBuilder));
        builder.ConfigureServices((context, services) => startup.ConfigureServices(context.HostingEnvironment, context.Configuration, services));
        return builder;
    }
}
