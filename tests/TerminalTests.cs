/*
 * Covers finding, connecting to and disconnecting from the terminal: the connection dialog's scan
 * and IP check, the Ready and lost-connection states of the plug-in's status label, reconnecting
 * through the dialog, and Disconnect during a collection. A Terminal named Front Desk is started
 * for each test and stopped in Dispose. ConnectedPayment is shared with PaymentTests as the way to
 * reach a Ready Payment window.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MoolahBridge;
using MoolahPaymentBridge;
using Newtonsoft.Json;
using OpenDental;
using Xunit;

namespace OpenDentalPoyntPlugin.Tests
{
    /// <summary>Jobs 4, 5 and 6 against the terminal stand-in, begun behind the licence check.</summary>
    public class TerminalTests : IDisposable
    {
        private readonly Terminal terminal = new Terminal("Front Desk");

        public TerminalTests()
        {
            terminal.Start();
        }

        public void Dispose()
        {
            terminal.Stop();
        }

        /// <summary>The Payment window with a saved terminal, once the plug-in shows it "Ready".</summary>
        internal static FormPayment ConnectedPayment(out Plugin plugin)
        {
            // Saving serverData before the window opens gives the plug-in a terminal to reach at
            // once, and checkingLicense false skips the licence check, so the test starts at the
            // connection state.
            ProgramSettings.Save("serverData", JsonConvert.SerializeObject(new MoolahPaymentBridgeServer { ip_address = "127.0.0.1", serverName = "Front Desk" }));
            FormPayment form = Ui.OpenPayment(out plugin, checkingLicense: false);
            LinkLabel status = Ui.Field<LinkLabel>(plugin, "labelPoyntStatus");
            Ui.WaitFor(() => status.Text == "Ready", "Ready");
            return form;
        }

        [Fact]
        public void ConnectionDialogScansChecksTheIpAndSavesTheTerminal()
        {
            Ui.Run(() =>
            {
                MoolahPaymentBridgeConnectionForm dialog = new MoolahPaymentBridgeConnectionForm();
                dialog.Show();
                ListBox list = Ui.Field<ListBox>(dialog, "listTablets");
                // The scan runs after the dialog shows, so the test waits until the first terminal
                // is listed.
                Ui.WaitFor(() => list.Items.Count > 0, "the scan to list the terminal");
                Assert.Equal("Front Desk", list.GetItemText(list.Items[0]));
                list.SelectedIndex = 0;
                TextBox ip = Ui.Field<TextBox>(dialog, "txtIPAddress");
                Assert.Equal("127.0.0.1", ip.Text);

                list.ClearSelected();
                Button connect = Ui.Field<Button>(dialog, "btnConnect");
                ip.Text = "127.0.0.300";
                Assert.False(connect.Enabled);
                ip.Text = "127.0.0.1";
                Assert.True(connect.Enabled);
                connect.PerformClick();
                Ui.WaitFor(() => dialog.DialogResult == DialogResult.OK, "Connect to close the dialog");

                // Connect stores the chosen terminal as JSON under serverData, the same form
                // ConnectedPayment writes.
                MoolahPaymentBridgeServer saved = JsonConvert.DeserializeObject<MoolahPaymentBridgeServer>(ProgramSettings.GetString("serverData"));
                Assert.Equal("Front Desk", saved.serverName);
                Assert.Equal("127.0.0.1", saved.ip_address);
            });
        }

        [Fact]
        public void StatusShowsReadyThenConnectionLostAndConnectReconnects()
        {
            Ui.Run(() =>
            {
                ConnectedPayment(out Plugin plugin);
                LinkLabel status = Ui.Field<LinkLabel>(plugin, "labelPoyntStatus");
                Button connect = Ui.Field<Button>(plugin, "butPoyntConnect");
                Assert.Equal("Front Desk (127.0.0.1)", Ui.Field<Label>(plugin, "labelConnectionStatus").Text);
                Assert.Equal("Disconnect", connect.Text);

                // Stopping the terminal must turn the status into a More info link and set the
                // button back to Connect to Poynt.
                terminal.Stop();
                Ui.WaitFor(() => status.Text == "Connection lost.  More info.", "Connection lost");
                Assert.Equal("Connect to Poynt", connect.Text);
                // LinkLabel's protected OnLinkClicked is invoked by reflection with its first
                // link, as a click on More info would.
                typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(status, new object[] { new LinkLabelLinkClickedEventArgs(status.Links[0]) });
                Assert.StartsWith("Open Dental can disconnect from the Poynt device", Ui.Messages.Single());

                // Connect after the error opens the connection dialog; a person types the IP and connects.
                BackgroundWorker firstPoll = Ui.Field<BackgroundWorker>(plugin, "paymentStatusBackgroundWorker");
                terminal.Start();
                // This WinForms timer ticks on the UI thread's message loop, which keeps turning
                // while the dialog opened by the Connect click waits. It therefore plays the
                // person who types the IP and presses Connect, and it is started before the click
                // for that reason.
                Timer person = new Timer { Interval = 100 };
                person.Tick += (sender, e) =>
                {
                    MoolahPaymentBridgeConnectionForm dialog = Application.OpenForms.OfType<MoolahPaymentBridgeConnectionForm>().FirstOrDefault();
                    if (dialog != null)
                    {
                        person.Stop();
                        Ui.Field<TextBox>(dialog, "txtIPAddress").Text = "127.0.0.1";
                        Ui.Field<Button>(dialog, "btnConnect").PerformClick();
                    }
                };
                person.Start();
                connect.PerformClick();
                Ui.WaitFor(() => status.Text == "Ready", "Ready again");
                // Reconnecting must start a new status poll and ask the old one to cancel, rather
                // than leave two running.
                Assert.NotSame(firstPoll, Ui.Field<BackgroundWorker>(plugin, "paymentStatusBackgroundWorker"));
                Assert.True(firstPoll.CancellationPending, "the first poll was left running");
            });
        }

        [Fact]
        public void DisconnectCancelsTheCollectionAndForgetsTheTerminal()
        {
            Ui.Run(() =>
            {
                FormPayment form = ConnectedPayment(out Plugin plugin);
                Ui.Find<TextBox>(form, "textAmount").Text = "12.34";
                Ui.Find<TextBox>(form, "textSplitTotal").Text = "12.34";
                Ui.Field<Button>(plugin, "butPoynt").PerformClick();
                Ui.WaitFor(() => Ui.Field<LinkLabel>(plugin, "labelPoyntStatus").Text == "Collecting Payment", "Collecting Payment");
                string reference = terminal.OpenReference;

                Button connect = Ui.Field<Button>(plugin, "butPoyntConnect");
                // While connected, this button reads Disconnect; clicking it during a collection
                // cancels the open payment on the terminal and clears the saved serverData.
                connect.PerformClick();
                Ui.WaitFor(() => ProgramSettings.GetString("serverData") == "", "serverData cleared");
                Assert.Equal("CANCELLED", terminal.Find(reference).status);
                Ui.WaitFor(() => connect.Text == "Connect to Poynt", "Connect to Poynt");
                Assert.Equal("Not Connected", Ui.Field<LinkLabel>(plugin, "labelPoyntStatus").Text);
            });
        }
    }
}
