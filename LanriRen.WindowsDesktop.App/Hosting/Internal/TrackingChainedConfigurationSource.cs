using Microsoft.Extensions.Configuration;

namespace LanriRen.WindowsDesktop.App.Hosting.Internal;

/// <summary>
/// Chains the builder's <see cref="ConfigurationManager"/> into the host configuration and remembers
/// the provider built for it, so it can be told apart from the host's own providers.
/// </summary>
internal sealed class TrackingChainedConfigurationSource : IConfigurationSource
{
    private readonly ChainedConfigurationSource _chainedConfigurationSource = new();

    public TrackingChainedConfigurationSource(ConfigurationManager configurationManager)
    {
        _chainedConfigurationSource.Configuration = configurationManager;
    }

    /// <summary>
    /// Null until the configuration is built. It is replaced on every Build, so it refers to the
    /// provider built most recently.
    /// </summary>
    public IConfigurationProvider? BuiltProvider { get; set; }

    public IConfigurationProvider Build(IConfigurationBuilder builder)
    {
        BuiltProvider = _chainedConfigurationSource.Build(builder);
        return BuiltProvider;
    }
}
