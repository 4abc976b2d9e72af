/*
 * Wraps a configuration provider so that another configuration builder can share it: the wrapper
 * forwards reads, writes, child keys and reload tokens to the shared provider but drops the first
 * Load call, which the configuration root makes while it is being built.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;

namespace LanriRen.WindowsDesktop.App.Hosting.Internal;

/// <summary>
/// Adds an already loaded provider of the host configuration to another configuration builder:
/// the builder's first <see cref="IConfigurationProvider.Load"/> is skipped, later reloads go through.
/// </summary>
internal sealed class IgnoreFirstLoadConfigurationProviderSource : IConfigurationSource
{
    private readonly IConfigurationProvider _provider;

    public IgnoreFirstLoadConfigurationProviderSource(IConfigurationProvider provider)
    {
        _provider = provider;
    }

    /// <summary>
    /// Each Build makes a fresh wrapper with its own first-load flag, while all wrappers share the
    /// one provider.
    /// </summary>
    public IConfigurationProvider Build(IConfigurationBuilder builder) => new IgnoreFirstLoadConfigurationProvider(_provider);

    private sealed class IgnoreFirstLoadConfigurationProvider : IConfigurationProvider
    {
        private readonly IConfigurationProvider _provider;
        private bool _hasIgnoredFirstLoad;

        public IgnoreFirstLoadConfigurationProvider(IConfigurationProvider provider)
        {
            _provider = provider;
        }

        public void Load()
        {
            if (!_hasIgnoredFirstLoad)
            {
                _hasIgnoredFirstLoad = true;
                return;
            }

            // Later loads, such as reloads, reach the shared provider, so every configuration
            // built on it sees the reloaded values.
            _provider.Load();
        }

        public bool TryGet(string key, out string? value) => _provider.TryGet(key, out value);

        public void Set(string key, string? value) => _provider.Set(key, value);

        public IChangeToken GetReloadToken() => _provider.GetReloadToken();

        public IEnumerable<string> GetChildKeys(IEnumerable<string> earlierKeys, string? parentPath) => _provider.GetChildKeys(earlierKeys, parentPath);
    }
}
