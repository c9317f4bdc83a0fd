/*
 * Drives MainForm through loading, load errors, retries, a missing runtime, start failures, link
 * handling and fullscreen, showing the form on the test thread and pumping its messages. Start
 * installs a WindowsFormsSynchronizationContext so awaited work comes back to that thread, and
 * PumpUntil runs DoEvents until a condition holds. Overlay controls are found by their position,
 * page actions are played through CoreWebView2, and LocalServer supplies a page that loads.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

// The tests share one display and the process environment.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SollaTra.WindowsWebView2.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// Several tests compare this exactly, so it must change together with the form's error
        /// text.
        /// </summary>
        private const string LoadError = "De player kon niet geladen worden. Controleer de internetverbinding en probeer opnieuw.";

        [Fact]
        public void StartWindowShowsTheLoadingOverlay()
        {
            using (var form = Start())
            {
                Assert.Equal("BraleNo TV", form.Text);
                Assert.True(Overlay(form).Visible);
                // Either text passes, since start-up may or may not have reached the first
                // navigation when Show returns.
                Assert.Contains(Status(form).Text, new[] { "Player starten...", "Laden..." });
                Assert.True(Bar(form).Visible);
                Assert.False(Button(form).Visible);
            }
        }

        [Fact]
        public void PopupLoadsInTheSameViewAndHidesTheOverlay()
        {
            // StartAndFail waits out the first load, so its completion cannot touch the overlay
            // during the popup check.
            using (var server = new LocalServer())
            using (var form = StartAndFail())
            {
                // True means the form set Handled, and loading shows at once because the popup
                // opens in this view.
                Assert.True(Core(form).RequestNewWindowFromPage(server.Url + "popup"));
                Assert.Equal("Laden...", Status(form).Text);
                // The local server answers 200, so the navigation succeeds and the overlay goes.
                PumpUntil(() => !Overlay(form).Visible);
            }
        }

        [Fact]
        public void LoadErrorRetryLoadsThePageAgain()
        {
            using (var form = StartAndFail())
            {
                Assert.Equal(LoadError, Status(form).Text);
                Assert.Equal(System.Drawing.Color.FromArgb(255, 145, 145), Status(form).ForeColor);
                Assert.False(Bar(form).Visible);
                Assert.Equal("Opnieuw proberen", Button(form).Text);

                Button(form).PerformClick();
                Assert.Equal("Laden...", Status(form).Text);
                Assert.Equal(System.Drawing.Color.White, Status(form).ForeColor);
                Assert.True(Bar(form).Visible);
                Assert.False(Button(form).Visible);
                // The reload fails as the first load did, so the error and the button come back.
                PumpUntil(() => Button(form).Visible);
                Assert.Equal(LoadError, Status(form).Text);
            }
        }

        [Fact]
        public void MissingRuntimeOffersTheDownload()
        {
            // A fresh GUID folder under the temp path does not exist, so
            // CoreWebView2Environment.CreateAsync throws WebView2RuntimeNotFoundException.
            using (new EnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())))
            using (var form = Start())
            {
                // This is checked without pumping, so the form must report the missing runtime by
                // the time Show returns.
                Assert.StartsWith("Microsoft Edge WebView2 Runtime ontbreekt.", Status(form).Text);
                Assert.True(Button(form).Visible);
                Assert.Equal("WebView2 downloaden", Button(form).Text);
            }
        }

        [Fact]
        public void StartFailureShowsItsReasonAndRetryLoadsThePlayer()
        {
            // LocalApplicationData lies under XDG_DATA_HOME; a file there keeps the user data folder from being created.
            var file = Path.GetTempFileName();
            using (var dataHome = new EnvironmentVariable("XDG_DATA_HOME", file))
            using (var form = Start())
            {
                Assert.StartsWith("BraleNo TV kon niet starten: ", Status(form).Text);
                Assert.Equal("Opnieuw proberen", Button(form).Text);

                // Restoring the variable before the retry lets the user data folder be created.
                dataHome.Dispose();
                Button(form).PerformClick();
                // Navigate sets Source itself, so a started navigation to the player shows here at
                // once.
                Assert.Equal(AppConfig.AppUrl, Core(form).Source);
            }

            File.Delete(file);
        }

        [Fact]
        public void OnlyNonWebLinksAreHandedToTheSystem()
        {
            using (var server = new LocalServer())
            using (var form = StartAndFail())
            {
                var core = Core(form);
                // Loading a working page first hides the overlay, so the checks below show whether
                // a link starts a load.
                core.Navigate(server.Url);
                PumpUntil(() => !Overlay(form).Visible);
                foreach (var uri in new[] { "mailto:info@example.com", "tel:+31201234567" })
                {
                    core.Navigate(uri);
                    // After 200 ms of pumping the overlay must still be hidden, which means the
                    // link started no load.
                    PumpFor(200);
                    Assert.False(Overlay(form).Visible);
                }

                // Each of these stays in the view: loading shows at once, and the navigation then
                // ends with the error button.
                foreach (var uri in new[] { "http://127.0.0.1:1/", "https://127.0.0.1:1/", "about:blank", "blob:http://127.0.0.1:1/id", "data:text/plain,x" })
                {
                    core.Navigate(uri);
                    Assert.Equal("Laden...", Status(form).Text);
                    PumpUntil(() => Button(form).Visible);
                }
            }
        }

        [Fact]
        public void FullscreenFollowsKeysAndThePage()
        {
            using (var form = Start())
            {
                var windowed = form.Bounds;
                var screen = System.Windows.Forms.Screen.FromControl(form).Bounds;
                void AssertFullscreen(bool fullscreen)
                {
                    // Fullscreen means a borderless, topmost window sized to the screen, and
                    // WindowState stays Normal in both states.
                    Assert.Equal(fullscreen ? System.Windows.Forms.FormBorderStyle.None : System.Windows.Forms.FormBorderStyle.Sizable, form.FormBorderStyle);
                    Assert.Equal(fullscreen ? screen : windowed, form.Bounds);
                    Assert.Equal(fullscreen, form.TopMost);
                    Assert.Equal(System.Windows.Forms.FormWindowState.Normal, form.WindowState);
                }

                Key(form, System.Windows.Forms.Keys.Escape);
                AssertFullscreen(false);
                Key(form, System.Windows.Forms.Keys.F11);
                AssertFullscreen(true);
                Key(form, System.Windows.Forms.Keys.Escape);
                AssertFullscreen(false);
                Key(form, System.Windows.Forms.Keys.F11);
                Key(form, System.Windows.Forms.Keys.F11);
                AssertFullscreen(false);

                var core = Core(form);
                core.SetFullScreenElementFromPage(true);
                AssertFullscreen(true);
                // The event is raised from a worker thread, so the form has to pass the change
                // back to the UI thread before TopMost clears.
                Task.Run(() => core.SetFullScreenElementFromPage(false));
                PumpUntil(() => !form.TopMost);
                AssertFullscreen(false);
            }
        }

        /// <summary>
        /// Shows a MainForm on the test thread without Application.Run, so tests pump its messages
        /// themselves.
        /// </summary>
        private static MainForm Start()
        {
            // As under Application.Run, awaited work comes back to this thread's message queue.
            SynchronizationContext.SetSynchronizationContext(new System.Windows.Forms.WindowsFormsSynchronizationContext());
            var form = new MainForm();
            form.Show();
            return form;
        }

        /// <summary>
        /// Returns once the first load has failed and the retry button shows.
        /// </summary>
        private static MainForm StartAndFail()
        {
            var form = Start();
            PumpUntil(() => Button(form).Visible);
            return form;
        }

        /// <summary>
        /// Polls in 10 ms steps for up to 20 seconds, and the final Assert turns a timeout into a
        /// failure instead of a hang.
        /// </summary>
        private static void PumpUntil(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (!condition() && DateTime.UtcNow < deadline)
            {
                PumpFor(10);
            }

            Assert.True(condition());
        }

        /// <summary>
        /// DoEvents runs on both sides of the sleep, so messages posted while sleeping are handled
        /// before returning.
        /// </summary>
        private static void PumpFor(int milliseconds)
        {
            System.Windows.Forms.Application.DoEvents();
            Thread.Sleep(milliseconds);
            System.Windows.Forms.Application.DoEvents();
        }

        /// <summary>
        /// OnKeyDown is protected, so reflection calls it; the virtual call reaches the form's
        /// override and raises KeyDown.
        /// </summary>
        private static void Key(MainForm form, System.Windows.Forms.Keys key)
        {
            typeof(System.Windows.Forms.Control)
                .GetMethod("OnKeyDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(form, new object[] { new System.Windows.Forms.KeyEventArgs(key) });
        }

        /// <summary>
        /// Single throws unless the form directly holds exactly one WebView2.
        /// </summary>
        private static CoreWebView2 Core(MainForm form) => form.Controls.OfType<WebView2>().Single().CoreWebView2;

        private static System.Windows.Forms.Panel Overlay(MainForm form) => form.Controls.OfType<System.Windows.Forms.Panel>().Single();

        // The overlay's rows: spacer, title, status, progress bar, button.
        private static System.Windows.Forms.Control Row(MainForm form, int row) => Overlay(form).Controls[0].Controls[row];

        private static System.Windows.Forms.Label Status(MainForm form) => (System.Windows.Forms.Label)Row(form, 2);

        private static System.Windows.Forms.ProgressBar Bar(MainForm form) => (System.Windows.Forms.ProgressBar)Row(form, 3);

        private static System.Windows.Forms.Button Button(MainForm form) => (System.Windows.Forms.Button)Row(form, 4);

        /// <summary>
        /// Sets a process environment variable until Dispose restores the earlier value; a variable
        /// that was unset is removed again.
        /// </summary>
        private sealed class EnvironmentVariable : IDisposable
        {
            private readonly string name;
            private readonly string previous;

            public EnvironmentVariable(string name, string value)
            {
                this.name = name;
                previous = Environment.GetEnvironmentVariable(name);
                Environment.SetEnvironmentVariable(name, value);
            }

            public void Dispose() => Environment.SetEnvironmentVariable(name, previous);
        }

        // Answers every request on 127.0.0.1 with 200.
        private sealed class LocalServer : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();

            public LocalServer()
            {
                var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                // Port 0 lets the system pick a free port, and the probe is stopped so
                // HttpListener can bind that port.
                Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
                probe.Stop();
                // The prefix ends with a slash, as HttpListener requires, and tests append paths
                // such as popup to it.
                listener.Prefixes.Add(Url);
                listener.Start();
                Task.Run(Serve);
            }

            public string Url { get; }

            public void Dispose() => listener.Close();

            /// <summary>
            /// Closing each response without a body sends status 200; after Close, GetContextAsync
            /// throws and the loop ends.
            /// </summary>
            private async Task Serve()
            {
                try
                {
                    while (true)
                    {
                        (await listener.GetContextAsync()).Response.Close();
                    }
                }
                catch (Exception)
                {
                    // The listener was closed.
                }
            }
        }
    }
}
