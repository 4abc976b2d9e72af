/*
 * Defines optional startup hooks whose default bodies do nothing, so an implementer overrides only
 * the stages it needs. The generic variant adds a hook that receives the container builder of a
 * custom service provider factory.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace LanriRen.WindowsDesktop.App.Hosting;

public interface IStartup
{
    public void ConfigureOnCreated(WpfAppHostBuilder builder)
    {
    }
    
    public void ConfigureHostConfiguration(IConfigurationBuilder builder)
    {
    }
    public void ConfigureAppConfiguration(IHostEnvironment environment, IConfiguration hostConfiguration, IConfigurationBuilder builder)
    {
    }
    public void ConfigureServices(IHostEnvironment environment, IConfiguration hostConfiguration, IServiceCollection services)
    {
    }
}

public interface IStartup<TContainerBuilder> : IStartup
{
    public void ConfigureContainer(IHostEnvironment environment, IConfiguration hostConfiguration, TContainerBuilder builder)
    {
    }
}
