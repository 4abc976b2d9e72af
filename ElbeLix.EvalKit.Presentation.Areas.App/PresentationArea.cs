/*
 * Gives the application area its views through the IPresentationArea interface. Its one Configure
 * method makes fifteen AddView calls on the builder it receives, each pairing a control type with
 * a view model type: five panels from Views and ten dialogs from Views.Dialogs. It then passes one
 * XAML resource path. The builder is the only state touched. Nothing here creates controls or view
 * models, so a new view is paired only if an AddView line is added here.
 */
using ElbeLix.EvalKit.Presentation.Areas.App.ViewModels;
using ElbeLix.EvalKit.Presentation.Areas.App.ViewModels.Dialogs;
using ElbeLix.EvalKit.Presentation.Areas.App.Views;
using ElbeLix.EvalKit.Presentation.Areas.App.Views.Dialogs;
using LanriRen.WindowsDesktop.App;

namespace ElbeLix.EvalKit.Presentation.Areas.App
{
    public class PresentationArea : IPresentationArea
    {
        /// <summary>
        /// The control type comes first and the view model type second in every AddView call.
        /// </summary>
        public void Configure(PresentationAreaBuilder builder)
        {
            builder.AddView<SampleControl, SampleViewModel>();
            builder.AddView<RibbonControl, RibbonViewModel>();
            builder.AddView<StatusbarControl, StatusbarViewModel>();
            builder.AddView<BoardControl, BoardViewModel>();
            builder.AddView<OscilloscopeControl, OscilloscopeViewModel>();
            // From here on, each pair joins a dialog control with the view model of the same base
            // name from ViewModels.Dialogs.
            builder.AddView<DeviceConnectDialogControl, DeviceConnectDialogViewModel>();
            builder.AddView<MessageDialogControl, MessageDialogViewModel>();
            builder.AddView<LicenseDialogControl, LicenseDialogViewModel>();
            builder.AddView<IncompatibleHardwareDialogControl, IncompatibleHardwareDialogViewModel>();
            builder.AddView<FwUpdateErrorDialogControl, FwUpdateErrorDialogViewModel>();
            builder.AddView<LoadingDialogControl, LoadingDialogViewModel>();
            builder.AddView<RenameParameterGroupDialogControl, RenameParameterGroupDialogViewModel>();
            builder.AddView<EnterFormulaDialogControl, EnterFormulaDialogViewModel>();
            builder.AddView<ConfirmationDialogControl, ConfirmationDialogViewModel>();
            builder.AddView<UserSettingsDialogControl, UserSettingsDialogViewModel>();

            // The path begins with a slash and is passed with PresentationArea as the type
            // argument.
            builder.AddResources<PresentationArea>(@"/Views/SampleResources.xaml");
        }
    }
}
