using Microsoft.Maui.Controls;
using ZXing.Net.Maui;
using Telreria.TechClient.Mobile.ViewModels;

namespace Telreria.TechClient.Mobile.Views;

/// <summary>
/// Page that displays the parts of a string as a selectable list,
/// each part shown in a large monospace label.
/// </summary>
public partial class StringDetailPage : ContentPage
{
    /// <summary>Initializes a new instance of the <see cref="StringDetailPage"/> class.</summary>
    public StringDetailPage()
    {
        // Loads the XAML, which also creates the StringDetailViewModel that the Title and Parts
        // bindings read.
        InitializeComponent();
    }
}
