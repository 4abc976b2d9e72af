/*
 * Edits the user settings. It loads the model from the settings service when constructed, and its
 * Save command asks the service to persist and then closes the dialog.
 */
using ElbeLix.EvalKit.Business.Context.Models;
using ElbeLix.EvalKit.Business.Services;
using ElbeLix.EvalKit.Presentation.Areas.App.Localization;
using LanriRen.WindowsDesktop.App.Localization;
using LanriRen.WindowsDesktop.App.Navigation;
using LanriRen.WindowsDesktop.App.ViewModels.Dialogs;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.Input;
namespace ElbeLix.EvalKit.Presentation.Areas.App.ViewModels.Dialogs;

public class UserSettingsDialogViewModel : DialogViewModel
{
	private IUserSettingsService _userSettingsService;
	public SettingsModel Model { get; set; }
	public IAsyncRelayCommand SaveCommand { get; }

	public UserSettingsDialogViewModel(IDialogNavigator<UserSettingsDialogViewModel> navigator, IUserSettingsService userSettingsService) : base(navigator)
	{
		SaveCommand = new AsyncRelayCommand(OnSaveCommandAsync);
		// Fetched once at construction, so each new dialog instance shows the settings as they are
		// at that time.
		Model = userSettingsService.GetSettings();
		_userSettingsService = userSettingsService;
	}
	private async Task OnSaveCommandAsync()
	{
		// SaveSettings takes no argument, so the service persists whatever it holds; Model is not
		// passed to it.
		_userSettingsService.SaveSettings();
		await CloseAsync();
	}
}
