/*
 * Code-behind for a Xamarin.Forms page whose layout is defined in XAML compiled at build time.
 */
using TechClient.Mobile.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TechClient.Mobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManagedAccountDetailPage : ContentPage
    {
        public ManagedAccountDetailPage()
        {
            // Builds the XAML-declared elements, which must exist before any of them are used.
            InitializeComponent();
        }
    }
}
