/*
 * A single window that hosts one WebView2 browser, loads the configured start address, and keeps a
 * status overlay over the browser until a navigation succeeds. The form's Load event starts
 * InitializeWebViewAsync. That method creates the browser environment once in the per-user data
 * folder, attaches the event handlers through ConfigureCoreWebView, and then navigates. The
 * navigation handlers show or hide the overlay. On a failure, ShowError shows a button that either
 * runs initialization again or opens a download page, depending on retryHelpUrl. The F11 and
 * Escape keys and the page's own fullscreen requests all go through SetFullscreen, which saves and
 * restores the window's border, state, bounds and topmost flag.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SollaTra.WindowsWebView2
{
    internal sealed class MainForm : System.Windows.Forms.Form
    {
        private readonly WebView2 webView = new WebView2();
        private readonly System.Windows.Forms.Panel overlay = new System.Windows.Forms.Panel();
        private readonly System.Windows.Forms.Label statusLabel = new System.Windows.Forms.Label();
        private readonly System.Windows.Forms.Button retryButton = new System.Windows.Forms.Button();
        private readonly System.Windows.Forms.ProgressBar progressBar = new System.Windows.Forms.ProgressBar();
        /// <summary>
        /// These previous* fields are captured when the form enters fullscreen and read back when
        /// it leaves. They only hold meaningful values while isFullscreen is true.
        /// </summary>
        private System.Windows.Forms.FormBorderStyle previousBorderStyle;
        private System.Windows.Forms.FormWindowState previousWindowState;
        private System.Drawing.Rectangle previousBounds;
        private bool previousTopMost;
        private bool isFullscreen;
        /// <summary>
        /// When this is non-blank, the retry button opens this address instead of running
        /// initialization again. ShowError sets it and ShowOverlay clears it.
        /// </summary>
        private string retryHelpUrl;

        public MainForm()
        {
            Text = AppConfig.AppName;
            MinimumSize = new System.Drawing.Size(980, 620);
            Size = new System.Drawing.Size(1360, 820);
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            BackColor = System.Drawing.Color.FromArgb(5, 8, 14);
            // Lets the form's KeyDown handler see F11 and Escape before the focused child control
            // gets them.
            KeyPreview = true;
            TryApplyIcon();
            BuildLayout();

            // Defers WebView2 setup until the form loads. The async lambda hands control back to
            // the message loop while the environment is being created.
            Load += async (_, _) => await InitializeWebViewAsync();
            KeyDown += HandleKeyDown;
        }

        /// <summary>
        /// Uses the icon file from the Assets folder next to the executable only if that file
        /// exists. Any exception while loading it leaves the default icon in place.
        /// </summary>
        private void TryApplyIcon()
        {
            try
            {
                var iconPath = System.IO.Path.Combine(System.AppContext.BaseDirectory, "Assets", "SollaTra.ico");
                if (System.IO.File.Exists(iconPath))
                {
                    Icon = new System.Drawing.Icon(iconPath);
                }
            }
            catch
            {
                // The app still works with the default WinForms icon.
            }
        }

        /// <summary>
        /// The browser is added first and the overlay second, and the overlay is brought to front.
        /// Both fill the form, so the overlay hides the page until it is made invisible.
        /// </summary>
        private void BuildLayout()
        {
            webView.Dock = System.Windows.Forms.DockStyle.Fill;
            webView.DefaultBackgroundColor = System.Drawing.Color.FromArgb(5, 8, 14);
            Controls.Add(webView);

            overlay.Dock = System.Windows.Forms.DockStyle.Fill;
            overlay.BackColor = System.Drawing.Color.FromArgb(5, 8, 14);
            overlay.Visible = true;
            Controls.Add(overlay);
            overlay.BringToFront();

            // Five rows: an empty spacer row taking 45 percent, three auto-sized rows for the
            // title, the status text and the progress bar, and a last row taking 55 percent that
            // holds the retry button. Anchor None centres each control in its cell.
            var layout = new System.Windows.Forms.TableLayoutPanel
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                Padding = new System.Windows.Forms.Padding(80)
            };
            layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 45));
            layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 55));
            overlay.Controls.Add(layout);

            var title = new System.Windows.Forms.Label
            {
                Text = AppConfig.AppName,
                AutoSize = true,
                Anchor = System.Windows.Forms.AnchorStyles.None,
                Font = new System.Drawing.Font("Segoe UI", 34, System.Drawing.FontStyle.Bold),
                ForeColor = System.Drawing.Color.FromArgb(0, 224, 180),
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter
            };
            statusLabel.Text = "Player starten...";
            statusLabel.AutoSize = true;
            // A height of 0 leaves the height unbounded, so long error messages wrap at 920 pixels
            // and the label grows downward.
            statusLabel.MaximumSize = new System.Drawing.Size(920, 0);
            statusLabel.Anchor = System.Windows.Forms.AnchorStyles.None;
            statusLabel.Font = new System.Drawing.Font("Segoe UI", 15, System.Drawing.FontStyle.Regular);
            statusLabel.ForeColor = System.Drawing.Color.White;
            statusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // Marquee mode animates continuously without a value, because page load progress is
            // not tracked.
            progressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            progressBar.MarqueeAnimationSpeed = 32;
            progressBar.Width = 360;
            progressBar.Height = 12;
            progressBar.Anchor = System.Windows.Forms.AnchorStyles.None;
            retryButton.Text = "Opnieuw proberen";
            retryButton.AutoSize = true;
            retryButton.Anchor = System.Windows.Forms.AnchorStyles.None;
            retryButton.Visible = false;
            retryButton.Font = new System.Drawing.Font("Segoe UI", 12, System.Drawing.FontStyle.Bold);
            retryButton.Click += async (_, _) => await HandleRetryClickAsync();

            layout.Controls.Add(new System.Windows.Forms.Panel(), 0, 0);
            layout.Controls.Add(title, 0, 1);
            layout.Controls.Add(statusLabel, 0, 2);
            layout.Controls.Add(progressBar, 0, 3);
            layout.Controls.Add(retryButton, 0, 4);
        }

        /// <summary>
        /// The Load event calls this with forceReload false, so it navigates to the start address.
        /// A retry calls it with true: if the view already shows a page other than about:blank,
        /// that page is reloaded, otherwise the start address is loaded. The retry button is hidden
        /// and the progress bar shown first, so every attempt starts from the loading state.
        /// </summary>
        private async Task InitializeWebViewAsync(bool forceReload = false)
        {
            retryButton.Visible = false;
            progressBar.Visible = true;
            ShowOverlay("Player starten...");

            try
            {
                Directory.CreateDirectory(AppConfig.UserDataFolder);

                // The environment is created only when no browser core exists yet. A retry after a
                // successful start therefore reuses the existing browser and does not try to
                // attach a second environment.
                if (webView.CoreWebView2 == null)
                {
                    // The browser arguments allow media to autoplay without a user gesture and
                    // disable the named mouse-gesture feature.
                    var options = new CoreWebView2EnvironmentOptions(
                        "--autoplay-policy=no-user-gesture-required --disable-features=msEdgeMouseGestureDefaultEnabled");
                    // A null browser folder selects the installed Evergreen runtime. If no runtime
                    // is installed, this throws WebView2RuntimeNotFoundException, which is handled
                    // below.
                    var environment = await CoreWebView2Environment.CreateAsync(null, AppConfig.UserDataFolder, options);
                    await webView.EnsureCoreWebView2Async(environment);
                }

                // This runs on every attempt, including retries. ConfigureCoreWebView detaches its
                // handlers before attaching them again, so they are never registered twice.
                ConfigureCoreWebView();

                if (forceReload && webView.CoreWebView2.Source != "about:blank")
                {
                    webView.CoreWebView2.Reload();
                }
                else
                {
                    webView.CoreWebView2.Navigate(AppConfig.AppUrl);
                }
            }
            catch (WebView2RuntimeNotFoundException)
            {
                ShowError(
                    "Microsoft Edge WebView2 Runtime ontbreekt. Installeer de WebView2 Evergreen Runtime en start BraleNo TV opnieuw.",
                    "https://developer.microsoft.com/microsoft-edge/webview2/");
            }
            catch (Exception ex)
            {
                ShowError($"BraleNo TV kon niet starten: {ex.Message}", null);
            }
        }

        /// <summary>
        /// Turns off the context menu, developer tools, status bar, autofill and password saving,
        /// while keeping zoom and browser shortcut keys enabled.
        /// </summary>
        private void ConfigureCoreWebView()
        {
            var core = webView.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = true;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = true;

            // Removing a handler that is not attached does nothing. Removing before adding
            // therefore leaves exactly one subscription per event, however many times this method
            // runs.
            core.NavigationStarting -= HandleNavigationStarting;
            core.NavigationCompleted -= HandleNavigationCompleted;
            core.NewWindowRequested -= HandleNewWindowRequested;
            core.ContainsFullScreenElementChanged -= HandleContainsFullScreenElementChanged;

            core.NavigationStarting += HandleNavigationStarting;
            core.NavigationCompleted += HandleNavigationCompleted;
            core.NewWindowRequested += HandleNewWindowRequested;
            core.ContainsFullScreenElementChanged += HandleContainsFullScreenElementChanged;
        }

        /// <summary>
        /// Cancels only absolute URIs whose scheme is not http, https, about, blob or data. File
        /// URIs are dropped silently, and other schemes go to the operating system. For example,
        /// mailto:x is cancelled and handed to the shell, while a relative or unparsable URI falls
        /// through to the loading overlay.
        /// </summary>
        private void HandleNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var targetUri) && IsExternalScheme(targetUri))
            {
                e.Cancel = true;
                if (targetUri.IsFile)
                {
                    // A page opens no local files.
                    return;
                }

                try
                {
                    // UseShellExecute lets the shell pick the application registered for the
                    // scheme, instead of treating the text as a program path.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(targetUri.ToString())
                    {
                        UseShellExecute = true
                    });
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // No application handles this scheme.
                }

                return;
            }

            // The overlay also returns for in-page navigations that raise this event, and
            // NavigationCompleted hides it again.
            ShowOverlay("Laden...");
        }

        private void HandleNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // A cancelled or replaced navigation leaves the page as it was.
            if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
            {
                return;
            }

            // A successful load hides the overlay and reveals the page.
            if (e.IsSuccess)
            {
                overlay.Visible = false;
                return;
            }

            // Other failures, such as a lost connection, show the message with no help address, so
            // the button retries.
            ShowError(
                "De player kon niet geladen worden. Controleer de internetverbinding en probeer opnieuw.",
                null);
        }

        private void HandleNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Single-window shell: popups are opened in the main view.
            e.Handled = true;
            // The popup's address replaces the current page. That navigation still goes through
            // HandleNavigationStarting, so external schemes are filtered there as well.
            webView.CoreWebView2.Navigate(e.Uri);
        }

        /// <summary>
        /// Raised when the page enters or leaves element fullscreen. If the core is missing, the
        /// value falls back to false. The call is marshalled to the UI thread when needed, because
        /// SetFullscreen changes form properties.
        /// </summary>
        private void HandleContainsFullScreenElementChanged(object sender, object e)
        {
            var fullscreen = webView.CoreWebView2?.ContainsFullScreenElement ?? false;
            if (InvokeRequired)
            {
                BeginInvoke(new System.Action(() => SetFullscreen(fullscreen)));
                return;
            }

            SetFullscreen(fullscreen);
        }

        private static bool IsExternalScheme(Uri uri)
        {
            return uri.Scheme != Uri.UriSchemeHttp &&
                   uri.Scheme != Uri.UriSchemeHttps &&
                   uri.Scheme != "about" &&
                   uri.Scheme != "blob" &&
                   uri.Scheme != "data";
        }

        /// <summary>
        /// Resets the text to white and clears the help address, so a later retry click runs
        /// initialization again.
        /// </summary>
        private void ShowOverlay(string message)
        {
            statusLabel.ForeColor = System.Drawing.Color.White;
            statusLabel.Text = message;
            retryHelpUrl = null;
            overlay.Visible = true;
            overlay.BringToFront();
        }

        /// <summary>
        /// Stops the progress bar, shows the retry button and colours the message. The helpUrl
        /// argument decides both the button's caption and what a click does.
        /// </summary>
        private void ShowError(string message, string helpUrl)
        {
            progressBar.Visible = false;
            retryButton.Visible = true;
            retryHelpUrl = helpUrl;
            statusLabel.ForeColor = System.Drawing.Color.FromArgb(255, 145, 145);
            statusLabel.Text = message;
            overlay.Visible = true;
            overlay.BringToFront();

            if (!string.IsNullOrWhiteSpace(helpUrl))
            {
                retryButton.Text = "WebView2 downloaden";
            }
            else
            {
                retryButton.Text = "Opnieuw proberen";
            }
        }

        /// <summary>
        /// With a help address set, a click only opens that address in the default handler and
        /// leaves the view untouched. Otherwise it starts a full initialization with forceReload.
        /// </summary>
        private async Task HandleRetryClickAsync()
        {
            if (!string.IsNullOrWhiteSpace(retryHelpUrl))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(retryHelpUrl)
                {
                    UseShellExecute = true
                });
                return;
            }

            await InitializeWebViewAsync(forceReload: true);
        }

        private void HandleKeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (e.KeyCode == System.Windows.Forms.Keys.F11)
            {
                ToggleFullscreen();
                e.Handled = true;
                return;
            }

            // Escape is consumed only while in fullscreen. At any other time it passes through to
            // the focused control.
            if (e.KeyCode == System.Windows.Forms.Keys.Escape && isFullscreen)
            {
                ToggleFullscreen();
                e.Handled = true;
            }
        }

        private void ToggleFullscreen()
        {
            SetFullscreen(!isFullscreen);
        }

        /// <summary>
        /// Returning early when the state is unchanged makes duplicate requests harmless, for
        /// example the page's fullscreen event arriving after F11. It also stops the saved window
        /// values from being overwritten with the fullscreen ones.
        /// </summary>
        private void SetFullscreen(bool fullscreen)
        {
            if (fullscreen == isFullscreen)
            {
                return;
            }

            if (fullscreen)
            {
                previousBorderStyle = FormBorderStyle;
                previousWindowState = WindowState;
                previousBounds = Bounds;
                previousTopMost = TopMost;

                // Takes the bounds of the monitor that holds most of the form, so fullscreen
                // covers that monitor only.
                var screen = System.Windows.Forms.Screen.FromControl(this).Bounds;
                // The form is set to Normal before Bounds is assigned, so the new size applies to
                // a visible normal window rather than to a maximized one.
                WindowState = System.Windows.Forms.FormWindowState.Normal;
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
                Bounds = screen;
                TopMost = true;
                BringToFront();
                isFullscreen = true;
                return;
            }

            TopMost = previousTopMost;
            // On restore, the form is set to Normal first so the saved bounds take effect, and
            // only then is the saved state, such as Maximized, applied again.
            WindowState = System.Windows.Forms.FormWindowState.Normal;
            FormBorderStyle = previousBorderStyle;
            Bounds = previousBounds;
            WindowState = previousWindowState;
            isFullscreen = false;
        }
    }
}
