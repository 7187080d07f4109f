/*
 * Builds the app's shell and registers the setup page and four detail pages under route names, so
 * that navigation by those names can construct the pages. The registrations run each time a shell
 * is created, after InitializeComponent.
 */
using Telreria.TechClient.Mobile.Views;

namespace Telreria.TechClient.Mobile;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();

        // The pages the view models push by route.
        Routing.RegisterRoute(Consts.PageRoute.Setup, typeof(SetupPage));
        Routing.RegisterRoute(Consts.PageRoute.ManagedDetails, typeof(ManagedAccountDetailsPage));
        Routing.RegisterRoute("TechDetails", typeof(TechAccountDetailsPage));
        Routing.RegisterRoute("VaultDetails", typeof(VaultAccountDetailsPage));
        Routing.RegisterRoute("StringDetails", typeof(StringDetailPage));
    }
}
