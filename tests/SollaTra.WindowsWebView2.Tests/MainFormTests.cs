using System;
using System.Linq;
using System.Threading;
using Xunit;

// The tests share one display and the process environment.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SollaTra.WindowsWebView2.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void StartWindowShowsTheLoadingOverlay()
        {
            using (var form = Start())
            {
                Assert.Equal("BraleNo TV", form.Text);
                Assert.True(Overlay(form).Visible);
                Assert.Contains(Status(form).Text, new[] { "Player starten...", "Laden..." });
                Assert.True(Bar(form).Visible);
                Assert.False(Button(form).Visible);
            }
        }

        private static MainForm Start()
        {
            // As under Application.Run, awaited work comes back to this thread's message queue.
            SynchronizationContext.SetSynchronizationContext(new System.Windows.Forms.WindowsFormsSynchronizationContext());
            var form = new MainForm();
            form.Show();
            return form;
        }

        private static System.Windows.Forms.Panel Overlay(MainForm form) => form.Controls.OfType<System.Windows.Forms.Panel>().Single();

        // The overlay's rows: spacer, title, status, progress bar, button.
        private static System.Windows.Forms.Control Row(MainForm form, int row) => Overlay(form).Controls[0].Controls[row];

        private static System.Windows.Forms.Label Status(MainForm form) => (System.Windows.Forms.Label)Row(form, 2);

        private static System.Windows.Forms.ProgressBar Bar(MainForm form) => (System.Windows.Forms.ProgressBar)Row(form, 3);

        private static System.Windows.Forms.Button Button(MainForm form) => (System.Windows.Forms.Button)Row(form, 4);
    }
}
