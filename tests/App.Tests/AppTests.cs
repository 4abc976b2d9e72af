using ElbeLix.EvalKit.App;
using ElbeLix.EvalKit.Business.Services.Device.Interfaces;
using ElbeLix.EvalKit.Business.Services.ProjectSettings;
using ElbeLix.EvalKit.Presentation.Areas.App.ViewModels;
using ElbeLix.EvalKit.Presentation.Areas.App.ViewModels.Dialogs;
using LanriRen.WindowsDesktop.App;
using LanriRen.WindowsDesktop.App.ErrorHandling;
using LanriRen.WindowsDesktop.App.Services;
using Microsoft.Extensions.DependencyInjection;

namespace App.Tests
{
    public class AppTests
    {
        [Fact]
        public async Task Start_creates_the_view_models_with_their_services_and_the_loads_show_the_offline_device()
        {
            await using var kit = new EvalKit();
            // The view models of PresentationArea and the main window. Left out: OscilloscopeViewModel, whose constructor
            // takes WPF brushes and a RelayCommand<MouseWheelEventArgs>.
            var types = new[]
            {
                typeof(MainViewModel), typeof(SampleViewModel), typeof(RibbonViewModel), typeof(StatusbarViewModel), typeof(BoardViewModel),
                typeof(DeviceConnectDialogViewModel), typeof(MessageDialogViewModel), typeof(LicenseDialogViewModel),
                typeof(IncompatibleHardwareDialogViewModel), typeof(FwUpdateErrorDialogViewModel), typeof(LoadingDialogViewModel),
                typeof(RenameParameterGroupDialogViewModel), typeof(EnterFormulaDialogViewModel), typeof(ConfirmationDialogViewModel),
                typeof(UserSettingsDialogViewModel),
            };
            var viewModels = types.Select(x => ActivatorUtilities.CreateInstance(kit.Services, x)).ToList();

            AppStart.Load(kit.Services);

            var board = viewModels.OfType<BoardViewModel>().Single();
            Assert.False(board.SelectedDevice.IsCommunicative);
            Assert.NotEmpty(board.ParameterGroups);
            Assert.Equal("none", viewModels.OfType<StatusbarViewModel>().Single().ConnectedToPort);
            Assert.False(kit.Get<IProjectSettingsService>().HasUnsavedChanges);
            // Beside the program: the manual (Ribbon) and the copyright information (licence dialog) they open.
            Assert.All(new[] { "Manual.pdf", "Copyright information for eNDIRi2.pdf" }, x => Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "doc", x))));
        }

        [Fact]
        public async Task Closing_with_unsaved_changes_asks_Cancel_keeps_the_app_open_and_No_closes_it_without_saving()
        {
            await using var kit = new EvalKit();
            IAppObserver main = kit.Create<MainViewModel>();
            var project = kit.Get<IProjectSettingsService>();
            project.HasUnsavedChanges = true;

            var closing = main.OnClosingAsync(AppClosingReason.WindowClosing);
            await kit.Dialog<ConfirmationDialogViewModel>().CancelCommand.ExecuteAsync(null);
            Assert.False(await closing);

            closing = main.OnClosingAsync(AppClosingReason.WindowClosing);
            await kit.Dialog<ConfirmationDialogViewModel>().NoCommand.ExecuteAsync(null);
            Assert.True(await closing);
            Assert.True(project.HasUnsavedChanges);
        }

        [Fact]
        public async Task Renaming_a_group_on_the_board_through_its_dialog_names_the_group_and_leaves_unsaved_changes()
        {
            await using var kit = new EvalKit();
            var board = kit.Create<BoardViewModel>();
            AppStart.Load(kit.Services);
            var group = board.ParameterGroups.First();

            var renaming = board.RenameParameterGroupCommand.ExecuteAsync(group);
            var dialog = kit.Dialog<RenameParameterGroupDialogViewModel>();
            dialog.NewName = "Bench";
            await dialog.SaveCommand.ExecuteAsync(null);
            await renaming;

            Assert.Equal("Bench", group.Name);
            Assert.True(kit.Get<IProjectSettingsService>().HasUnsavedChanges);
        }

        [Fact]
        public async Task The_status_bar_shows_the_port_modules_and_voltage_of_the_connected_device_and_the_core_board_error_toggles()
        {
            await using var kit = new EvalKit(101);
            var statusbar = kit.Create<StatusbarViewModel>();
            var ribbon = kit.Create<RibbonViewModel>();
            AppStart.Load(kit.Services);
            Assert.Equal("", statusbar.EmitterSymbol);

            await kit.Get<IDeviceConnectionService>().ConnectToDeviceAsync(kit.Board.PortName);

            Assert.True(statusbar.IsConnected);
            Assert.Equal(kit.Board.PortName, statusbar.ConnectedToPort);
            Assert.True(statusbar.HasCoreBoard);
            Assert.Equal(new[] { "✓", "✓" }, new[] { statusbar.EmitterSymbol, statusbar.DetectorSymbol });
            Assert.StartsWith("12", statusbar.SuppliedVoltage);

            var coreBoardError = kit.Get<IDeviceConnectionService>().ConnectedDevice.Parameters.Single(x => x.Name == "Fehlermeldungen");
            ribbon.CoreBoardErrorCommand.Execute(null);
            Assert.Equal("Ein Fehler ist aufgetreten.", coreBoardError.GetValue());
            ribbon.CoreBoardErrorCommand.Execute(null);
            Assert.Null(coreBoardError.GetValue());
        }

        [Fact]
        public void The_error_of_a_task_observed_without_owner_is_shown_though_another_task_is_observed_while_it_runs()
        {
            // The app's view synchronizer on this thread, which the run holds as the main thread while it waits.
            var viewSynchronizer = new ServiceCollection().AddCurrentViewSynchronizer().BuildServiceProvider().GetRequiredService<IViewSynchronizer>();
            using var errors = new ShownErrors(viewSynchronizer);
            viewSynchronizer.Run<object>(async () =>
            {
                var running = new TaskCompletionSource();
                errors.ObserveTask(null, running.Task, false);
                errors.ObserveTask(null, Task.CompletedTask, false);

                running.SetException(new IOException("port gone"));
                Assert.IsType<IOException>(await errors.Shown.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            });
        }

        /// <summary>Takes the first error shown, where the app shows a message box.</summary>
        sealed class ShownErrors(IViewSynchronizer viewSynchronizer) : ErrorVisualizerBase(viewSynchronizer)
        {
            public readonly TaskCompletionSource<Exception> Shown = new(TaskCreationOptions.RunContinuationsAsynchronously);

            protected override Task CoreShowErrorAsync(Exception exception, CancellationToken cancellationToken) => Task.FromResult(Shown.TrySetResult(exception));

            protected override Task CoreShowErrorsAsync(IReadOnlyList<Exception> exceptions, CancellationToken cancellationToken) => CoreShowErrorAsync(exceptions[0], cancellationToken);
        }
    }
}
