/*
 * Checks the evaluation warning dialog. A Windows Forms timer inspects and closes the dialog while
 * DisplayEvaluationWarning blocks in its modal message loop.
 */
using System;
using System.Linq;
using System.Windows.Forms;

using LorlaVex.Licensing.Client.Verification.Helpers;
using Xunit;

namespace LorlaVex.Tests
{
    /// <summary>
    /// The nag screen, on a display (the tests run under Xvfb).
    /// </summary>
    public class NagScreenTests
    {
        [Fact]
        public void EvaluationWarningListsTheProductsWithTheirDates()
        {
            NagScreenHelper helper = new NagScreenHelper();
            helper.AddProduct("Tool", new DateTime(2027, 1, 5));
            helper.AddProduct("Suite", new DateTime(2026, 12, 24));
            string caption = null;
            string[] rows = null;
            // A Windows Forms timer ticks only while a message loop runs, so it fires inside the
            // modal dialog's loop.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += delegate
            {
                timer.Stop();
                // The most recently opened form is taken to be the dialog that
                // DisplayEvaluationWarning shows.
                Form shown = Application.OpenForms[Application.OpenForms.Count - 1];
                ListView products = shown.Controls.OfType<ListView>().Single();
                caption = shown.Text;
                rows = products.Items.Cast<ListViewItem>().Select(i => i.Text + " " + i.SubItems[1].Text).ToArray();
                shown.Close();
            };
            timer.Start();

            helper.DisplayEvaluationWarning();

            Assert.Equal("Evaluation Expiration", caption);
            // Rows come out sorted by date, not in the order added, with dates written as
            // year-month-day.
            Assert.Equal(new[] { "Suite 2026-12-24", "Tool 2027-01-05" }, rows);
        }
    }
}
