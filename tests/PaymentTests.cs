/*
 * Drives the plug-in's pay, cancel, log upload and delete paths, partly through the Payment window
 * and partly through direct MoolahPaymentBridgeManager calls, against a Terminal named Front Desk
 * started on this machine. Each test gets a fresh Terminal, started in the constructor and stopped
 * in Dispose, since xUnit builds a new class instance per test. The window tests reach the Ready
 * state through TerminalTests.ConnectedPayment, which skips the licence check. Outcomes are set
 * with terminal.Customer while the plug-in waits on the payment.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using MoolahBridge;
using MoolahPaymentBridge;
using OpenDental;
using Xunit;

namespace OpenDentalPoyntPlugin.Tests
{
    /// <summary>Jobs 7, 8, 9 and 11 against the terminal stand-in, begun behind the licence check.</summary>
    public class PaymentTests : IDisposable
    {
        private readonly Terminal terminal = new Terminal("Front Desk");
        /// <summary>
        /// Used by the tests that call MoolahPaymentBridgeManager directly; it names the loopback
        /// address, the same one ConnectedPayment saves.
        /// </summary>
        private static readonly MoolahPaymentBridgeServer server = new MoolahPaymentBridgeServer { ip_address = "127.0.0.1" };

        public PaymentTests()
        {
            terminal.Start();
        }

        public void Dispose()
        {
            terminal.Stop();
        }

        /// <summary>Pays amount through the plug-in's Pay button, as a person who clicked in the window.</summary>
        private static FormPayment StartPayment(out Plugin plugin, string amount = "12.34", string splitTotal = "12.34")
        {
            FormPayment form = TerminalTests.ConnectedPayment(out plugin);
            // Leaves the amount box as the active control, as after typing in it, before the
            // amount and split total are filled and Pay is clicked.
            form.ActiveControl = Ui.Find<TextBox>(form, "textAmount");
            Ui.Find<TextBox>(form, "textAmount").Text = amount;
            Ui.Find<TextBox>(form, "textSplitTotal").Text = splitTotal;
            Ui.Field<Button>(plugin, "butPoynt").PerformClick();
            return form;
        }

        private static string Status(Plugin plugin)
        {
            return Ui.Field<LinkLabel>(plugin, "labelPoyntStatus").Text;
        }

        [Theory]
        [InlineData("COMPLETED card", "Credit Card")]
        [InlineData("COMPLETED cash", "Cash")]
        public void PayCollectsOnTheTerminalAndTheHostSavesTheNote(string customer, string payType)
        {
            Ui.Run(() =>
            {
                FormPayment form = StartPayment(out Plugin plugin);
                Ui.WaitFor(() => Status(plugin) == "Collecting Payment", "Collecting Payment");
                // The host's OK button stays disabled while the terminal collects.
                Assert.False(Ui.Find<Button>(form, "butOK").Enabled);
                Terminal.Payment collected = terminal.Find(terminal.OpenReference);
                // The amount reaches the terminal in cents: 12.34 becomes 1234.
                Assert.Equal(1234, collected.amount);

                terminal.Customer(customer);
                Ui.WaitFor(() => form.PaymentCur != null, "the host to save the payment");
                Assert.Equal(payType, form.PaymentCur.PayType);
                // A card note holds the account id, the first 8 characters of the settlement id
                // and the approval code on three lines; a cash note is only its payment type. Line
                // endings are normalised so the check does not depend on \r\n.
                string expectedNote = payType == "Cash" ? "Payment Type: cash"
                    : collected.account_id + "\nPoynt Transaction ID: #" + collected.settlement_id.Substring(0, 8)
                        + "\nPoynt Approval Code: " + collected.approval_code;
                Assert.Equal(expectedNote, form.PaymentCur.PayNote.Replace("\r\n", "\n"));
                Assert.Equal(DialogResult.OK, form.DialogResult);
            });
        }

        [Theory]
        [InlineData("DECLINED", "Payment Declined")]
        [InlineData("CANCELLED", "Payment Cancelled")]
        [InlineData("FAILED", "Payment Failed")]
        [InlineData("VOIDED", "Payment Voided")]
        [InlineData("REFUNDED", "Payment Refunded")]
        [InlineData("AUTHORIZED", "Payment Authorized.  Still Pending...")]
        public void PayShowsEveryOtherOutcome(string customer, string expected)
        {
            Ui.Run(() =>
            {
                FormPayment form = StartPayment(out Plugin plugin);
                Ui.WaitFor(() => Status(plugin) == "Collecting Payment", "Collecting Payment");
                terminal.Customer(customer);
                Ui.WaitFor(() => Status(plugin) == expected, expected);
                Assert.Null(form.PaymentCur);
                // Only AUTHORIZED leaves OK disabled, since that payment is still pending; the
                // other outcomes give the window back without a saved payment.
                Assert.Equal(customer != "AUTHORIZED", Ui.Find<Button>(form, "butOK").Enabled);
            });
        }

        [Fact]
        public async Task PayOnABusyTerminalShowsItsMessage()
        {
            // A payment with reference other is opened on the terminal before the window exists,
            // so the plug-in's Pay finds it busy and must leave that payment open.
            Assert.Equal("SUCCESS", (await new MoolahPaymentBridgeManager().StartPayment(server, 500, "other")).statusCode);
            Ui.Run(() =>
            {
                StartPayment(out Plugin plugin);
                Ui.WaitFor(() => Status(plugin) == "Poynt is currently processing another payment, please try again when that payment is completed.", "busy");
                Assert.Equal("other", terminal.OpenReference);
            });
        }

        [Theory]
        [InlineData("12.34", "10.00", true, "Split totals must equal payment amount before paying with Poynt Terminal.")]
        [InlineData("0", "0", true, "Total must be greater than $0.00")]
        [InlineData("12.34", "12.34", false, "Please connect to the Poynt Terminal first")]
        [InlineData("twelve", "12.34", true, "Something went wrong... Please check the logs")]
        [InlineData("12.34", "10.00", true, "Split totals must equal payment amount before paying with Poynt Terminal.", "textTotal")]
        public void PayRefusesBeforeAskingTheTerminal(string amount, string splitTotal, bool connected, string expected, string splitBox = "textSplitTotal")
        {
            Ui.Run(() =>
            {
                // Rows with connected false open the window without a saved terminal, so the
                // connection check is the one that refuses.
                FormPayment form = connected ? TerminalTests.ConnectedPayment(out Plugin plugin) : Ui.OpenPayment(out plugin, checkingLicense: false);
                Ui.Find<TextBox>(form, "textAmount").Text = amount;
                // textSplitTotal first matches the amount; only the box named by splitBox then
                // gets the differing split total, so the textTotal row expects the mismatch to be
                // found through that box alone.
                Ui.Find<TextBox>(form, "textSplitTotal").Text = amount;
                if (splitBox == "textTotal")
                {
                    // A host version whose Payment window names its split total box textTotal.
                    form.Controls.Add(new TextBox { Name = "textTotal" });
                }
                Ui.Find<TextBox>(form, splitBox).Text = splitTotal;
                // The click handler itself: without a connection the Pay button is disabled.
                typeof(Plugin).GetMethod("butPoyntPay_Click", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(plugin, new object[] { null, EventArgs.Empty });
                // A condition that is never true makes this pump for the full 500 ms, after which
                // exactly one message must have appeared and no payment reached the terminal.
                Ui.Pump(() => false, 500);
                Assert.Equal(new[] { expected }, Ui.Messages);
                Assert.Null(terminal.OpenReference);
            });
        }

        [Fact]
        public void ClosingTheWindowWhileCollectingCancelsOnTheTerminalAndStopsThePoll()
        {
            Ui.Run(() =>
            {
                FormPayment form = StartPayment(out Plugin plugin);
                Ui.WaitFor(() => Status(plugin) == "Collecting Payment", "Collecting Payment");
                string reference = terminal.OpenReference;

                // Closing the window must cancel the open payment on the terminal and ask the
                // status poll to stop, without any message box.
                form.Close();
                Ui.WaitFor(() => terminal.Find(reference).status == "CANCELLED", "the terminal to cancel");
                Ui.WaitFor(() => Ui.Field<BackgroundWorker>(plugin, "paymentStatusBackgroundWorker").CancellationPending, "the poll to stop");
                Assert.Empty(Ui.Messages);
            });
        }

        [Theory]
        [InlineData("any stored text", "Logs uploaded: Your customer number is .  Uploaded 0 files")]
        [InlineData("", "Log upload failed")]
        public void SendLogsGathersTheLogsAndUploadsWithAStoredLicence(string storedLicense, string expected)
        {
            Ui.Run(() =>
            {
                TerminalTests.ConnectedPayment(out Plugin plugin);
                ProgramSettings.Save("globalLicense", storedLicense);
                string upload = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Moolah", "Logs", "upload");
                if (Directory.Exists(upload))
                {
                    // The upload folder is removed first so the file checks below see only what
                    // this upload gathered.
                    Directory.Delete(upload, true);
                }

                // Label has no PerformClick, so the protected OnClick is called by reflection to
                // raise its Click event.
                typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(Ui.Field<Label>(plugin, "labelSendLogs"), new object[] { EventArgs.Empty });
                // The upload can be slow, so this waits up to 60 seconds for the second message.
                Ui.WaitFor(() => Ui.Messages.Count == 2, "the upload's report", 60000);
                Assert.Equal(new[] { "Uploading log file", expected }, Ui.Messages);
                // Log files appear in the upload folder only when a licence is stored; with none,
                // the upload fails and nothing is gathered.
                Assert.Equal(storedLicense != "", File.Exists(Path.Combine(upload, "1.log")));
                Assert.Equal(storedLicense != "", File.Exists(Path.Combine(upload, "moolah_payment_bridge.log")));
            });
        }

        [Fact]
        public async Task DeleteCallsForgetPaymentsOnTheTerminal()
        {
            MoolahPaymentBridgeManager manager = new MoolahPaymentBridgeManager();
            await manager.StartPayment(server, 100, "first");
            // The first payment is completed before the second starts, since the busy test shows
            // that an open payment blocks a new one.
            terminal.Customer("COMPLETED");
            await manager.StartPayment(server, 200, "second");

            Assert.True(await manager.deletePayment(server, "first"));
            Assert.Null(terminal.Find("first"));
            Assert.NotNull(terminal.Find("second"));
            // Deleting a reference that is already gone returns false.
            Assert.False(await manager.deletePayment(server, "first"));

            Assert.True(await manager.deleteAllPayments(server));
            Assert.Null(terminal.Find("second"));
        }

        [Fact]
        public async Task TerminalCallsReportANetworkFailureAsAnException()
        {
            // With the terminal stopped, each manager call reports EXCEPTION in statusCode instead
            // of throwing.
            terminal.Stop();
            MoolahPaymentBridgeManager manager = new MoolahPaymentBridgeManager();
            Assert.Equal("EXCEPTION", (await manager.StartPayment(server, 100, "unreached")).statusCode);
            Assert.Equal("EXCEPTION", (await manager.checkPaymentProgress(server, "unreached")).statusCode);
            Assert.Equal("EXCEPTION", (await manager.CancelPaymentCollection(server, "unreached")).statusCode);
        }
    }
}
