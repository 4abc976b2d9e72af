using System.Threading;
using System.Threading.Tasks;

namespace LanriRen.WindowsDesktop.App;

/// <summary>
/// The running application, as a service.
/// </summary>
public interface IAppService
{
    /// <summary>
    /// Tries to close the application; every <see cref="IAppObserver"/> may refuse.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns><see langword="true"/> if the application is closed; otherwise <see langword="false"/>.</returns>
    Task<bool> TryCloseAsync(CancellationToken cancellationToken = default);
}
