/*
 * Page that loads its XAML layout, then binds to a fresh StringDetailViewModel.
 */
using Xamarin.Forms;
using TechClient.Mobile.ViewModels;

namespace TechClient.Mobile.Views
{
    public partial class StringDetailPage : ContentPage
    {
        public StringDetailPage()
        {
            InitializeComponent();
            // Each page instance gets its own view model.
            BindingContext = new StringDetailViewModel();
        }
    }
}
