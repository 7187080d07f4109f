/*
 * A content page that passes barcodes detected by a scanner event to its SetupViewModel binding
 * context.
 */
using Telreria.TechClient.Mobile.ViewModels;
using ZXing.Net.Maui;

namespace Telreria.TechClient.Mobile.Views;

public partial class SetupPage : ContentPage
{
  public SetupPage()
  {
    InitializeComponent();
  }

  /// <summary>
  /// The direct cast throws unless BindingContext is already a SetupViewModel when barcodes arrive.
  /// </summary>
  private void scanner_BarcodesDetected(object sender, BarcodeDetectionEventArgs e)
  {
    ((SetupViewModel)BindingContext).HandleBarcodeResults(e.Results);
  }
}
