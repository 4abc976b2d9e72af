/*
 * Loads and saves the user settings as XML in a file under the roaming application-data folder,
 * keeping the in-memory copy on the shared ServiceContext. LoadSettings replaces
 * ServiceContext.Settings and applies the stored UI culture. SaveSettings records the current
 * culture into the settings before writing them, so a later load restores it.
 */
using ElbeLix.EvalKit.Business.Context.Models;
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using LanriRen.WindowsDesktop.App.Localization;
using System.Windows;

namespace ElbeLix.EvalKit.Business.Services
{
    public class UserSettingsService : ServiceBase, IUserSettingsService
    {
        private string _settingsFileLocation = "";
        public UserSettingsService(Args args) : base(args)
        {
            // Resolves to ApplicationData\Endiri2\SettingsFile.eks for the current user.
            _settingsFileLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Endiri2", "SettingsFile.eks");
        }

        public SettingsModel GetSettings()
        {
            return ServiceContext.Settings;
        }

        public void LoadSettings()
        {
            var serializer = new XmlSerializer(typeof(SettingsModel));

            // A missing file leaves the current settings untouched. A malformed file makes
            // Deserialize throw, and the exception is not caught here.
            if (File.Exists(_settingsFileLocation))
            {
                using (FileStream fs = new FileStream(_settingsFileLocation, FileMode.Open, FileAccess.Read))
                {
                    var settingsFile = serializer.Deserialize(fs);
                    if (settingsFile != null)
                    {
                        ServiceContext.Settings = (SettingsModel)settingsFile;

                        // The culture is matched by its two-letter language code; a code with no
                        // matching available culture leaves the current culture as it is.
                        var culture = LocalizationManager.Current.AvailableCultures.FirstOrDefault(x => x.TwoLetterISOLanguageName == ServiceContext.Settings.Culture);
                        if (culture != null)
                        {
                            LocalizationManager.Current.SetCulture(culture);
                        }
                    }
                }
            }
        }

        public void SaveSettings()
        {
            var serializer = new XmlSerializer(typeof(SettingsModel));

            ServiceContext.Settings.Culture = ((ILocalizationService)LocalizationManager.Current).CurrentCulture.TwoLetterISOLanguageName;

            // CreateDirectory does nothing when the folder already exists, and the false argument
            // to StreamWriter overwrites any existing file.
            Directory.CreateDirectory(Path.GetDirectoryName(_settingsFileLocation)!);
            using (TextWriter writer = new StreamWriter(_settingsFileLocation, false))
            {
                serializer.Serialize(writer, ServiceContext.Settings);
            }
        }
    }
}
