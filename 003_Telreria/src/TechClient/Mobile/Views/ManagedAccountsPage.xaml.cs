/*
 * Code-behind for a Xamarin.Forms page: it creates a view model as the binding context, calls its
 * OnAppearing when the page appears, copies each new editor text into its Search property, and
 * empties the search field when the image button is clicked.
 */
using System;
using Xamarin.Forms;
using TechClient.Mobile.Models;
using TechClient.Mobile.Views;
using TechClient.Mobile.ViewModels;
using Xamarin.Forms.Xaml;

namespace TechClient.Mobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManagedAccountsPage : ContentPage
    {
        ManagedAccountsViewModel _viewModel;

        public ManagedAccountsPage()
        {
            InitializeComponent();

            // The same instance is kept in the field, so the event handlers reach the view model
            // that the page binds to.
            BindingContext = _viewModel = new ManagedAccountsViewModel();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            _viewModel.OnAppearing();
        }


        protected override void OnDisappearing()
        {
            // Removes focus from the page before it disappears.
            this.Unfocus();
            base.OnDisappearing();
        }

        void EditorTextChanged(object sender, TextChangedEventArgs e)
        {

            _viewModel.Search = e.NewTextValue;


        }

        void ImageButton_Clicked(object sender, EventArgs e)
        {
            
            SearchText.Text = "";
           

        }

    }
}
