/*
 * An about dialog that shows the localized version label and opens external resources. Two
 * commands open fixed web pages and one opens a PDF shipped beside the executable, all through the
 * operating system's default handler.
 */
using ElbeLix.EvalKit.Presentation.Areas.App.Localization;
using LanriRen.WindowsDesktop.App.Localization;
using LanriRen.WindowsDesktop.App.Navigation;
using LanriRen.WindowsDesktop.App.ViewModels.Dialogs;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Windows.Input;
using System.Windows;
using System.Diagnostics;
using ElbeLix.EvalKit.Common.Utils.Utilities;

namespace ElbeLix.EvalKit.Presentation.Areas.App.ViewModels.Dialogs;

public class LicenseDialogViewModel : DialogViewModel
{
    public ICommand EULACommand { get; set; }
    public ICommand DataPrivacyProtectionCommand { get; set; }
    public ICommand ContactCommand { get; set; }
    private ILocalizationService _localizationService;
    /// <summary>
    /// Recomputed on each read as the localized label, a space and the current version.
    /// </summary>
    public string VersionString { get { return _localizationService.GetString(() => Localization.Dialogs.Version) + " " + ElbeLix.EvalKit.Common.Utils.Utilities.Version.GetCurrentVersion().ToString(); } }

    public LicenseDialogViewModel(IDialogNavigator<LicenseDialogViewModel> navigator, ILocalizationService localizationService) : base(navigator)
    {
        EULACommand = new RelayCommand(OnOpenEULA);
        DataPrivacyProtectionCommand = new RelayCommand(OnOpenDataPrivacyProtection);
        ContactCommand = new RelayCommand(OnOpenContact);
        _localizationService = localizationService;
    }

    private void OnOpenContact()
    {
        OpenLink("https://www.vendor.example/de/kontakt/");
    }

    private void OnOpenDataPrivacyProtection()
    {
        OpenLink("https://www.vendor.example/de/datenschutz/");
    }

    private void OnOpenEULA()
    {
        // Resolves the folder of the running executable, falling back to the working directory
        // when the process path is unknown.
        string folderPath = "";
        if (Environment.ProcessPath != null)
        {
            // DirectoryName can be null for a root path; the empty string then makes the PDF path
            // relative to the working directory.
            folderPath = new System.IO.FileInfo(Environment.ProcessPath).DirectoryName ?? "";
        }
        else
        {
            folderPath = Environment.CurrentDirectory;
        }
        // The PDF is expected in a "doc" subfolder next to the executable.
        string pdfPath = System.IO.Path.Combine(folderPath, "doc", "Copyright information for eNDIRi2.pdf");
        OpenLink(pdfPath);
    }

    /// <summary>
    /// Used for both web addresses and file paths.
    /// </summary>
    private void OpenLink(string link)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo
        {
            FileName = link,
            UseShellExecute = true
        };

        // Start can return null when no new process is created; otherwise the returned handle is
        // released right away.
        Process.Start(startInfo)?.Dispose();
    }
}
