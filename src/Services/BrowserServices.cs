/*
 * Opens a URI in the platform's preferred browser through the MAUI Browser API and awaits the
 * launch.
 */
namespace CuentasClaras.Services
{
    class BrowserServices
    {
        public static async Task OpenBrowser(Uri uri) => 
            await Microsoft.Maui.ApplicationModel.Browser.OpenAsync(uri, Microsoft.Maui.ApplicationModel.BrowserLaunchMode.SystemPreferred);
    }
}
