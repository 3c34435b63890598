/*
 * Drives fSimpleClient in process. It clicks cmdRun once synchronously and once with chkAsync
 * checked, and each time checks that the property grid ends up showing a SimpleInfo record.
 */
namespace WCFHelpers.Tests {
    using System;
    using System.Diagnostics;
    using System.Windows.Forms;
    using WCFHelpers.Test.Contract;
    using WCFHelpers.Test.WindowsClient;
    using Xunit;

    /// <summary>
    /// The form as Program starts it, clicked under Xvfb against the running test service.
    /// </summary>
    public class WindowsClientTests {
        /// <summary>
        /// Indexed by Id, so a record with Id 2 must be named Two.
        /// </summary>
        private static readonly string[] Names = { "Zero", "One", "Two", "Three", "Four" };

        private static void AssertRecord(object selected) {
            var info = Assert.IsType<SimpleInfo>(selected);
            Assert.Equal(Names[info.Id], info.Name);
        }

        [Fact]
        public void GetInformationShowsARecordOfTheService() {
            using (var form = new fSimpleClient()) {
                form.Show();
                var grid = (PropertyGrid)form.Controls["pGrid"];
                var label = form.Controls["lblRes"];

                ((Button)form.Controls["cmdRun"]).PerformClick();
                AssertRecord(grid.SelectedObject);

                ((CheckBox)form.Controls["chkAsync"]).Checked = true;
                ((Button)form.Controls["cmdRun"]).PerformClick();
                // Right after the asynchronous click the label reads Fetching... and the grid is
                // disabled, so the call has not completed inline.
                Assert.Equal("Fetching...", label.Text);
                Assert.False(grid.Enabled);
                var watch = Stopwatch.StartNew();
                // DoEvents pumps the form's messages until the label changes or 60 seconds pass,
                // so the completion can update the form.
                while (label.Text == "Fetching..." && watch.Elapsed < TimeSpan.FromSeconds(60))
                    Application.DoEvents();
                Assert.Equal("Result: SimpleInfo", label.Text);
                Assert.True(grid.Enabled);
                AssertRecord(grid.SelectedObject);
            }
        }
    }
}
