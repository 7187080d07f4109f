/*
 * Exposes a single login command that navigates the Shell, by an absolute route, to AboutPage
 * without checking any credentials.
 */
using System;
using Xamarin.Forms;

namespace TechClient.Mobile.ViewModels
{
    public class LoginViewModel : BaseViewModel
    {
        public Command LoginCommand { get; }

        public LoginViewModel()
        {
            LoginCommand = new Command(OnLoginClicked);
        }

        private async void OnLoginClicked(object obj)
        {
            // Prefix with `//` to navigate absolutely
            await Shell.Current.GoToAsync("//AboutPage");
        }
    }
}
