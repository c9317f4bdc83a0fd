// Stand-in for the Windows-only WebView2 runtime: no HTML is rendered. Each navigation requests
// its page with System.Net.WebRequest (which honours http_proxy) and raises the runtime's events;
// two members play the page's part for tries and tests.
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message)
            : base(message)
        {
        }
    }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null)
        {
        }
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(
            string browserExecutableFolder = null,
            string userDataFolder = null,
            CoreWebView2EnvironmentOptions options = null)
        {
            var folder = browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
            {
                throw new WebView2RuntimeNotFoundException($"No WebView2 runtime in {folder}.");
            }

            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    // The stand-in tells only a cancelled navigation from other failures.
    public enum CoreWebView2WebErrorStatus
    {
        Unknown,
        OperationCanceled
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = webErrorStatus;
        }

        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        private int navigation;

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> ContainsFullScreenElementChanged;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public bool ContainsFullScreenElement { get; private set; }

        // The runtime starts on its empty page.
        public string Source { get; private set; } = "about:blank";

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            try
            {
                NavigationStarting?.Invoke(this, starting);
            }
            finally
            {
                // As in the runtime, what a handler set on the arguments holds even when it throws afterwards,
                // and a cancelled navigation also completes, as cancelled.
                if (!starting.Cancel)
                {
                    Source = uri;
                    navigation++;
                }

                CompleteNavigationAsync(uri, starting.Cancel ? -1 : navigation);
            }
        }

        public void Reload()
        {
            Navigate(Source);
        }

        // The page opens a new window; true when a handler took it over.
        public bool RequestNewWindowFromPage(string uri)
        {
            var requested = new CoreWebView2NewWindowRequestedEventArgs(uri);
            NewWindowRequested?.Invoke(this, requested);
            return requested.Handled;
        }

        // An element of the page enters or leaves fullscreen.
        public void SetFullScreenElementFromPage(bool containsFullScreenElement)
        {
            ContainsFullScreenElement = containsFullScreenElement;
            ContainsFullScreenElementChanged?.Invoke(this, null);
        }

        // Called on the UI thread: the request runs off it and NavigationCompleted comes back to it,
        // never before Navigate has returned. A navigation that a later one replaced completes as cancelled.
        private async void CompleteNavigationAsync(string uri, int started)
        {
            await Task.Yield();
            var isSuccess = started != -1 && await Task.Run(() => Request(uri));
            var status = started == navigation ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.OperationCanceled;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(isSuccess && started == navigation, status));
        }

        private static bool Request(string uri)
        {
            if (uri == "about:blank")
            {
                return true;
            }

            try
            {
                // GetResponse throws for an error status, an unreachable server or a scheme it does not take.
                using (WebRequest.Create(uri).GetResponse())
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
