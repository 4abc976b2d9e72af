using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ElbeLix.EvalKit.Presentation.Areas.App;
using ElbeLix.EvalKit.Presentation.Areas.App.ViewModels;
using ElbeLix.EvalKit.Presentation.Areas.App.Views;
using LanriRen.WindowsDesktop.App;
using LanriRen.WindowsDesktop.App.Hosting;

namespace ElbeLix.EvalKit.App
{
    /// <summary>
    /// The EvalKit desktop app: the host with the services of the app, the presentation area, and the main window.
    /// </summary>
    public sealed class App : LanriRenApplication
    {
        /// <summary>
        /// WPF needs the UI thread in a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main() => new App().Run();

        protected override void ConfigureAppHost(WpfAppHostBuilder builder)
        {
            // All app services join the host through AppStart.
            builder.ConfigureServices((context, services) => AppStart.ConfigureServices(services, context.Configuration));
        }

        protected override void AddPresentationAreas(ICollection<IPresentationArea> areas)
        {
            areas.Add(new PresentationArea());
        }

        protected override Task LaunchAsync(WpfAppHost host)
        {
            // The view models of the window exist before the loads: they take the default project and the offline device from the events.
            MainWindow = CreateWindow<MainWindow, MainViewModel>();
            // Runs after the window and its view models exist, so their handlers catch the load
            // events. Runs before Show, so the window opens with the loaded data.
            AppStart.Load(host.Services);
            MainWindow.Show();
            return Task.CompletedTask;
        }
    }
}
