/*
 * Proxy whose Value follows the main view navigation service's active view model.
 */
using LanriRen.WindowsDesktop.App.Navigation;

namespace LanriRen.WindowsDesktop.App.View.Navigation.Proxies;

internal sealed class ActiveMainViewModelProxy : ActiveViewModelProxyBase<ActiveMainViewModelProxy, IMainViewNavigationService>
{
}
