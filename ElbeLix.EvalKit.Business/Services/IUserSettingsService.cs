/*
 * Loads, saves and returns the user settings; AppStart.Load loads them first.
 */
using ElbeLix.EvalKit.Business.Context.Models;

namespace ElbeLix.EvalKit.Business.Services
{
    public interface IUserSettingsService
    {
        SettingsModel GetSettings();
        void LoadSettings();
        void SaveSettings();
    }
}
