namespace LanriRen.WindowsDesktop.App;

/// <summary>
/// A part of the application that brings its own views, view-models and services.
/// </summary>
public interface IPresentationArea
{
    /// <summary>
    /// Adds the views, resources and services of the area.
    /// </summary>
    /// <param name="builder">The builder to configure.</param>
    void Configure(PresentationAreaBuilder builder);
}
