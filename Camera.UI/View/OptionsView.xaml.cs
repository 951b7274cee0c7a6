/*
 * Removes and translates the options tab links according to the theme's application defaults, and
 * tells the main view model whether the application options page is the one shown. Links are
 * removed by their untranslated display names before the remaining names are translated. The page
 * flag is refreshed when the data context changes, on load and on every tab selection change.
 */
using System.Linq;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using Camera.Common;
using Camera.UI.ViewModel;
using FirstFloor.ModernUI.Presentation;
using FirstFloor.ModernUI.Windows.Controls;
using Theming.Common;

namespace Camera.UI.View
{
  /// <summary>
  /// Interaction logic for OptionsView.xaml
  /// </summary>
  public partial class OptionsView : UserControl
  {
    private const string ApplicationPageSource = "/Camera.UI;component/View/Pages/ApplicationOptions.xaml";

    public OptionsView()
    {
      InitializeComponent();
      DataContextChanged += (s, e) =>
                            {
                              if (DataContext is ViewModelBase vm)
                              {
                                AppDefaults appDefaults = vm.Theme.AppDefaults;
                                // Removal runs before ApplyTranslations because it matches the
                                // untranslated display names; after translation these names would
                                // no longer match.
                                if (!appDefaults.AllowAutoUpdate)
                                  RemoveLinkByName("ApplicationUpdateView");
                                // The compatibility link stays if either flag is set.
                                if (!appDefaults.ShowCompatibilityMode && !appDefaults.ShowBuggyVmsTricks)
                                  RemoveLinkByName("CompatibilityParametersView");
                                if (vm.Theme.ResourceManager != null)
                                  ApplyTranslations(vm.Theme.ResourceManager);
                              }
                              UpdateApplicationPageFlag();
                            };
      Loaded += (s, e) => UpdateApplicationPageFlag();
      OptionTab.SelectedSourceChanged += (s, e) => UpdateApplicationPageFlag();
    }

    private void UpdateApplicationPageFlag()
    {
      // The selected source's original string is compared with the application page path, ignoring
      // case; any other data context type leaves the flag unchanged.
      MainViewModel mainViewModel = DataContext as MainViewModel;
      if (mainViewModel != null)
        mainViewModel.IsOptionsApplicationPage = OptionTab.SelectedSource != null && string.Equals(OptionTab.SelectedSource.OriginalString, "/Camera.UI;component/View/Pages/ApplicationOptions.xaml", System.StringComparison.OrdinalIgnoreCase);
    }

    private void ApplyTranslations(ResourceManager resourceManager)
    {
      foreach (Link item in OptionTab.Links)
        item.DisplayName = resourceManager.Translate(item.DisplayName);
    }

    private void RemoveLinkByName(string name)
    {
      Link item = OptionTab.Links.FirstOrDefault(link => link.DisplayName.IsEqual(name));
      if (item == null)
        return;
      OptionTab.Links.Remove(item);
    }
  }
}
