/*
 * Builds the license dialog's tabs from the theme's application defaults and keeps the view
 * model's import option in step with the selected tab. When a LicenseDialogViewModel becomes the
 * data context, each allowed page link is added and named from the theme. Entering the
 * subscription tab stores the current option and forces Subscription, and returning to the
 * perpetual tab restores it.
 */
using System;
using System.Linq;
using Camera.Common;
using Camera.UI.View.Support;
using Camera.UI.ViewModel;
using FirstFloor.ModernUI.Presentation;
using FirstFloor.ModernUI.Windows.Controls;

namespace Camera.UI.View
{
  /// <summary>
  /// Interaction logic for LicenseDialogView.xaml
  /// </summary>
  public partial class LicenseDialogView : CanOkDialogView
  {
    private LicenseDialogViewModel datacontext;
    /// <summary>
    /// Import option chosen on the perpetual page, kept while the subscription page is shown; until
    /// that page has been selected once, it holds the enum's default value.
    /// </summary>
    private LicenseImportOption perpetualSavedOption;
    private Link perpetualLink;
    private Link subscriptionLink;

    public LicenseDialogView()
    {
      perpetualLink = new Link {Source = new Uri("View/Pages/PerpetualLicenseImportOptions.xaml", UriKind.Relative)};
      subscriptionLink = new Link {Source = new Uri("View/Pages/SubscriptionLicenseImportOptions.xaml", UriKind.Relative)};
      InitializeComponent();
      DataContextChanged += (s, e) =>
                            {
                              datacontext = e.NewValue as LicenseDialogViewModel;
                              if (datacontext != null)
                              {
                                if (datacontext.Theme.AppDefaults.AllowPerpetualLicense)
                                {
                                  // Perpetual is selected first when allowed, so with both license
                                  // kinds allowed the dialog opens on the perpetual page.
                                  LicensesTab.SelectedSource = perpetualLink.Source;
                                  LicensesTab.Links.Add(perpetualLink);
                                }
                                if (datacontext.Theme.AppDefaults.AllowSubscriptionLicense)
                                {
                                  // Selects the subscription page only when it is the sole tab,
                                  // for example when perpetual licensing is disallowed.
                                  if (!LicensesTab.Links.Any())
                                    LicensesTab.SelectedSource = subscriptionLink.Source;
                                  LicensesTab.Links.Add(subscriptionLink);
                                }
                                perpetualLink.DisplayName = datacontext.Theme.LicenseInformation.PerpetualLicenseText;
                                subscriptionLink.DisplayName = datacontext.Theme.LicenseInformation.SubscriptionLicenseText;
                              }
                            };
    }

    private void ModernTabOnSelectedSourceChanged(object sender, SourceEventArgs e)
    {
      if (datacontext != null)
      {
        if (e.Source == subscriptionLink.Source)
        {
          perpetualSavedOption = datacontext.ImportOption;
          datacontext.ImportOption = LicenseImportOption.Subscription;
        }
        if (e.Source != perpetualLink.Source)
          return;
        datacontext.ImportOption = perpetualSavedOption;
      }
    }
  }
}
