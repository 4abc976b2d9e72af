using System.Globalization;
using ElbeLix.EvalKit.App;
using ElbeLix.EvalKit.Business.Services.Device.Interfaces;
using ElbeLix.EvalKit.Business.Services.ProjectSettings;
using ElbeLix.EvalKit.Presentation.Areas.App.ViewModels;
using ElbeLix.EvalKit.Presentation.Areas.App.ViewModels.Dialogs;
using ElbeLix.EvalKit.Serial.Data;
using ElbeLix.EvalKit.Serial.Data.Parameters;
using LanriRen.WindowsDesktop.App;
using LanriRen.WindowsDesktop.App.ErrorHandling;
using LanriRen.WindowsDesktop.App.Localization;
using LanriRen.WindowsDesktop.App.Services;
using Microsoft.Extensions.DependencyInjection;

namespace App.Tests
{
    /// <summary>
    /// The assembly attribute in EvalKit.cs runs these tests one at a time, and each test disposes
    /// its kit with await using.
    /// </summary>
    public class AppTests
    {
        [Fact]
        public async Task Start_creates_the_view_models_with_their_services_and_the_loads_show_the_offline_device()
        {
            // Without a link the kit has no board, so the connection service keeps the offline
            // device.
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
            // ActivatorUtilities resolves each constructor parameter from kit.Services, so this
            // line throws if any listed view model needs a service that the composition lacks.
            var viewModels = types.Select(x => ActivatorUtilities.CreateInstance(kit.Services, x)).ToList();

            // The view models exist before the load runs, and the asserts below read what it gave
            // them.
            AppStart.Load(kit.Services);

            var board = viewModels.OfType<BoardViewModel>().Single();
            // After the load the selected device is the offline one: its groups are filled, but it
            // does not communicate.
            Assert.False(board.SelectedDevice.IsCommunicative);
            Assert.NotEmpty(board.ParameterGroups);
            // The status bar shows "none", the same text the connection service gives for its port
            // when nothing is connected.
            Assert.Equal("none", viewModels.OfType<StatusbarViewModel>().Single().ConnectedToPort);
            // Loading alone must not count as a change to the project.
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

            // The closing task waits on the confirmation dialog, so it is started without await
            // and answered below.
            var closing = main.OnClosingAsync(AppClosingReason.WindowClosing);
            await kit.Dialog<ConfirmationDialogViewModel>().CancelCommand.ExecuteAsync(null);
            // Cancel makes OnClosingAsync return false, which keeps the app open.
            Assert.False(await closing);

            // A second closing opens the dialog again, because the flag is still set.
            closing = main.OnClosingAsync(AppClosingReason.WindowClosing);
            await kit.Dialog<ConfirmationDialogViewModel>().NoCommand.ExecuteAsync(null);
            Assert.True(await closing);
            // No closes the app (true), and the flag stays set, so nothing was saved.
            Assert.True(project.HasUnsavedChanges);
        }

        [Fact]
        public async Task Renaming_a_group_on_the_board_through_its_dialog_names_the_group_and_leaves_unsaved_changes()
        {
            await using var kit = new EvalKit();
            var board = kit.Create<BoardViewModel>();
            AppStart.Load(kit.Services);
            var group = board.ParameterGroups.First();

            // The command waits on the dialog, so it runs unawaited until Save answers it.
            var renaming = board.RenameParameterGroupCommand.ExecuteAsync(group);
            var dialog = kit.Dialog<RenameParameterGroupDialogViewModel>();
            dialog.NewName = "Bench";
            await dialog.SaveCommand.ExecuteAsync(null);
            await renaming;

            Assert.Equal("Bench", group.Name);
            Assert.True(kit.Get<IProjectSettingsService>().HasUnsavedChanges);
        }

        /// <summary>Chooses the type of the group's only catalog (the board's type parameter) as the user does.</summary>
        static void ChooseCatalogType(ParameterGroup group, string typeId)
        {
            // The cast throws if the parameter is not a dropdown, and Single throws if the id is
            // missing or repeated.
            var type = (StringValueDropdownParameter)group.Parameters.Single(x => x.Id == typeId);
            // This picks the one key that is not empty, so a dropdown with no catalog entry, or
            // with two or more, throws here.
            type.SetValue(type.ValidValues.Keys.Single(x => x != ""));
        }

        /// <summary>
        /// The value is read from the first subgroup (channel 1); Single throws unless exactly one
        /// parameter has the id.
        /// </summary>
        static double ChannelValue(ParameterGroup detector, string id) => detector.ParameterSubGroups[0].Parameters.Single(x => x.Id == id).GetValue();

        [Fact]
        public async Task A_detector_type_chosen_for_the_connected_pyro_board_in_German_names_its_channels_with_the_catalog_values()
        {
            // The board answers on link 102, and the connect below uses its port name.
            await using var kit = new EvalKit(102);
            kit.Create<BoardViewModel>();
            AppStart.Load(kit.Services);
            await kit.Get<IDeviceConnectionService>().ConnectToDeviceAsync(kit.Board.PortName);
            // The second group is the pyro detector board.
            var pyro = kit.Get<IDeviceConnectionService>().ConnectedDevice.ParameterGroups[1];
            var localization = kit.Get<ILocalizationManager>();

            localization.SetCulture(CultureInfo.GetCultureInfo("de"));
            try
            {
                ChooseCatalogType(pyro, "detectortype");
            }
            finally
            {
                // The culture is restored even if the choice throws, so later tests run in
                // English.
                localization.SetCulture(CultureInfo.GetCultureInfo("en"));
            }

            // The subgroup takes the catalog name and its channel values, hw 0.18 and cwl 4.26.
            Assert.Equal(("CO2", 0.18, 4.26), (pyro.ParameterSubGroups[0].Name, ChannelValue(pyro, "hw"), ChannelValue(pyro, "cwl")));
        }

