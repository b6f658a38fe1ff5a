using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using WelneLia.Helpers;
using WelneLia.Localization;

namespace WelneLia.ViewModels
{
    /// <summary>
    /// The language packs part of the settings window: a row per language, the packs folder and
    /// the download command.
    /// </summary>
    public class LanguagePackManagerViewModel : ObservableObject
    {
        public LanguagePackManagerViewModel()
        {
            OpenDownloadPageCommand = new RelayCommand(_ => LanguagePackService.OpenDownloadPage());
            Refresh();
        }

        public ObservableCollection<LanguagePackItem> Languages { get; } = new ObservableCollection<LanguagePackItem>();

        public string PacksFolder => LanguagePackService.PacksFolder;

        public ICommand OpenDownloadPageCommand { get; }

        /// <summary>
        /// Rebuilds the rows in the current language and rescans the installed packs, which raises
        /// LanguagePackService.PacksChanged when they changed.
        /// </summary>
        public void Refresh()
        {
            Languages.Clear();
            foreach (AppLanguage language in Enum.GetValues(typeof(AppLanguage)))
                Languages.Add(new LanguagePackItem(language));

            LanguagePackService.Rescan();
        }
    }

    /// <summary>
    /// One language: its own name and whether its strings are bundled, installed or missing.
    /// </summary>
    public class LanguagePackItem
    {
        public LanguagePackItem(AppLanguage language)
        {
            DisplayName = LanguagePackConfig.GetDisplayName(LocalizationService.GetLanguageFolder(language));
            StateText = LanguagePackService.IsBundled(language)
                ? Loc.Get("Hub.LanguagePacks.State.Bundled")
                : LanguagePackService.IsPackInstalled(language)
                    ? Loc.Get("Hub.LanguagePacks.State.Installed")
                    : Loc.Get("Hub.LanguagePacks.State.NotInstalled");
        }

        public string DisplayName { get; }

        public string StateText { get; }
    }
}
