/*
 * Creates its own ScanViewModel as the binding context and passes the page's appear and disappear
 * events on to it.
 */
using TechClient.Mobile.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TechClient.Mobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ScanPage : ContentPage
    {
        ScanViewModel _viewModel;

        public ScanPage()
        {
            InitializeComponent();
            BindingContext = _viewModel = new ScanViewModel();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            _viewModel.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            // The view model is told before the base page handling runs, the mirror of
            // OnAppearing, where it is told after.
            _viewModel.OnDisappearing();
            base.OnDisappearing();
        }
    }
}
