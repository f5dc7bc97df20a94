/*
 * Checks what loading the plug-in into the host's Payment window does: the Moolah tab with its
 * buttons, the processor panels moved onto their own tabs, the log file and the assembly resolve
 * handler. It also checks that the licence status keeps the Pay and Connect buttons disabled. The
 * last test drives the licence dialog alone, without the Payment window.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using OpenDental;
using Xunit;

namespace OpenDentalPoyntPlugin.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadAddsMoolahTabMovesProcessorsAndWritesLog()
        {
            Ui.Run(() =>
            {
                FormPayment form = Ui.OpenPayment(out Plugin plugin);

                // Single fails the test if the window holds no TabControl or more than one.
                TabControl tabs = form.Controls.OfType<TabControl>().Single();
                Assert.Equal(new[] { "Moolah", "PayConnect", "PaySimple", "Care Credit", "Global Payments" },
                    tabs.TabPages.Cast<TabPage>().Select(t => t.Text));
                string[] moolahButtons = tabs.TabPages[0].Controls.OfType<Button>().Select(b => b.Text).ToArray();
                Assert.Contains("Pay", moolahButtons);
                Assert.Contains("Connect to Poynt", moolahButtons);
                // Index 1 is the PayConnect tab and index 4 is Global Payments, per the order
                // asserted above.
                Assert.Same(tabs.TabPages[1], Ui.Find<Panel>(form, "panelXcharge").Parent);
                Assert.Same(tabs.TabPages[4], Ui.Find<Panel>(form, "panelEdgeExpress").Parent);
                Assert.True(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Moolah", "Logs", "moolah_payment_bridge.log")));

                // The plug-in's resolve handler answers for its JSON library alone.
                FileNotFoundException missing = Assert.Throws<FileNotFoundException>(() => Assembly.Load("No.Such.Assembly"));
                // A name the handler does not claim must still fail with the runtime's own error,
                // which names the assembly.
                Assert.Contains("No.Such.Assembly", missing.Message);
            });
        }

        [Theory]
        [InlineData("", "No license, click to activate")]
        [InlineData("any stored text", "License is deactivated, contact support")]
        public void LicenceStatusShowsAndKeepsPayAndConnectDisabled(string storedLicense, string expected)
        {
            Ui.Run(() =>
            {
                // Written before the window opens; Ui.Run has already emptied the stored settings,
                // so the empty row means no licence at all.
                ProgramSettings.Save("globalLicense", storedLicense);
                Ui.OpenPayment(out Plugin plugin);

                Label status = Ui.Field<Label>(plugin, "labelLicenseStatus");
                // The label may change after the window shows, so the test pumps messages until it
                // reads the expected text rather than reading it once.
                Ui.WaitFor(() => status.Text == expected, expected);
                Assert.False(Ui.Field<Button>(plugin, "butPoynt").Enabled);
                Assert.False(Ui.Field<Button>(plugin, "butPoyntConnect").Enabled);
            });
        }

        [Fact]
        public void LicenceDialogActivateAsksForAKeyThenIsRefused()
        {
            Ui.Run(() =>
            {
                LicenseControlForm dialog = new LicenseControlForm();
                dialog.Show();
                Label status = Ui.Field<Label>(dialog, "labelStatus");
                Ui.WaitFor(() => status.Text == "No license, click to activate", "licence status");
                Assert.False(Ui.Field<Button>(dialog, "buttonStatus").Enabled);

                TextBox log = Ui.Field<TextBox>(dialog, "textBoxLog");
                Button activate = Ui.Field<Button>(dialog, "buttonActivate");
                // The first click comes with the fingerprint box untouched and is refused at once
                // in the log; the second click has a key, and its refusal arrives later, hence
                // WaitFor.
                activate.PerformClick();
                Assert.Contains("Please enter a valid registration key.", log.Text);

                Ui.Field<TextBox>(dialog, "textBoxFingerprint").Text = "ABCD-1234";
                activate.PerformClick();
                Ui.WaitFor(() => log.Text.Contains("Couldn't get a valid license, contact support."), "refusal");
            });
        }
    }
}
