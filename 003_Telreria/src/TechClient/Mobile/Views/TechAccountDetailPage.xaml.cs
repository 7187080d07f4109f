/*
 * Loads the page's XAML layout, then binds it to a new TechAccountDetailViewModel created for each
 * page instance.
 */
using TechClient.Mobile.Models;
using TechClient.Mobile.ViewModels;

using Xamarin.Forms;

namespace TechClient.Mobile.Views
{
    public partial class TechAccountDetailPage : ContentPage
    {

        public TechAccountDetailPage()
        {
            InitializeComponent();
            BindingContext = new TechAccountDetailViewModel();
        }
    }
}
