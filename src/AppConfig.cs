/*
 * Holds the shell's fixed display name, company name and start address, and derives a per-user
 * WebView2 data folder from them.
 */
namespace SollaTra.WindowsWebView2
{
    internal static class AppConfig
    {
        public const string AppName = "BraleNo TV";
        public const string CompanyName = "BraleNo Telecom";
        public const string AppUrl = "https://tv-provider.example/iptv/?shell=windows&native=webview2";

        /// <summary>
        /// Built from local application data, then AppName, then WebView2, so renaming AppName
        /// moves the browser profile to a new folder.
        /// </summary>
        public static string UserDataFolder
        {
            get
            {
                return System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                    AppName,
                    "WebView2");
            }
        }
    }
}