        [Fact]
        public async Task A_detector_type_chosen_offline_in_German_asks_and_gives_the_detector_the_channels_of_the_catalog()
        {
            await using var kit = new EvalKit();
            kit.Create<BoardViewModel>();
            AppStart.Load(kit.Services);
            var detector = kit.Get<IDeviceConnectionService>().ConnectedDevice.ParameterGroups[1];
            var localization = kit.Get<ILocalizationManager>();

            localization.SetCulture(CultureInfo.GetCultureInfo("de"));
            try
            {
                ChooseCatalogType(detector, "detectortype");
                // Offline, the choice first asks for confirmation, and Yes lets it go on.
                await kit.Dialog<ConfirmationDialogViewModel>().YesCommand.ExecuteAsync(null);
                // The subgroups appear after the answer, so the test polls up to 200 × 25 ms = 5 s
                // until there are two.
                for (int i = 0; i < 200 && detector.ParameterSubGroups.Count != 2; i++) await Task.Delay(25);
            }
            finally
            {
                localization.SetCulture(CultureInfo.GetCultureInfo("en"));
            }

            Assert.Equal(new[] { "channel1", "channel2" }, detector.ParameterSubGroups.Select(x => x.Id));
            Assert.Equal((0.18, 4.26), (ChannelValue(detector, "hw"), ChannelValue(detector, "cwl")));
        }

        [Fact]
        public async Task An_emitter_type_chosen_in_the_offline_project_after_it_was_saved_and_loaded_again_sets_the_power_of_the_catalog()
        {
            await using var kit = new EvalKit();
            kit.Create<BoardViewModel>();
            AppStart.Load(kit.Services);
            var projects = kit.Get<IProjectSettingsService>();
            // The project is saved and loaded back before the choice, and the choice must still
            // apply to the reloaded emitter group.
            projects.SaveSettingsToMemory();
            projects.LoadSettingsFromMemory();
            var emitter = kit.Get<IDeviceConnectionService>().ConnectedDevice.ParameterGroups[0];

            ChooseCatalogType(emitter, "emittertype");

            // The catalog entry gives the emitter a power of 0.3.
            Assert.Equal(0.3, ((NumericParameter)emitter.Parameters.Single(x => x.Id == "power")).Value);
        }

        [Fact]
        public async Task The_status_bar_shows_the_port_modules_and_voltage_of_the_connected_device_and_the_core_board_error_toggles()
        {
            await using var kit = new EvalKit(101);
            var statusbar = kit.Create<StatusbarViewModel>();
            var ribbon = kit.Create<RibbonViewModel>();
            AppStart.Load(kit.Services);
            // Before a connect, no emitter is shown, so the symbol is empty.
            Assert.Equal("", statusbar.EmitterSymbol);

            await kit.Get<IDeviceConnectionService>().ConnectToDeviceAsync(kit.Board.PortName);

            Assert.True(statusbar.IsConnected);
            Assert.Equal(kit.Board.PortName, statusbar.ConnectedToPort);
            Assert.True(statusbar.HasCoreBoard);
            Assert.Equal(new[] { "✓", "✓" }, new[] { statusbar.EmitterSymbol, statusbar.DetectorSymbol });
            // The board supplies about 12 V, so the text only has to start with "12".
            Assert.StartsWith("12", statusbar.SuppliedVoltage);

            // The parameter is found by its German name.
            var coreBoardError = kit.Get<IDeviceConnectionService>().ConnectedDevice.Parameters.Single(x => x.Name == "Fehlermeldungen");
            // The first run of the command sets the error message, and the second clears it to
            // null.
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
            // ShownErrors runs on the view synchronizer built above.
            using var errors = new ShownErrors(viewSynchronizer);
            // Run drives the async body on the current thread as the main thread until it ends.
            viewSynchronizer.Run<object>(async () =>
            {
                var running = new TaskCompletionSource();
                // The first task, with no owner, is still running when it is observed.
                errors.ObserveTask(null, running.Task, false);
                // A second task is observed while the first runs, and the first one's error must
                // still be shown.
                errors.ObserveTask(null, Task.CompletedTask, false);

                running.SetException(new IOException("port gone"));
                // WaitAsync bounds the wait at 10 s, so a lost error fails with a timeout instead
                // of hanging, and IsType wants exactly IOException.
                Assert.IsType<IOException>(await errors.Shown.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            });
        }

        /// <summary>Takes the first error shown, where the app shows a message box.</summary>
        sealed class ShownErrors(IViewSynchronizer viewSynchronizer) : ErrorVisualizerBase(viewSynchronizer)
        {
            /// <summary>
            /// Continuations run asynchronously, so the awaiting test does not resume inside
            /// TrySetResult while the visualizer is still showing the error.
            /// </summary>
            public readonly TaskCompletionSource<Exception> Shown = new(TaskCreationOptions.RunContinuationsAsynchronously);

            /// <summary>
            /// TrySetResult keeps only the first error, and later ones return false and are
            /// dropped.
            /// </summary>
            protected override Task CoreShowErrorAsync(Exception exception, CancellationToken cancellationToken) => Task.FromResult(Shown.TrySetResult(exception));

            /// <summary>
            /// Several errors shown together come down to the first one.
            /// </summary>
            protected override Task CoreShowErrorsAsync(IReadOnlyList<Exception> exceptions, CancellationToken cancellationToken) => CoreShowErrorAsync(exceptions[0], cancellationToken);
        }
    }
}
