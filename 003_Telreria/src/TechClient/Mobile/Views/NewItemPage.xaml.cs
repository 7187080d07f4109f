using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TechClient.Mobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NewItemPage : ContentPage
    {
        public NewItemPage()
        {
            // The XAML creates the page's view model and sets it as BindingContext.
            InitializeComponent();
        }
    }
}
