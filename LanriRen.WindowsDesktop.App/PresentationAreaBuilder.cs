using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;

namespace LanriRen.WindowsDesktop.App;

/// <summary>
/// Used to configure the available views and resources of a WPF application.
/// </summary>
public sealed class PresentationAreaBuilder
{
    /// <summary>
    /// The service collection used by the builder.
    /// </summary>
    public IServiceCollection Services { get; }

    /// <summary>
    /// Mergers run in the order they were added. In WPF, a later entry in MergedDictionaries wins a
    /// key lookup over an earlier one.
    /// </summary>
    private readonly List<IResourceDictionaryMerger> _mergers = new List<IResourceDictionaryMerger>();

    /// <summary>
    /// Initializes a new instance of the <see cref="PresentationAreaBuilder"/> class.
    /// </summary>
    /// <param name="services">The service collection used by the builder.</param>
    public PresentationAreaBuilder(IServiceCollection services)
    {
        Services = services;
    }

    /// <summary>
    /// Nothing reaches the application resources until this runs. A second call adds every data
    /// template again, and ResourceDictionary.Add throws on the duplicate DataTemplateKey.
    /// </summary>
    internal void ApplyViews(Application application)
    {
        foreach (var merger in _mergers)
        {
            merger.Merge(application.Resources);
        }
    }

    /// <summary>
    /// Adds a auto-generated <see cref="DataTemplate"/> that maps a view-model type to a view type.
    /// This method should be perferred over the <see cref="AddResources(ResourceDictionary)"/> method,
    /// since it does not require all WPF application resources to be available when application is created.
    /// </summary>
    /// <typeparam name="TView">The view to use.</typeparam>
    /// <typeparam name="TViewModel">The view-model to use.</typeparam>
    /// <returns>The current instance.</returns>
    public PresentationAreaBuilder AddView<TView, TViewModel>()
    {
        _mergers.Add(new DynamicDataTemplateMerger<TView, TViewModel>());
        return this;
    }

    /// <summary>
    /// Merges another <see cref="ResourceDictionary"/> found in the specified <typeparamref name="TMarker"/> assembly.
    /// </summary>
    /// <typeparam name="TMarker">The marker type for the assembly to use.</typeparam>
    /// <param name="uri">The relative URI containing the additional resource dictionaries.</param>
    /// <returns>The current instance.</returns>
    public PresentationAreaBuilder AddResources<TMarker>(string uri)
    {
        _mergers.Add(new UriResourceDictionaryMerger(typeof(TMarker).Assembly, uri));
        return this;
    }

    /// <summary>
    /// Merges another <see cref="ResourceDictionary"/>.
    /// </summary>
    /// <param name="resourceDictionary">The <see cref="ResourceDictionary"/> to merge.</param>
    /// <returns>The current instance.</returns>
    public PresentationAreaBuilder AddResources(ResourceDictionary resourceDictionary)
    {
        _mergers.Add(new ResourceDictionaryMerger(resourceDictionary));
        return this;
    }

    /// <summary>
    /// Builds the template only when merging, so no view XAML is loaded while the builder is being
    /// configured.
    /// </summary>
    private sealed class DynamicDataTemplateMerger<TView, TViewModel> : IResourceDictionaryMerger
    {
        public void Merge(ResourceDictionary resourceDictionary)
        {
            // Setting DataType is what makes DataTemplateKey identify TViewModel. The factory
            // creates a new TView each time the template is applied.
            var dataTemplate = new DataTemplate { VisualTree = new FrameworkElementFactory(typeof(TView)), DataType = typeof(TViewModel) };
            // Under this key the template applies implicitly wherever a TViewModel is shown. Two
            // AddView calls for the same view-model throw here.
            resourceDictionary.Add(dataTemplate.DataTemplateKey, dataTemplate);
        }
    }

    private sealed class ResourceDictionaryMerger : IResourceDictionaryMerger
    {
        private readonly ResourceDictionary _resourceDictionary;

        public ResourceDictionaryMerger(ResourceDictionary resourceDictionary)
        {
            _resourceDictionary = resourceDictionary;
        }

        public void Merge(ResourceDictionary resourceDictionary)
        {
            // The caller's dictionary instance is merged as it is, so later changes to it show up
            // in the application.
            resourceDictionary.MergedDictionaries.Add(_resourceDictionary);
        }
    }

    private sealed class UriResourceDictionaryMerger : IResourceDictionaryMerger
    {
        private readonly Uri _uri;

        public UriResourceDictionaryMerger(System.Reflection.Assembly assembly, string uri)
        {
            if (!uri.StartsWith('/'))
            {
                uri = '/' + uri;
            }

            _uri = new Uri("pack://application:,,,/" + assembly.GetName().Name + ";component" + uri);
        }

        public void Merge(ResourceDictionary resourceDictionary)
        {
            // Setting Source loads the XAML at this point. A wrong path therefore fails during
            // ApplyViews, not in AddResources.
            var child = new ResourceDictionary() { Source = _uri };
            resourceDictionary.MergedDictionaries.Add(child);
        }
    }

    private interface IResourceDictionaryMerger
    {
        void Merge(ResourceDictionary resourceDictionary);
    }
}
