/*
 * Backs a new-item form with Text and Description fields. Save can run only while both fields hold
 * non-whitespace text, and Cancel pops back one page.
 */
using System;

using System.ComponentModel;
using Xamarin.Forms;

using TechClient.Mobile.Models;

namespace TechClient.Mobile.ViewModels
{
    public class NewItemViewModel : BaseViewModel
    {
        private string text;
        private string description;

        public NewItemViewModel()
        {
            // ValidateSave is the CanExecute check, so a bound Save control is disabled until both
            // fields are filled.
            SaveCommand = new Command(OnSave, ValidateSave);
            CancelCommand = new Command(OnCancel);
            // Any property change re-queries CanExecute, which keeps Save's enabled state in step
            // with edits to Text or Description.
            this.PropertyChanged +=
                (_, __) => SaveCommand.ChangeCanExecute();
        }

        private bool ValidateSave()
        {
            return !String.IsNullOrWhiteSpace(text)
                && !String.IsNullOrWhiteSpace(description);
        }

        public string Text
        {
            get => text;
            set => SetProperty(ref text, value);
        }

        public string Description
        {
            get => description;
            set => SetProperty(ref description, value);
        }

        public Command SaveCommand { get; }
        public Command CancelCommand { get; }

        private async void OnCancel()
        {
            // This will pop the current page off the navigation stack
            await Shell.Current.GoToAsync("..");
        }

        private async void OnSave()
        {
        }
    }
}
