/*
 * Lets the user pick a payment bridge terminal and saves it as the connection target. Opening the
 * form starts a background mDNS scan. The worker resolves bridge hosts, turns them into
 * MoolahPaymentBridgeServer entries and hands them to the UI thread, which adds them to a
 * BindingList bound to the list box. The user picks a found terminal or types an IP, and the list
 * selection and text box keep each other in step. Connect probes the server up to three times; on
 * success it stores the server as JSON under "serverData" and closes with DialogResult.OK.
 */
using Zeroconf;
using log4net;
using MoolahPaymentBridge;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace OpenDentalPoyntPlugin
{
    public partial class MoolahPaymentBridgeConnectionForm : Form
    {
        private static readonly ILog log =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Backed by a BindingList bound to the list box, so Add and Clear show up in the list
        /// without rebinding.
        /// </summary>
        private IList<MoolahPaymentBridgeServer> availableServers;
        private MoolahPaymentBridgeManager manager;

        private BackgroundWorker scanningBackgroundWorker;

        /// <summary>
        /// P/Invoke into the Windows DNS client to empty the resolver cache before each scan.
        /// </summary>
        [DllImport("dnsapi.dll", EntryPoint = "DnsFlushResolverCache")]
        private static extern uint DnsFlushResolverCache();

        public MoolahPaymentBridgeConnectionForm()
        {
            log.Info("Displaying payment connection form");
            InitializeComponent();

            this.availableServers = new BindingList<MoolahPaymentBridgeServer>();
            this.availableServers.Clear();
            this.listTablets.DataSource = this.availableServers;
            this.listTablets.DisplayMember = "serverName";
            this.listTablets.ItemHeight = 20;

            this.manager = new MoolahPaymentBridgeManager();
            this.scanningBackgroundWorker = new BackgroundWorker();
            this.scanningBackgroundWorker.DoWork += new DoWorkEventHandler(this.ScanForServers);
            // The first scan starts with the form and uses the initial 3 seconds.
            this.startScanning();
        }

        private void ServersFound(object sender, RunWorkerCompletedEventArgs e)
        {
            var results = (List<MoolahPaymentBridgeServer>)e.Result;
            this.foundServers(results);
        }

        /// <summary>
        /// Merges a scan's results and skips any server whose IP and name both match one already
        /// listed. Connect is enabled only when the list has entries. When servers is null, the
        /// buttons and wait cursor stay as startScanning left them and only the status text
        /// changes.
        /// </summary>
        private void foundServers(List<MoolahPaymentBridgeServer> servers)
        {
            if (servers != null)
            {
                foreach (var server in servers)
                {
                    var exists = false;
                    foreach (var availableServer in availableServers)
                    {
                        if (availableServer.ip_address.Equals(server.ip_address) &&
                            availableServer.serverName.Equals(server.serverName))
                        {
                            exists = true;
                            break;
                        }
                    }
                    if (!exists)
                    {
                        log.Debug("Adding server " + server.ip_address);
                        this.availableServers.Add(server);
                    }
                }

                Cursor.Current = Cursors.Default;
                Application.UseWaitCursor = false;
                Application.DoEvents();

                if (this.availableServers.Count > 0)
                {
                    log.Debug("Found servers, enabling connection button");
                    this.btnConnect.Enabled = true;
                }

                this.btnScan.Enabled = true;
            }
            this.txtStatus.Text = "Scanning Complete";
        }

        /// <summary>
        /// Scan length in seconds. Each Scan click adds 5, so the first scan runs 3 seconds, the
        /// next 8, then 13.
        /// </summary>
        int scanningSeconds = 3;
        private void btnScan_Click(object sender, EventArgs e)
        {
            scanningSeconds += 5;
            this.startScanning();
        }

        /// <summary>
        /// Disables both buttons and shows the wait cursor until foundServers restores them. It
        /// clears the list so each scan shows only its own results.
        /// </summary>
        void startScanning()
        {
            this.txtStatus.Text = "Scanning for " + scanningSeconds.ToString() + " seconds";

            log.Debug("Scanning for moolah payment bridge servers");
            this.btnScan.Enabled = false;
            this.btnConnect.Enabled = false;
            Cursor.Current = Cursors.WaitCursor;
            Application.UseWaitCursor = true;
            Application.DoEvents();
            this.availableServers.Clear();
            this.scanningBackgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs as the BackgroundWorker's DoWork and browses the bridge service type for the
        /// current scanningSeconds. A failed flush or browse is logged and leaves an empty result,
        /// so the status still reaches the form.
        /// </summary>
        private async void ScanForServers(object sender, DoWorkEventArgs e)
        {
            try
            {

                DnsFlushResolverCache();
            }
            catch (Exception em)
            {
                log.Error("Exception flushing the dns cache: " + em);
            }
            log.Debug("Scanning for servers");

            TimeSpan scanTime = new TimeSpan(0, 0, this.scanningSeconds);
            IReadOnlyList<IZeroconfHost> results = new List<IZeroconfHost>();
            try
            {
                results = await ZeroconfResolver.ResolveAsync("_nsdPoyntPaymentBridge._tcp.local.",
                    scanTime);
            }
            catch (Exception em)
            {
                log.Error("Exception scanning for servers: " + em);
            }
            var servers = new List<MoolahPaymentBridgeServer>();

            foreach (var host in results)
            {
                var server = new MoolahPaymentBridgeServer();
                // Hosts whose display name still contains the raw service tag are listed by their
                // IP address instead.
                if (host.DisplayName.Contains("_nsd"))
                {
                    server.serverName = host.IPAddress;
                }
                else
                {
                    server.serverName = host.DisplayName;
                }
                server.ip_address = host.IPAddress;
                servers.Add(server);
            }

            // The scan ends off the UI thread, so the list is filled on the form's own thread.
            this.BeginInvoke(new Action(() => this.foundServers(servers)));
        }

        private bool isValidIp(string ipCandidate)
        {
            log.Debug("Parsing ip candidate " + ipCandidate);
            // IPAddress.TryParse accepts IPv6 as well as IPv4, and also short numeric forms such
            // as "1".
            return IPAddress.TryParse(ipCandidate, out _);
        }

        /// <summary>
        /// A list selection takes precedence over the typed address. A typed address gets port
        /// 8765, while a scanned server keeps whatever port its entry carries.
        /// </summary>
        private async void btnConnect_Click(object sender, EventArgs e)
        {
            log.Debug("Attempting to connect");

            MoolahPaymentBridgeServer server;
            if (this.listTablets.SelectedItem != null)
            {
                server = (MoolahPaymentBridgeServer)this.listTablets.SelectedItem;
                log.Debug("Selected " + server.serverName + " " + server.ip_address);
            }
            else if (this.txtIPAddress.Text != null && this.txtIPAddress.Text.Length > 0 && this.isValidIp(this.txtIPAddress.Text))
            {
                server = new MoolahPaymentBridgeServer();
                server.ip_address = this.txtIPAddress.Text;
                server.port = 8765;
                log.Debug("manually selecting " + server.ip_address);
            }
            else
            {
                log.Error("Invalid server information, server not selected or invalid ip");
                MessageBox.Show("Please select a server or enter a valid IP address");
                return;
            }

            var serverStatus = await manager.ServerAvailable(server);
            var retryCount = 0;
            // A non-null result becomes the server name. One try plus two retries means at most
            // three probes.
            while (serverStatus == null && retryCount < 2)
            {
                log.Error("Retrying connection");
                serverStatus = await manager.ServerAvailable(server);
                retryCount++;
            }
            if (serverStatus != null)
            {
                server.serverName = serverStatus;
                ProgramSettings.Save("serverData", JsonConvert.SerializeObject(server));
                DialogResult = DialogResult.OK;
                log.Debug("Server was available");
                Close();
            }
            else
            {
                MessageBox.Show("Server not found, please confirm the terminal is powered on, connected to Wifi, and that you've entered the correct IP address.");
                log.Error("Server unavailable");
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Copies the selection into the IP box. An empty selection empties the box, which in turn
        /// disables Connect through txtIPAddress_TextChanged.
        /// </summary>
        private void listTablets_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this.listTablets.SelectedItem != null)
            {
                var server = (MoolahPaymentBridgeServer)this.listTablets.SelectedItem;
                this.txtIPAddress.Text = server.ip_address;
                log.Debug("Selected new server: " +
                    server.serverName + " " +
                    server.ip_address);
            }
            else
            {
                this.txtIPAddress.Text = "";
            }
        }

        /// <summary>
        /// Typing an address that differs from the selected server's IP clears the selection, so
        /// Connect uses the typed one. Selecting a server sets matching text, so this handler keeps
        /// that selection.
        /// </summary>
        private void txtIPAddress_TextChanged(object sender, EventArgs e)
        {
            String text = this.txtIPAddress.Text;
            if (text == null)
            {
                text = "";
            }
            if (this.listTablets.SelectedItem != null)
            {
                if (((MoolahPaymentBridgeServer)this.listTablets.SelectedItem).ip_address != text)
                {
                    this.listTablets.ClearSelected();
                }
            }
            if (this.isValidIp(text))
            {
                this.btnConnect.Enabled = true;
            }
            else
            {
                this.btnConnect.Enabled = false;
            }
        }
    }
}
