/*
 * Drives the activation dialog through its private controls, read by reflection, and checks the
 * status label, the activate button and the dialog result after each click. Each test opens a
 * fresh dialog through Open, which calls Support.Init, shows the form and pumps the message queue
 * once so its controls exist before they are clicked.
 */
using System.Reflection;
using System.Windows.Forms;
using ARES.WinForms;
using Xunit;

namespace ARES.Tests
{
    /// <summary>
    /// The activation dialog that the plain start stops at, used through its own buttons.
    /// </summary>
    public class ActivationFormTests
    {
        /// <summary>
        /// Reads a private instance field of ActivationForm by name. If the field is renamed,
        /// GetField returns null and the null-forgiving dereference throws, so the test fails at
        /// this lookup.
        /// </summary>
        private static T Field<T>(Form form, string name) =>
            (T)typeof(ActivationForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

        private static ActivationForm Open()
        {
            Support.Init();
            var form = new ActivationForm();
            form.Show();
            Application.DoEvents();
            return form;
        }

        [Fact]
        public void Activate_EmptyKeyAsksForKey_WrongKeyShowsErrorAndReenables()
        {
            using var form = Open();
            var key = Field<TextBox>(form, "_txtKey");
            var status = Field<Label>(form, "_lblStatus");
            var activate = Field<Button>(form, "_btnActivate");

            key.Text = "   ";
            activate.PerformClick();
            Assert.Equal("Please paste your ARES license key first.", status.Text);

            // A key of the right shape that fails validation. Afterwards the button is enabled
            // again with its original caption, and the dialog result stays None, so the form stays
            // open for another try.
            key.Text = "ARES-LIFE-0000-1111-2222-ABCD";
            activate.PerformClick();
            Assert.StartsWith("[ ERROR: Invalid License Key", status.Text);
            Assert.True(activate.Enabled);
            Assert.Equal("[ACTIVATE MACHINE & LAUNCH]", activate.Text);
            Assert.Equal(DialogResult.None, form.DialogResult);
        }

        [Fact]
        public void CancelAndCloseButtons_CloseWithCancel()
        {
            using (var form = Open())
            {
                Field<Button>(form, "_btnCancel").PerformClick();
                Assert.Equal(DialogResult.Cancel, form.DialogResult);
                Assert.False(form.Visible);
            }
            using (var form = Open())
            {
                // The close button is taken as the last Button among the children of the second
                // top-level control, so this test depends on that control order.
                var titleBar = form.Controls[1];
                Button close = null!;
                foreach (Control c in titleBar.Controls) if (c is Button b) close = b;
                close.PerformClick();
                Assert.Equal(DialogResult.Cancel, form.DialogResult);
                Assert.False(form.Visible);
            }
        }
    }
}
