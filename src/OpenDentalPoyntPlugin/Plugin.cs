/*
 * Adds a card-terminal panel to the host's payment form and runs payments through a networked
 * payment bridge. When the form finishes loading, HookAddCode sets up file logging and builds a
 * tab control holding the new Pay and Connect controls. It also moves the form's existing
 * processor controls into that tab control, then checks the license and connects to the saved
 * server. The saved server is a JSON string under the ProgramSettings key "serverData", which
 * GetCurrentServer parses again on every call. A BackgroundWorker polls the bridge and writes the
 * shared pluginStatus field, and refreshUI maps that state onto labels and buttons on the UI
 * thread. When a tracked payment turns COMPLETED, the poll fills the note, picks the pay type and
 * clicks the form's OK button.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using OpenDental;
using OpenDental.UI;
using System.Windows.Forms;
using OpenDentBusiness;
using System.Threading;
using PoyntPOSBridge;
using CodeBase;
using Button = OpenDental.UI.Button;
using TabControl = System.Windows.Forms.TabControl;
using TabPage = System.Windows.Forms.TabPage;
using CheckBox = System.Windows.Forms.CheckBox;
using Label = System.Windows.Forms.Label;
using System.Drawing;
using MoolahPaymentBridge;
using MoolahUpdatesLibrary;
using OpenDentalPoyntPlugin.MoolahPaymentBridge;
using OpenDentalPoyntPlugin.MoolahPaymentBridge.objects;
using OpenDentalPoyntPlugin.Properties;
using log4net;
using System.Diagnostics;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace OpenDentalPoyntPlugin
{
    /// <summary>
    /// One instance serves the payment form it is hooked into. Fields such as mPaymentForm, butOk,
    /// butPoynt and the status labels are only set by addPoyntButtons, so they must exist before
    /// refreshUI, CheckLicenseStatus or the payment methods touch them; HookAddCode keeps that
    /// order.
    /// </summary>
    public class Plugin : OpenDentBusiness.PluginBase
    {
        /// <summary>
        /// Shared by every instance. Output only reaches a file once the Load_end hook has attached
        /// the rolling appender, or if the repository was already configured elsewhere.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Static and read only by SendPoyntPOSBridgePayment; no shown code assigns it.
        /// </summary>
        private static PoyntPOSApi mPoyntApi = null;

        /// <summary>
        /// When true, a valid license gates initConnection and the license label is shown. When
        /// false, the connection starts without a check and the label is hidden.
        /// </summary>
        private bool checkingLicense = true;
        private OpenDental.FormPayment mPaymentForm = null;
        private Label labelLicenseStatus = null;
        private Label labelPoyntStatusText = null;
        private LinkLabel labelPoyntStatus = null;
        private Label labelSendLogs = null;
        private Label labelVersion = null;
        private Label labelConnectionStatusText = null;
        private Label labelConnectionStatus = null;
        private CheckBox autoClose = null;
        private ListBoxOD listPayType = null;
        private System.Windows.Forms.Button butOk = null;
        /// <summary>
        /// Shared state written by UI-thread handlers and by the poll worker on pool threads.
        /// refreshUIInternal reads it to pick the status text and which buttons are enabled.
        /// </summary>
        private PLUGIN_STATE pluginStatus = PLUGIN_STATE.NOT_CONNECTED;
        private String desktopPath;

        private PoyntPOSBridge.ILogger finderLogger;
        private PoyntPOSBridge.ILogger apiLogger;
        private PoyntPOSFinder finder;

        private Form host;
        private OpenDental.UI.Button butPoyntConnect;
        private OpenDental.UI.Button butPoynt;
        /// <summary>
        /// Kept so updateVersionStatus can unhook the previous handler before hooking a new one,
        /// which stops clicks from running butVersionManage twice.
        /// </summary>
        EventHandler versionClick;
        EventHandler sendLogsClick;
        /// <summary>
        /// Replaced by initConnection and again each time the poll worker starts, so UI handlers
        /// and the worker may hold different instances over time.
        /// </summary>
        private MoolahPaymentBridgeManager manager;
        /// <summary>
        /// A non-null result from ServerAvailable means the bridge answered, and null means it did
        /// not.
        /// </summary>
        private string serverStatus;
        private String currentVersion;
        private String latestVersion;
        UpdateManager updateManager;
        private PoyntConnectionProgressDialog connectionProgressDialog;
        /// <summary>
        /// Set only after StartPayment reports SUCCESS, and read by the poll to decide whether to
        /// track a payment. It is cleared when that payment completes, or by
        /// cancelMoolahStatusPoll.
        /// </summary>
        private String referenceId;
        /// <summary>
        /// Payment amount in whole cents, e.g. 12.34 in the amount box becomes 1234.
        /// </summary>
        private int finalAmount = 0;
        private BackgroundWorker paymentStatusBackgroundWorker;
        private MoolahPayment currentPayment;
        private ODtextBox textNote;

        public override Form Host { get => host; set => host = value; }
        

        /// <summary>
        /// The first group describes the link to the bridge, and most later names mirror the
        /// PaymentStatus values the bridge reports. COMPLETE is set locally after the form is
        /// filled, and COMPLETED is what the bridge reports. COMPLETE and TIMED_OUT have no case in
        /// refreshUIInternal, so they show the text "unknown".
        /// </summary>
        private enum PLUGIN_STATE
        {
            NOT_CONNECTED, CONNECTING, CONNECTED, ERROR, COLLECTING_PAYMENT, COMPLETE, BRIDGE_BUSY,
            AUTHORIZED, CANCELLED, COMPLETED, FAILED, REFUNDED, VOIDED, TIMED_OUT, DECLINED
        }

        public static string AssemblyDirectory
        {
            get
            {
                string codeBase = Assembly.GetExecutingAssembly().CodeBase;
                UriBuilder uri = new UriBuilder(codeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                return System.IO.Path.GetDirectoryName(path);
            }
        }


        /// <summary>
        /// Called by the host for each hook point. Returning true tells the host the hook was
        /// handled, and only these two hook names are answered.
        /// </summary>
        public override bool HookAddCode(object sender, string hookName, params object[] parameters)
        {
            switch (hookName)
            {
                // Only logs; it takes no part in completing a payment.
                case "FormPayment.butOK_Click_end":
                    log.Debug("ending payment");
                    return true;
                case "FormPayment.Load_end":
                    
                    // Configuring only when nothing else has done so means a second opening of the
                    // form does not add a second appender, because Configured is set to true
                    // below.
                    if (!LogManager.GetRepository().Configured)
                    {
                        Hierarchy h = (Hierarchy)LogManager.GetRepository();
                        PatternLayout patternLayout = new PatternLayout();
                        patternLayout.ConversionPattern = "%date %-5level %logger - %message%newline";
                        patternLayout.ActivateOptions();

                        // Rolls by size at 200KB and keeps three backups, so at most four files
                        // exist: the current one plus three older ones. The files sit under the
                        // user's application-data folder.
                        RollingFileAppender roller = new RollingFileAppender();
                        roller.AppendToFile = true;
                        roller.File = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Moolah\Logs\moolah_payment_bridge.log";
                        roller.Layout = patternLayout;
                        roller.MaxSizeRollBackups = 3;
                        roller.MaximumFileSize = "200KB";
                        roller.RollingStyle = RollingFileAppender.RollingMode.Size;
                        roller.StaticLogFileName = true;
                        roller.ActivateOptions();
                        h.Root.AddAppender(roller);

                        // Level All lets every Debug call in this class reach the file.
                        h.Root.Level = log4net.Core.Level.All;
                        h.Configured = true;
                    }
                    log.Info("Starting poynt bridge plugin");

                    // Newtonsoft.Json, when it fails to resolve, is answered with the plug-in's own copy.
                    // The handler is added once however often the form opens.
                    AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
                    AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
                    // Must run first, because refreshUI and InitializePoynt read the controls and
                    // the form reference it sets.
                    addPoyntButtons(sender, parameters);

                    refreshUI();
                    // Async void, so this returns at its first await. The hook reports success
                    // before the license check or the connection has finished.
                    InitializePoynt();                    
                    return true;

                

                default:
                    return false;
            }
        }

        /// <summary>
        /// Returning null for every other name lets the runtime's normal failure go ahead for those
        /// assemblies.
        /// </summary>
        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            if (new AssemblyName(args.Name).Name != "Newtonsoft.Json")
            {
                return null;
            }
            // The path is taken from the host program's folder, whatever the current directory.
            return Assembly.LoadFrom(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PoyntPlugin\\Newtonsoft.Json.dll"));
        }

        /// <summary>
        /// Runs each time the form loads. It migrates settings, then either checks the license
        /// before connecting or connects straight away. Its awaits resume on the UI thread, which
        /// CheckLicenseStatus needs for its label writes.
        /// </summary>
        public async void InitializePoynt()
        {
            // Upgrade copies user settings saved by the previously installed plug-in into the
            // current one. Clearing the flag and saving makes this happen once per installed
            // version.
            if (Properties.OpenDentalPoyntPlugin.Default.upgradeRequired)
            {
                log.Info("Upgrade required");
                Properties.OpenDentalPoyntPlugin.Default.Upgrade();
                Properties.OpenDentalPoyntPlugin.Default.upgradeRequired = false;
                Properties.OpenDentalPoyntPlugin.Default.Save();
            }

            // Writes the two server-selection flags back as their current boolean values before
            // any connection is made.
            ProgramSettings.Save("serverStaging", ProgramSettings.GetBool("serverStaging"));
            ProgramSettings.Save("serverDevelop", ProgramSettings.GetBool("serverDevelop"));
            updateManager = new UpdateManager();
            // Passes the host's major.minor version from getSystemVersion; downloadcompleted makes
            // the same call when a download fails.
            updateManager.deleteFile(getSystemVersion());

            if (checkingLicense)
            {
                bool validLicense = await CheckLicenseStatus();
                // An invalid license skips the connection, but the version check below still runs.
                if (validLicense)
                {
                    initConnection();
                }
                updateVersionStatus();
            }
            else
            {
                initConnection();
            }
        }

        /// <summary>
        /// Cancels the payment the bridge is collecting, if one is tracked, and then overwrites the
        /// saved server data. The plug-in then shows NOT_CONNECTED, and refreshUIInternal turns the
        /// connect button text back once GetCurrentServer yields null.
        /// </summary>
        public async void disconnect()
        {
            if (GetCurrentServer() != null)
            {
                if (referenceId != null)
                {
                    await manager.CancelPaymentCollection(GetCurrentServer(), referenceId);
                }
                ProgramSettings.Save("serverData", "");
            }

            pluginStatus = PLUGIN_STATE.NOT_CONNECTED;
            refreshUI();
        }

        /// <summary>
        /// Reads and parses the setting on every call, so callers that call this several times
        /// parse it several times. Malformed JSON is logged and treated the same as no server.
        /// </summary>
        public MoolahPaymentBridgeServer GetCurrentServer()
        {
            string serverData = ProgramSettings.GetString("serverData");

            if (serverData != null)
            {
                try
                {
                    MoolahPaymentBridgeServer server = JsonConvert.DeserializeObject<MoolahPaymentBridgeServer>(serverData);
                    return server;
                }
                catch (Exception e)
                {
                    log.Error("exception getting current server" + e.Message);
                    return null;
                }
            }
            else
            {
                log.Debug("No server available");
                return null;
            }
        }

        /// <summary>
        /// Always makes a new manager. With no saved server it only logs and leaves pluginStatus
        /// unchanged.
        /// </summary>
        private async void initConnection()
        {
            manager = new MoolahPaymentBridgeManager();
            log.Info("Connecting to moolah bridge");
            MoolahPaymentBridgeServer currentServer = GetCurrentServer();
            if (currentServer != null)
            {
                log.Debug("got current server, connecting");
                await connectToMoolahBridge(currentServer);
            }
            else
            {
                log.Debug("no server available");
            }
        }

        /// <summary>
        /// Writes to labels, so it must run on the UI thread. Callers here await it or call it from
        /// UI handlers, and its await resumes there. The colour is chosen by an exact text match,
        /// but the buttons follow status.valid, so the two can disagree.
        /// </summary>
        public async Task<bool> CheckLicenseStatus()
        {
            labelLicenseStatus.Text = "Checking license status...";
            LicenseStatus status = await License.LoadOrRenew();
            labelLicenseStatus.Text = status.status;
            if (status.status == "License is active")
            {
                labelLicenseStatus.ForeColor = System.Drawing.ColorTranslator.FromHtml("#666666");
            }
            else
            {
                labelLicenseStatus.ForeColor = System.Drawing.Color.Blue;
            }
            EnableButtons(status.valid);
            log.Debug("Got license status is valid: " + status.valid.ToString());
            return status.valid;
        }

        /// <summary>
        /// Connect follows the license directly. Pay can only stay enabled or be turned off here,
        /// never turned on; refreshUIInternal enables it per state.
        /// </summary>
        private void EnableButtons(bool enabled)
        {
            butPoyntConnect.Enabled = enabled;
            butPoynt.Enabled = enabled && butPoynt.Enabled;
        }

        /// <summary>
        /// Every state except these three counts as connected, including BRIDGE_BUSY,
        /// COLLECTING_PAYMENT and each payment outcome, so the Pay click goes ahead in those
        /// states.
        /// </summary>
        private bool isConnected()
        {
            switch (pluginStatus)
            {
                case PLUGIN_STATE.NOT_CONNECTED:
                case PLUGIN_STATE.CONNECTING:
                case PLUGIN_STATE.ERROR:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Builds the new controls, then moves several of the host form's own controls into tabs.
        /// sender must be a FormPayment, or the cast throws before any control is made.
        /// </summary>
        private void addPoyntButtons(Object sender, Object[] parameters)
        {
            log.Debug("Adding bridge UI");
            this.mPaymentForm = (FormPayment)sender;
            
            this.butPoynt = new OpenDental.UI.Button();
            this.butPoynt.Text = "Pay";
            this.butPoynt.Click += new System.EventHandler(this.butPoyntPay_Click);
            this.butPoynt.Location = new System.Drawing.Point(10, 15);
            

            this.butPoyntConnect = new OpenDental.UI.Button();
            this.butPoyntConnect.Text = "Connect to Poynt";
            this.butPoyntConnect.Width = 120;
            this.butPoyntConnect.Click += new System.EventHandler(this.butPoyntPay_Connect);
            this.butPoyntConnect.Location = new System.Drawing.Point(100, 15);


            labelConnectionStatusText = new Label();
            labelConnectionStatusText.Text = "Connected to:";
            labelConnectionStatusText.Location = new Point(10, 57);
            labelConnectionStatusText.Size = new Size(199, 11);

            labelConnectionStatus = new Label();
            // Parses the saved server three times; the first check only decides whether the label
            // gets text at all.
            if (GetCurrentServer() != null)
            {
                String connectionStatus = String.Format("{0} ({1})", GetCurrentServer().serverName, GetCurrentServer().ip_address);
                labelConnectionStatus.Text = connectionStatus;
            }

            labelConnectionStatus.Location = new Point(100, 57);
            labelConnectionStatus.Size = new Size(250, 15);

            labelPoyntStatusText = new Label();
            labelPoyntStatusText.Text = "Status:";
            labelPoyntStatusText.Location = new Point(10, 74);
            labelPoyntStatusText.Size = new Size(199, 30);

            labelPoyntStatus = new LinkLabel();
            labelPoyntStatus.Text = "Not Connected";
            labelPoyntStatus.ForeColor = System.Drawing.Color.Red;
            labelPoyntStatus.Location = new Point(100, 74);
            labelPoyntStatus.Size = new Size(300, 30);

            this.autoClose = new System.Windows.Forms.CheckBox();
            this.autoClose.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.autoClose.Location = new System.Drawing.Point(10, 120);
            this.autoClose.Name = "autoClose";
            this.autoClose.Size = new System.Drawing.Size(250, 30);
            this.autoClose.TabIndex = 132;
            this.autoClose.Text = "Close window after successful payment.";
            this.autoClose.Checked = true;
            // Hidden, but its state is still loaded from settings and saved on change by
            // autoCloseChecked.
            this.autoClose.Visible = false;

            labelLicenseStatus = new Label();
            labelLicenseStatus.Text = "This is the license status";
            labelLicenseStatus.Font = new Font(labelLicenseStatus.Font.Name,
                   labelLicenseStatus.Font.SizeInPoints, FontStyle.Underline);
            labelLicenseStatus.ForeColor = System.Drawing.ColorTranslator.FromHtml("#666666");
            // The underlined license label acts as a link that opens the license form and then
            // checks the license again.
            labelLicenseStatus.Click += new System.EventHandler(this.butLicenseManage);
            labelLicenseStatus.Location = new Point(10, 130);
            labelLicenseStatus.Size = new Size(250, 15);

            labelSendLogs = new Label();
            labelSendLogs.Text = "Send Logs";
            labelSendLogs.Font = new Font(labelSendLogs.Font.Name,
                   labelSendLogs.Font.SizeInPoints, FontStyle.Underline);
            labelSendLogs.ForeColor = System.Drawing.ColorTranslator.FromHtml("#666666");
            labelSendLogs.Location = new Point(10, 110);
            labelSendLogs.Size = new Size(80, 15);
            sendLogsClick = new System.EventHandler(this.butSendLogsClick);
            labelSendLogs.Click += sendLogsClick;

            labelVersion = new Label();
            // The null-conditional leaves the text as just "Version " if the assembly has no
            // version.
            labelVersion.Text = "Version " + Assembly.GetAssembly(typeof(Plugin)).GetName().Version?.ToString();
            labelVersion.ForeColor = System.Drawing.ColorTranslator.FromHtml("#666666");
            labelVersion.Location = new Point(300, 130);
            labelVersion.Size = new Size(110, 15);
            labelVersion.TextAlign = System.Drawing.ContentAlignment.MiddleRight;

            if (!checkingLicense)
            {
                log.Debug("Not showing license status");
                labelLicenseStatus.Visible = false;
            }
            
            // The saved value is applied before CheckedChanged is hooked, so loading it does not
            // trigger a save.
            autoClose.Checked = Properties.OpenDentalPoyntPlugin.Default.autoClose;
            autoClose.CheckedChanged += new EventHandler(autoCloseChecked);

            // Only the Moolah and PayConnect tabs are always filled by new or required controls;
            // the others hold whatever host controls are found.
            TabControl moolahTabControl = new TabControl();
            TabPage moolahTab = new TabPage();
            TabPage payConnectTab = new TabPage();
            TabPage paySimpleTab = new TabPage();
            TabPage careCreditTab = new TabPage();
            TabPage globalPaymentsTab = new TabPage();

            // Placed at a fixed point on the host form, and anchored top-right below so it keeps
            // its distance from the right edge when the form resizes.
            moolahTabControl.Location = new Point(660, 40);
            moolahTabControl.Size = new Size(423, 180);            

            moolahTab.Text = "Moolah";
            moolahTab.Controls.Add(this.butPoynt);
            moolahTab.Controls.Add(this.butPoyntConnect);
            moolahTab.Controls.Add(this.labelConnectionStatus);
            moolahTab.Controls.Add(this.labelConnectionStatusText);
            moolahTab.Controls.Add(this.labelPoyntStatus);
            moolahTab.Controls.Add(this.labelPoyntStatusText);
            moolahTab.Controls.Add(this.labelLicenseStatus);
            moolahTab.Controls.Add(this.labelSendLogs);
            moolahTab.Controls.Add(this.labelVersion);
            moolahTab.Controls.Add(this.autoClose);
            moolahTabControl.TabPages.Add(moolahTab);

            payConnectTab.Text = "PayConnect";

            // Find searches nested children too. Indexing [0] throws IndexOutOfRangeException when
            // the host form has no control of that name, which aborts the rest of this method for
            // the PayConnect controls.
            Control[] panelXchargeCtrl = mPaymentForm.Controls.Find("panelXcharge", true);
            Control panelXcharge = panelXchargeCtrl[0];
            // Remove only acts when the control is a direct child of the form. Adding it to the
            // tab reparents it either way, because a WinForms control has only one parent.
            mPaymentForm.Controls.Remove(panelXcharge);
            payConnectTab.Controls.Add(panelXcharge);
            panelXcharge.Location = new Point(10, 17);

            Control payConnectButtonCtrl = mPaymentForm.Controls.Find("butPayConnect", true)[0];
            mPaymentForm.Controls.Remove(payConnectButtonCtrl);
            payConnectTab.Controls.Add(payConnectButtonCtrl);
            payConnectButtonCtrl.Location = new Point(100, 18);
            payConnectTab.Controls.Add(payConnectButtonCtrl);

            Control payConnectCardsLabelCtrl = mPaymentForm.Controls.Find("labelCreditCards", true)[0];
            mPaymentForm.Controls.Remove(payConnectCardsLabelCtrl);
            payConnectTab.Controls.Add(payConnectCardsLabelCtrl);
            payConnectCardsLabelCtrl.Location = new Point(10, 50);
            payConnectTab.Controls.Add(payConnectCardsLabelCtrl);

            Control payConnectCardsComboBoxCtrl = mPaymentForm.Controls.Find("comboCreditCards", true)[0];
            mPaymentForm.Controls.Remove(payConnectCardsComboBoxCtrl);
            payConnectTab.Controls.Add(payConnectCardsComboBoxCtrl);
            payConnectCardsComboBoxCtrl.Location = new Point(10, 70);
            payConnectTab.Controls.Add(payConnectCardsComboBoxCtrl);

            Control recurringCheck = mPaymentForm.Controls.Find("checkRecurring", true)[0];
            mPaymentForm.Controls.Remove(recurringCheck);
            payConnectTab.Controls.Add(recurringCheck);
            recurringCheck.Location = new Point(10,102);
            payConnectTab.Controls.Add(recurringCheck);

            moolahTabControl.TabPages.Add(payConnectTab);

            paySimpleTab.Text = "PaySimple";
            Control[] paysimpleControlList = mPaymentForm.Controls.Find("butPaySimple", true);
            // The PaySimple tab is added only when its button is found, while the Care Credit and
            // Global Payments tabs below are added even when they stay empty.
            if (paysimpleControlList != null && paysimpleControlList.Length > 0)
            {
                Control paySimpleButton = paysimpleControlList[0];
                mPaymentForm.Controls.Remove(paySimpleButton);
                paySimpleTab.Controls.Add(paySimpleButton);
                paySimpleButton.Location = new Point(10, 10);

                moolahTabControl.TabPages.Add(paySimpleTab);
            }

            careCreditTab.Text = "Care Credit";
            Control[] careCreditControlList = mPaymentForm.Controls.Find("butCareCredit", true);
            if (careCreditControlList != null && careCreditControlList.Length > 0)
            {
                Control careCreditButton = careCreditControlList[0];
                mPaymentForm.Controls.Remove(careCreditButton);
                careCreditTab.Controls.Add(careCreditButton);
                careCreditButton.Location = new Point(10, 10);
            }
            moolahTabControl.TabPages.Add(careCreditTab);

            globalPaymentsTab.Text = "Global Payments";
            Control[] globalPaymentControlList = mPaymentForm.Controls.Find("panelEdgeExpress", true);
            if (globalPaymentControlList != null && globalPaymentControlList.Length > 0)
            {
                Control globalPaymentControl = globalPaymentControlList[0];
                mPaymentForm.Controls.Remove(globalPaymentControl);
                globalPaymentsTab.Controls.Add(globalPaymentControl);
                globalPaymentControl.Location = new Point(10, 10);
            }
            moolahTabControl.TabPages.Add(globalPaymentsTab);

            moolahTabControl.Anchor = ((AnchorStyles.Top | AnchorStyles.Right));
            mPaymentForm.Controls.Add(moolahTabControl);
            moolahTabControl.BringToFront();

            
            // These casts and [0] indexes throw if the host form lacks the control or it has
            // another type. butOk, listPayType and textNote are used later by refreshUIInternal
            // and markPaymentCompletedInternal.
            this.butOk = (System.Windows.Forms.Button)mPaymentForm.Controls.Find("butOK", true)[0];
            this.listPayType = (ListBoxOD)mPaymentForm.Controls.Find("listPayType", true)[0];
            textNote = (ODtextBox)mPaymentForm.Controls.Find("textNote", true)[0];

            // Dumps the form's top-level control names to the log to help locate the pay-type
            // list.
            if (listPayType == null)
            {
                log.Debug("No pay type list!");

                foreach (Control control in mPaymentForm.Controls)
                {
                    log.Debug("Control: " + control.Name);
                }
            }
            // Hooked here so closing the form cancels a pending collection and stops the poll.
            mPaymentForm.FormClosing += new FormClosingEventHandler(Payment_FormClosing);
        }

        /// <summary>
        /// A failed cancel shows its message, and the poll is then not stopped because
        /// cancelMoolahStatusPoll sits inside the same try.
        /// </summary>
        private async void Payment_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                // Because the handler is async, the close is never held back to wait for the cancel.
                if (pluginStatus == PLUGIN_STATE.COLLECTING_PAYMENT)
                {
                    await manager.CancelPaymentCollection(GetCurrentServer(), referenceId);
                }
                // Also clears referenceId, so a still-running loop stops checking payment progress
                // right away.
                cancelMoolahStatusPoll();

            } catch(Exception ex)
            {
                ODMessageBox.Show("exception: " + ex.Message);
            }
        }

        /// <summary>
        /// BeginInvoke queues the update and returns at once, so the poll worker never waits for
        /// the UI. Called on the UI thread, it runs synchronously instead.
        /// </summary>
        private void refreshUI()
        {
            if (mPaymentForm.InvokeRequired)
            {
                Action refresh = () =>
                {
                    refreshUIInternal();
                };
                mPaymentForm.BeginInvoke(refresh);
            }
            else
            {
                refreshUIInternal();
            }
        }

        /// <summary>
        /// OK is enabled first and only disabled while a payment is being collected or is
        /// authorized. States without a case keep the text "unknown" and leave Pay as it was, and
        /// so does BRIDGE_BUSY.
        /// </summary>
        private void refreshUIInternal()
        {
            butOk.Enabled = true;
            string connectionStatus = "unknown";
            MoolahPaymentBridgeServer currentServer = GetCurrentServer();
            // Any saved server turns the connect button into Disconnect. The ERROR case below
            // turns it back, so butPoyntPay_Connect reconnects rather than disconnects.
            if (currentServer != null)
            {
                butPoyntConnect.Text = "Disconnect";                
                labelConnectionStatus.Text = GetCurrentServer().serverName + " (" + GetCurrentServer().ip_address + ")";
            }
            else
            {
                butPoyntConnect.Text = "Connect to Poynt";
                labelConnectionStatus.Text = "";
            }

            switch (pluginStatus)
            {
                case PLUGIN_STATE.NOT_CONNECTED:
                    connectionStatus = "Not Connected";
                    butPoynt.Enabled = false;
                    break;
                case PLUGIN_STATE.CONNECTED:
                    connectionStatus = "Ready";
                    butPoynt.Enabled = true;
                    break;
                case PLUGIN_STATE.CONNECTING:
                    connectionStatus = "Connecting";
                    butPoynt.Enabled = false;
                    break;
                case PLUGIN_STATE.ERROR:
                    // The wording here decides how updatePoyntStatus colours the label and sets
                    // its link.
                    connectionStatus = "Connection lost.  More info.";
                    butPoyntConnect.Text = "Connect to Poynt";
                    butPoynt.Enabled = false;
                    break;
                case PLUGIN_STATE.BRIDGE_BUSY:
                    connectionStatus = "Poynt is currently processing another payment, please try again when that payment is completed.";
                    break;
                case PLUGIN_STATE.COLLECTING_PAYMENT:
                    connectionStatus = "Collecting Payment";
                    butPoynt.Enabled = false;
                    butOk.Enabled = false;
                    break;
                case PLUGIN_STATE.AUTHORIZED:
                    connectionStatus = "Payment Authorized.  Still Pending...";
                    butOk.Enabled = false;
                    butPoynt.Enabled = false;
                    break;
                case PLUGIN_STATE.CANCELLED:
                    connectionStatus = "Payment Cancelled";
                    butPoynt.Enabled = true;
                    break;
                case PLUGIN_STATE.COMPLETED:
                    connectionStatus = "Payment Completed";
                    butPoynt.Enabled = true;
                    break;
                case PLUGIN_STATE.FAILED:
                    connectionStatus = "Payment Failed";
                    butPoynt.Enabled = true;
                    break;
                case PLUGIN_STATE.REFUNDED:
                    connectionStatus = "Payment Refunded";
                    butPoynt.Enabled = true;
                    break;
                case PLUGIN_STATE.VOIDED:
                    connectionStatus = "Payment Voided";
                    butPoynt.Enabled = true;
                    break;
                case PLUGIN_STATE.DECLINED:
                    connectionStatus = "Payment Declined";
                    butPoynt.Enabled = true;
                    break;
            }
            updatePoyntStatus(connectionStatus);
        }

        /// <summary>
        /// Resets colour, links and the click handler on every call, so the link and its handler
        /// only exist while the text reports a lost connection. Examples: "Ready" and "Collecting
        /// Payment" match no keyword and turn green, "Connecting" turns blue, and "Payment
        /// Cancelled" and "Payment Error" turn red.
        /// </summary>
        private void updatePoyntStatus(string connectionStatus)
        {
            if (labelPoyntStatus != null)
            {
                log.Debug("updating poynt status: " + connectionStatus);
                labelPoyntStatus.Text = connectionStatus;
                labelPoyntStatus.ForeColor = System.Drawing.Color.Black;
                labelPoyntStatus.Links.Clear();
                // Unhooked before it may be hooked again below, so at most one subscription
                // exists.
                labelPoyntStatus.LinkClicked -= labelPoyntStatus_LinkClicked;
                
				// The colour is picked by keywords in the text. The ERROR state's "Connection lost"
				// matches none of the first group, so it reaches the branch that makes it a link.
				if(connectionStatus.ToLower().Contains("error") || connectionStatus.ToLower().Contains("currently") || connectionStatus.ToLower().Contains("timed") || connectionStatus.ToLower().Contains("not connected") || connectionStatus.ToLower().Contains("cancelled"))
                {
                    labelPoyntStatus.ForeColor = System.Drawing.Color.Red;
                }
                else if (connectionStatus.ToLower().Contains("connecting") || connectionStatus.ToLower().Contains("waiting"))
                {
                    labelPoyntStatus.ForeColor = System.Drawing.Color.Blue;
                }
                else if(connectionStatus.ToLower().Contains("connection lost"))
                {
                    labelPoyntStatus.ForeColor = System.Drawing.Color.Red;
                    
                    labelPoyntStatus.LinkClicked += labelPoyntStatus_LinkClicked;
                    
                    // "Connection Lost.  " is 18 characters, so the link starts at offset 18,
                    // where "More info." begins in the ERROR text.
                    labelPoyntStatus.LinkArea = new LinkArea("Connection Lost.  ".Length, connectionStatus.Length);
                }
				else
                {
                    labelPoyntStatus.ForeColor = System.Drawing.Color.Green;
                }
                // Repaints at once rather than waiting for the message loop.
                mPaymentForm.Refresh();
            }
        }

        /// <summary>
        /// Shows a fixed explanation dialog of common causes of a lost connection; any exception is
        /// only logged.
        /// </summary>
        private void labelPoyntStatus_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                labelPoyntStatus.LinkVisited = true;
                string msgTitle = "Connection Lost";
                string msgTxt = "Open Dental can disconnect from the Poynt device for the following reasons: The Poynt device is powered off, the PC or Poynt device have lost their internet connection, or the IP address of the Poynt device has changed. Frequent disconnects or unstable connections are commonly related to a congested network or weak Wifi signal. If this problem persists, please contact Moolah support at 800-555-0100 x100.";
                ODMessageBox.Show(msgTxt, msgTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);

            }
            catch (Exception ex)
            {
                log.Debug("unable to open docs link: " + ex.Message);
            }
        }

        /// <summary>
        /// Async void from a click handler. A null link from UploadLogs is reported as a failed
        /// upload.
        /// </summary>
        private async void uploadLogFiles()
        {
            log.Debug("Uploading log files");
            ODMessageBox.Show("Uploading log file");
            String downloadLink = await License.UploadLogs(GetCurrentServer(), manager);
            if(downloadLink != null)
            {
                ODMessageBox.Show("Logs uploaded: " + downloadLink);
            }
            else
            {
                ODMessageBox.Show("Log upload failed");
            }
        }

        /// <summary>
        /// Fire-and-forget: the click returns while the upload runs.
        /// </summary>
        private void butSendLogsClick(Object sender, EventArgs e)
        {
            uploadLogFiles();
        }

        /// <summary>
        /// Hooked only by updateVersionStatus after it has filled currentVersion and latestVersion,
        /// so both are set when this runs. Yes starts the download, and downloadcompleted reports
        /// the result.
        /// </summary>
        private async void butVersionManage(Object sender, EventArgs e)
        {
            bool isCurrentVersion = await updateManager.IsCurrentVersion(currentVersion);
            if (!isCurrentVersion)
            {
                log.Info("New version available: " + latestVersion);
                DialogResult result = ODMessageBox.Show("A new version (" + latestVersion + ") is ready to download.  Would you like to proceed?", "Update Available", MessageBoxButtons.YesNo);
                if (result == DialogResult.Yes)
                {
                    AsyncCompletedEventHandler downloadCompletedHandler = new AsyncCompletedEventHandler(downloadcompleted);
                    updateManager.downloadVersion(latestVersion, getSystemVersion(), downloadCompletedHandler);
                }
            }
            else
            {
                ODMessageBox.Show("You have the latest version of the Open Dental Poynt Plugin");
            }
        }

        /// <summary>
        /// Keeps only the first two parts of the host's version, e.g. major.minor.build.revision
        /// becomes major.minor. It throws if the version string has fewer than two parts.
        /// </summary>
        private String getSystemVersion()
        {
            String systemVersion = Assembly.GetAssembly(typeof(OpenDental.FormOpenDental)).GetName().Version.ToString();
            string[] versionParts = systemVersion.Split('.');
            systemVersion = versionParts[0] + "." + versionParts[1];
            return systemVersion;
        }

        /// <summary>
        /// Runs when the download finishes. On error it calls deleteFile for the host version, the
        /// same call InitializePoynt makes at start. The inner exception's message is preferred
        /// when there is one.
        /// </summary>
        private void downloadcompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                log.Debug("latest version downloaded, awaiting restart...");
                ODMessageBox.Show("The Open Dental Poynt Plugin has been updated.  Please restart OpenDental to initialize the update.");
            }
            else
            {
                updateManager.deleteFile(getSystemVersion());
                Exception error = e.Error.InnerException ?? e.Error;
                log.Error("Error downloading latest version: " + error.Message);
                ODMessageBox.Show("Downloading the Open Dental Poynt Plugin generated an error.  Please contact Moolah Support.\nMessage: " + error.Message);
            }
        }

        /// <summary>
        /// With no saved server this opens the connection dialog. With a saved server in ERROR it
        /// opens the dialog again to reconnect, and otherwise it disconnects, matching the button
        /// text refreshUIInternal shows.
        /// </summary>
        private void butPoyntPay_Connect(object sender, EventArgs e)
        {
            if (GetCurrentServer() != null)
            {
                if (pluginStatus == PLUGIN_STATE.ERROR)
                {
                    setupPoyntConnection();
                }
                else
                {
                    disconnect();
                }
            }
            else
            {
                setupPoyntConnection();
            }
        }

        /// <summary>
        /// The dialog opens modally at the mouse pointer. On OK, initConnection reads serverData
        /// again and connects to whatever server is saved then.
        /// </summary>
        private void setupPoyntConnection()
        {
            MoolahPaymentBridgeConnectionForm connectionForm = new MoolahPaymentBridgeConnectionForm();
            connectionForm.SetDesktopLocation(Cursor.Position.X, Cursor.Position.Y);
            connectionForm.ShowDialog();
            if (connectionForm.DialogResult == DialogResult.OK)
            {
                initConnection();
            }
        }

        /// <summary>
        /// The check after the dialog is not awaited, so the handler returns while the license
        /// labels update later on the UI thread.
        /// </summary>
        private void butLicenseManage(object sender, EventArgs e)
        {
            log.Debug("Opening license manager");
            LicenseControlForm licenseControlForm = new LicenseControlForm();
            licenseControlForm.SetDesktopLocation(Cursor.Position.X, Cursor.Position.Y);
            licenseControlForm.ShowDialog();

            CheckLicenseStatus();
        }

        /// <summary>
        /// Saves at once so the choice survives the next opening of the form.
        /// </summary>
        private void autoCloseChecked(object sender, EventArgs e)
        {
            Properties.OpenDentalPoyntPlugin.Default.autoClose = autoClose.Checked;
            Properties.OpenDentalPoyntPlugin.Default.Save();
        }

        /// <summary>
        /// Only runs after the connectivity probe succeeds. When the installed version is not
        /// current, the version label becomes a bold, underlined, clickable link with a tooltip;
        /// otherwise it stays plain text.
        /// </summary>
        private async void updateVersionStatus()
        {
            if (CheckForInternetConnection())
            {
                currentVersion = Assembly.GetAssembly(typeof(Plugin)).GetName().Version.ToString();

                latestVersion = await updateManager.GetLatestVersion();

                bool isLatest = await updateManager.IsCurrentVersion(currentVersion);

                if (!isLatest)
                {
                    log.Debug("New version available, enabling version button link for download");
                    labelVersion.ForeColor = System.Drawing.Color.Blue;
                    labelVersion.Click -= versionClick;

                    versionClick = new System.EventHandler(this.butVersionManage);
                    labelVersion.Click += versionClick;
                    labelVersion.Cursor = System.Windows.Forms.Cursors.Hand;

                    labelVersion.Font = new Font(labelVersion.Font, FontStyle.Bold | FontStyle.Underline);
                    ToolTip newVersionTooltip = new ToolTip();
                    newVersionTooltip.SetToolTip(this.labelVersion, "Click to update the plugin...");
                }
            }
        }

        /// <summary>
        /// Opens a fixed URL synchronously on the calling thread, the UI thread here, until a
        /// response arrives or the request fails. Any successful open counts as online, and any
        /// exception means offline.
        /// </summary>
        public bool CheckForInternetConnection()
        {
            try
            {
                using (var client = new System.Net.WebClient())
                using (client.OpenRead("http://clients3.google.com/generate_204"))
                    return true;
            }
            catch
            {
                log.Debug("Unable to connect to internet");
                return false;
            }
        }

        /// <summary>
        /// Shows CONNECTING and a wait cursor while ServerAvailable runs. A non-null answer starts
        /// the poll and marks the plug-in CONNECTED, and null marks it ERROR. The cursor is reset
        /// on both paths, but an exception from the probe would skip the reset.
        /// </summary>
        private async Task connectToMoolahBridge(MoolahPaymentBridgeServer currentServer)
        {
            pluginStatus = PLUGIN_STATE.CONNECTING;
            refreshUI();
            System.Windows.Forms.Application.UseWaitCursor = true;
            serverStatus = await manager.ServerAvailable(currentServer);
            if (serverStatus != null)
            {
                // Each successful connect starts a new worker; startMoolahStatusPoll cancels the
                // earlier one.
                startMoolahStatusPoll();
                pluginStatus = PLUGIN_STATE.CONNECTED;
            }
            else
            {
                pluginStatus = PLUGIN_STATE.ERROR;
            }
            System.Windows.Forms.Application.UseWaitCursor = false;
            refreshUI();
        }

        /// <summary>
        /// Reads the payment amount, converts it to cents, checks it against the split total and
        /// hands it to SendMoolahBridgePayment. Parse errors and other exceptions land in the
        /// catch, which logs them and shows "Payment Error" in red.
        /// </summary>
        private void butPoyntPay_Click(object sender, EventArgs e)
        {
            String totalAmount = "0";
            String splitAmount = "0";
            log.Debug("Clicked 'Pay'");
            try
            {
                bool found_text_amount = false;
                bool found_text_total = false;
                Control[] textAmountCtrl = mPaymentForm.Controls.Find("textAmount", true);
                if (textAmountCtrl.Length > 0)
                {
                    totalAmount = textAmountCtrl[0].Text;
                    found_text_amount = true;
                    log.Debug("Found textAmount of " + totalAmount);
                }

                // The connection check comes after the amount is read but before anything is
                // parsed or sent.
                if (!isConnected())
                {
                    log.Debug("Not connected to poynt terminal, canceling payment");
                    ODMessageBox.Show("Please connect to the Poynt Terminal first");
                }
                else if (found_text_amount)
                {
                    // Decimal.Parse uses the current culture, and text it cannot read throws into
                    // the catch below.
                    decimal amount = Decimal.Parse(totalAmount);
                    Decimal amountInCents = amount * 100;

                    // The cast truncates toward zero: 12.34 becomes 1234, 12.345 becomes 1234
                    // after 1234.5 is cut, and 0.004 becomes 0, which the zero check below
                    // rejects.
                    this.finalAmount = (int) amountInCents;

                    Control[] textTotalCtrl = mPaymentForm.Controls.Find("textTotal", true);
                    if (textTotalCtrl.Length > 0)
                    {
                        // When textTotal exists, its text is the split total compared below.
                        splitAmount = textTotalCtrl[0].Text;
                        found_text_total = true;
                    }
                    else
                    {
                        Control[] textSplitTotalCtrl = mPaymentForm.Controls.Find("textSplitTotal", true);
                        if (textSplitTotalCtrl.Length > 0)
                        {
                            splitAmount = textSplitTotalCtrl[0].Text;
                            found_text_total = true;
                        }
                    }
                    log.Debug("Parsed final amount in cents to be " + finalAmount);
                    int finalSplitAmount = 0;
                    // The message does not stop the payment: flow continues to the zero check and
                    // the send, with no split comparison.
                    if (!found_text_total)
                    {
                        ODMessageBox.Show("Couldn't find the split amounts box.  Please report OpenDental version to Moolah.");
                    }
                    else
                    {
                        decimal splitDecimalAmount = Decimal.Parse(splitAmount);
                        Decimal splitAmountInCents = splitDecimalAmount * 100;
                        finalSplitAmount = (int)splitAmountInCents;
                        // A zero split is only logged, not rejected.
                        if (finalSplitAmount == 0)
                        {
                            log.Error("Split amount was zero " + finalSplitAmount);
                        }
                        else if (finalAmount != finalSplitAmount)
                        {
                            log.Error("Split amount didn't equal payment amount: " + finalSplitAmount);
                            ODMessageBox.Show("Split totals must equal payment amount before paying with Poynt Terminal.");
                            return;
                        }
                    }

                    // Only an exact 0 is rejected; a negative amount passes this check.
                    if (finalAmount == 0)
                    {
                        ODMessageBox.Show("Total must be greater than $0.00");
                        return;
                    }


                    log.Debug("Sending final amount to moolah payment bridge: " + finalAmount);
                    // Async void and not awaited, so the click returns at once and exceptions
                    // inside it never reach this catch.
                    SendMoolahBridgePayment(finalAmount);
                }
                else
                {
                    ODMessageBox.Show("Couldn't find the text total box...");
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
                ODMessageBox.Show("Something went wrong... Please check the logs");
                updatePoyntStatus("Payment Error");
            }
        }

        /// <summary>
        /// Probes the bridge, then asks it to start collecting. Only a SUCCESS reply stores the
        /// reference, which switches the poll to progress checks. Any other non-busy reply, or a
        /// null result, leaves pluginStatus as it was, and the refresh below just redraws it.
        /// </summary>
        private async void SendMoolahBridgePayment(int amount)
        {
            // The tick count is the reference the poll later matches against the payment data the
            // bridge returns.
            String tmpRefId = DateTime.Now.Ticks.ToString();
            String serverStatus = await manager.ServerAvailable(GetCurrentServer());
            log.Debug("server Status: " + serverStatus);
            if (serverStatus != null)
            {
                PaymentBridgeResponse result = await manager.StartPayment(GetCurrentServer(), amount, tmpRefId);
                if (result != null && result.statusCode.Equals("SUCCESS") && !result.statusCode.Contains("BUSY"))
                {
                    referenceId = tmpRefId;
                    log.Debug("Collecting payment from poynt");
                    pluginStatus = PLUGIN_STATE.COLLECTING_PAYMENT;
                }
                else if(result != null && result.statusCode.Contains("BUSY"))
                {
                    log.Debug("poynt payment already in progress");
                    pluginStatus = PLUGIN_STATE.BRIDGE_BUSY;
                }
            }
            else
            {
                log.Debug("Poynt server was not available");
                pluginStatus = PLUGIN_STATE.ERROR;
            }
            refreshUI();
        }

        /// <summary>
        /// CancelAsync only sets a flag, so the old loop keeps running until its next loop check,
        /// and for up to one more sleep the two loops can overlap.
        /// </summary>
        private void startMoolahStatusPoll()
        {
            log.Debug("starting moolah status poll");
            paymentStatusBackgroundWorker?.CancelAsync();
            paymentStatusBackgroundWorker = new BackgroundWorker();
            paymentStatusBackgroundWorker.WorkerSupportsCancellation = true;
            paymentStatusBackgroundWorker.DoWork += paymentStatusBackgroundWorker_DoWork;
            paymentStatusBackgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// referenceId is cleared first, so the poll stops tracking at once even before its loop
        /// exits. The CancellationPending check avoids asking twice.
        /// </summary>
        private void cancelMoolahStatusPoll()
        {
            referenceId = null;
            if (paymentStatusBackgroundWorker != null && !paymentStatusBackgroundWorker.CancellationPending)
            {
                log.Debug("cancelling moolah status poll");
                paymentStatusBackgroundWorker.CancelAsync();
            }
        }


        /// <summary>
        /// DoWork is async void, so after its first await the loop carries on without the worker's
        /// thread, on thread-pool threads. That is why every UI change goes through refreshUI or
        /// markPaymentCompleted. Any exception ends the loop for good until startMoolahStatusPoll
        /// runs again.
        /// </summary>
        private async void paymentStatusBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                BackgroundWorker worker = sender as BackgroundWorker;
                manager = new MoolahPaymentBridgeManager();
                while (!worker.CancellationPending)
                {
                    if (referenceId == null)
                    {
                        // Idle polling runs every 2 seconds, and a tracked payment is checked
                        // every 0.5 seconds.
                        Thread.Sleep(2000);
                    }
                    else
                    {
                        Thread.Sleep(500);
                    }                

                    // While busy, no availability probe runs. The state leaves BRIDGE_BUSY only
                    // when another Pay attempt, a connect or a disconnect sets a new one.
                    if (pluginStatus.Equals(PLUGIN_STATE.BRIDGE_BUSY))
                    {
                        refreshUI();
                    }
                    else if (referenceId == null && GetCurrentServer() != null)
                    {
                        serverStatus = await manager.ServerAvailable(GetCurrentServer());
                        if (serverStatus == null)
                        {
                            pluginStatus = PLUGIN_STATE.ERROR;
                            refreshUI();
                        }
                        else
                        {
                            pluginStatus = PLUGIN_STATE.CONNECTED;
                            refreshUI();
                        }
                    }
                    else if (GetCurrentServer() != null && referenceId != null)
                    {
                        serverStatus = await manager.ServerAvailable(GetCurrentServer());
                        if (serverStatus == null)
                        {
                            pluginStatus = PLUGIN_STATE.ERROR;
                            refreshUI();
                        }
                        else
                        {
                            // A null response makes the next line throw, and the outer catch then
                            // ends the loop.
                            PaymentBridgeResponse bridgeResponse = await manager.checkPaymentProgress(GetCurrentServer(), referenceId);
                            currentPayment = bridgeResponse.data;
                            // Progress data for any other reference is ignored, so a stale payment
                            // cannot change the state.
                            if (currentPayment != null && currentPayment.reference_id.Equals(referenceId))
                            {
                                var oldStatus = pluginStatus;
                                switch (currentPayment.status)
                                {
                                    case PaymentStatus.AUTHORIZED:
                                        pluginStatus = PLUGIN_STATE.AUTHORIZED;
                                        break;
                                    case PaymentStatus.CANCELLED:
                                        pluginStatus = PLUGIN_STATE.CANCELLED;
                                        break;
                                    case PaymentStatus.COMPLETED:
                                        pluginStatus = PLUGIN_STATE.COMPLETED;
                                        break;
                                    case PaymentStatus.FAILED:
                                        pluginStatus = PLUGIN_STATE.FAILED;
                                        break;
                                    case PaymentStatus.REFUNDED:
                                        pluginStatus = PLUGIN_STATE.REFUNDED;
                                        break;
                                    case PaymentStatus.VOIDED:
                                        pluginStatus = PLUGIN_STATE.VOIDED;
                                        break;
                                    case PaymentStatus.DECLINED:
                                        pluginStatus = PLUGIN_STATE.DECLINED;
                                        break;
                                    default:
                                        break;
                                }

                                // Acting only on a change means each outcome refreshes once, and
                                // completion is handled once. Clearing referenceId afterwards
                                // sends the loop back to idle probing.
                                if (pluginStatus != oldStatus)
                                {
                                    refreshUI();
                                    if (currentPayment.status == PaymentStatus.COMPLETED)
                                    {
                                        log.Debug("Payment complete");
                                        // This runs on a pool thread, so markPaymentCompleted
                                        // queues the work to the UI thread.
                                        markPaymentCompleted(currentPayment.method, currentPayment.approval_code, currentPayment.settlement_id, currentPayment.account_id, currentPayment.amount, "Payment Complete");
                                        referenceId = null;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Background Worker Error! " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// A synchronous path through the terminal library using the static mPoyntApi. A response
        /// counts as done when its status contains "complete" in any case. Funding type and
        /// approval code come from the first transaction, with "--" when there is no processor
        /// response.
        /// </summary>
        private void SendPoyntPOSBridgePayment(int finalSplitAmount)
        {
            string paymentStatus = "Pending...";
            AuthorizeSalesRequest authSalesReq = AuthorizeSalesRequest.Create(60000, "USD", finalSplitAmount);
            authSalesReq.Payment.Order.Notes = "Open Dental Sale";
            authSalesReq.Payment.ReferenceId = "Open Dental Reference number";
            AuthorizeSalesResponse response = mPoyntApi.AuthorizeSales(authSalesReq);
            if (response != null && !response.TimedOut && response.Payment.Status.ToLower().Contains("complete"))
            {
                string fundingType = response.Payment.Transactions[0].FundingSource.Type;
                string code = "--";

                if (response.Payment.Transactions[0].ProcessorResponse != null)
                {
                    code = response.Payment.Transactions[0].ProcessorResponse.ApprovalCode;
                }
                var amount = response.Payment.Amount;
                string status = response.Payment.Status;

                paymentStatus = markPaymentCompleted(fundingType, code, null, null, amount, status);

            }
            else
            {
                // The order matters: a timed-out response that still carries a Payment is reported
                // by its status and set to ERROR, not TIMED_OUT. A null response falls through to
                // CANCELLED.
                if (response != null && response.Payment != null)
                {
                    ODMessageBox.Show("Poynt Payment Status: " + response.Payment.Status);
                    this.pluginStatus = PLUGIN_STATE.ERROR;
                }
                else if (response != null && response.TimedOut)
                {
                    ODMessageBox.Show("Poynt Payment timed out");
                    this.pluginStatus = PLUGIN_STATE.TIMED_OUT;
                }
                else
                {
                    ODMessageBox.Show("Poynt Payment was cancelled");
                    this.pluginStatus = PLUGIN_STATE.CANCELLED;
                }
            }
            refreshUI();
        }

        /// <summary>
        /// Called off the UI thread, it queues the work and returns status at once, before the note
        /// or the pay type has changed. On the UI thread it runs directly and returns the same
        /// status afterwards.
        /// </summary>
        private String markPaymentCompleted(String fundingType, string code, string transaction_id, string account, int amount, String status)
        {
            if (mPaymentForm.InvokeRequired)
            {
                Action r = () =>
                {
                    markPaymentCompletedInternal(fundingType, code, transaction_id, account, amount, status);
                };
                mPaymentForm.BeginInvoke(r);

                return status;
            }
            else
            {
                return markPaymentCompletedInternal(fundingType, code, transaction_id, account, amount, status);
            }
          
        }
        /// <summary>
        /// Appends payment details to the note, picks the pay type and clicks OK. A null
        /// fundingType throws at the first comparison.
        /// </summary>
        private String markPaymentCompletedInternal(String fundingType, string code, string transaction_id, string account, int amount, String status)
        {
            log.Debug("Marking payment as complete");
            
            // Puts a line break before the new lines so an existing note is kept separate from
            // them.
            if(textNote.Text != null && textNote.Text.Length > 0)
            {
                textNote.Text += "\n";
            }
            
            // For "card" only the account, if given, goes on this line; every other funding type
            // writes a "Payment Type:" line instead.
            if (fundingType.Equals("card"))
            {

                if (account != null)
                {
                    log.Debug("Added account number " + account);
                    textNote.Text += account;
                }

            }
            else
            {
                textNote.Text += "Payment Type: " + fundingType;
            }

            if (!fundingType.ToLower().Contains("cash"))
            {
                if (transaction_id != null)
                {
                    textNote.Text += "\nPoynt Transaction ID: #";
                    // Keeps the first 8 characters: a 12-character id is cut to 8, and an id of 8
                    // or fewer characters stays as it is.
                    if(transaction_id.Length > 7)
                    {
                        transaction_id = transaction_id.Substring(0, 8);
                    }
                    log.Debug("Added transaction id" + transaction_id);
                    textNote.Text += transaction_id;
                }
                if (code != null)
                {
                    textNote.Text += "\nPoynt Approval Code: ";
                    log.Debug("Added approval code " + code);
                    textNote.Text += code;
                }
                // Both labels are matched by selectPayType against the list's lower-cased, trimmed
                // item text.
                selectPayType("credit card");
            }
            else
            {
                log.Debug("Cash only transaction");
                selectPayType("cash");
            }

            if (amount > 0)
            {
                // Integer division drops the cents in this log line only: 1234 is logged as 12.
                log.Debug("total amount: " + (amount / 100));
            }

            log.Debug("Payment complete: performing click on " + butOk.Text);
            // Clicking OK also fires the host's butOK_Click_end hook handled above. If the click
            // closes the form, Payment_FormClosing stops the poll.
            butOk.PerformClick();
            // Set after the click. It has no case in refreshUIInternal, and the poll's idle branch
            // later replaces it with CONNECTED while the form stays open.
            pluginStatus = PLUGIN_STATE.COMPLETE;
            return status;
        }

        /// <summary>
        /// Selects every item whose text matches exactly after lower-casing and trimming. It stops
        /// early at the first item whose shown text is null.
        /// </summary>
        private void selectPayType(string payType)
        {
            for (int i = 0; i < listPayType.Items.Count; i++)
            {
                if (listPayType != null && listPayType.Items != null && listPayType.Items.GetTextShowingAt(i) != null)
                {
                    if (listPayType.Items.GetTextShowingAt(i).ToLower().Trim().Equals(payType))
                    {
                        listPayType.SetSelected(i, true);
                    }
                }
                else { return; }
            }
        }

        /// <summary>
        /// Called by the host with an exception raised by this plug-in; only the message, not the
        /// stack trace, is shown and logged.
        /// </summary>
        public override void HookException(Exception e)
        {
            ODMessageBox.Show("There was an error in the Moolah Poynt Plugin. Please update the plugin.\n" + e.Message);
            log.Error(e.Message);
        }
    }
}
