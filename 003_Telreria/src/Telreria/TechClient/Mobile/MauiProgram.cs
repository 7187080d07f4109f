/*
 * Builds the MAUI app from its App class and registers the ZXing barcode reader so pages can scan
 * with the camera.
 */
using ZXing.Net.Maui;

namespace Telreria.TechClient.Mobile;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseBarcodeReader();

        return builder.Build();
    }
}
