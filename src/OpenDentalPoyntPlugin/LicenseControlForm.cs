/*
 * A Windows Forms dialog that shows the license status and lets the user activate a license. On
 * load it awaits License.LoadOrRenew and enables the Status button only when the result is valid.
 * Activate passes the typed key to Api, then decrypts, saves and checks the returned license.
 * Status prints the stored license's dates and fingerprint, and messages go both to the on-form
 * text box and to log4net.
 */
using System;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Reflection;
using Newtonsoft.Json;
using log4net;

namespace OpenDentalPoyntPlugin
{
	public class LicenseControlForm:Form {
		private static readonly ILog log=LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private Button buttonExit;
		private Label label1;
		private TextBox textBoxFingerprint;
		private Label labelStatus;
		private TextBox textBoxLog;
		private Button buttonActivate;
		private Button buttonStatus;
		private Label label2;
		private System.ComponentModel.IContainer components=null;

		public LicenseControlForm() {
			log.Info("Starting");
			InitializeComponent();
		}

		// Check the local file and our remote license if the local one expired
		async private void LicenseControlForm_Load(object sender,EventArgs e) {
			log.Info("Checking license status");

			labelStatus.Text="Checking license status...";
			LicenseStatus status=await License.LoadOrRenew();

			labelStatus.Text=status.status;
			// Status stays disabled until either this load check or a successful activation
			// reports a valid license.
			buttonStatus.Enabled=(status.valid);
		}

		private void buttonExit_Click(object sender,EventArgs e) {
			log.Info("Closing");
			// Setting DialogResult closes the form when it was opened with ShowDialog.
			this.DialogResult=DialogResult.Cancel;
		}

		// Try to activate the registration token, fail if not possible
		// If it works, fetch and store the encrypted license, decrypt it, check if valid
		async private void buttonActivate_Click(object sender,EventArgs e) {
			log.Info("Activate button clicked");

			// Only an exactly empty key is rejected here, so whitespace-only input still goes to
			// the API.
			if(textBoxFingerprint.Text=="") {
				log.Info("registration key empty");
				textBoxLog.AppendText("Please enter a valid registration key.\n");
			}
			else {
				// Try and fetch the license from the api
				Api api=new Api(textBoxLog);
				string licenseEncrypted=await api.ActivateLicense(textBoxFingerprint.Text);
				// Store the fetched license. Decrypt it and check validity.
				if(licenseEncrypted=="") {
					log.Info("Couldn't get a valid license");
					textBoxLog.AppendText("Couldn't get a valid license, contact support.\n");
					return;
				}

				// Try and decrypt it
				LicenseData license=License.Decrypt(licenseEncrypted);

				// Store it
				License.Save(licenseEncrypted);

				// Test it like were normal
				if(License.Valid(license)) {
					log.Info("Received valid license, expires on "+license.expires.ToString());
					textBoxLog.AppendText("License expires: "+license.expires.ToString()+"\n");
					labelStatus.Text="Valid License";
					buttonStatus.Enabled=true;

					return;
				}

				// This point is reached when License.Valid fails, but the encrypted license has
				// already been saved above.
				log.Info("License expired on "+license.expires.ToString());
				textBoxLog.AppendText("License is invalid, expired: "+license.expires.ToString()+" - active: "+license.active.ToString()+"\n");
			}
		}

		// Print our current license settings to the box for reference
		private void button_Status(object sender,EventArgs e) {
			LicenseData license=License.Get();
			textBoxLog.AppendText("Issued: "+license.issued.ToString()+"\r\n");
			textBoxLog.AppendText("Expires: "+license.expires.ToString()+"\r\n");
			textBoxLog.AppendText("Fingerprint: "+license.fingerprint+"\r\n");

			// This logs the whole text box, including earlier messages, not only the three lines
			// just added.
			log.Info("Current license status: "+textBoxLog.Text);
		}

		protected override void Dispose(bool disposing) {
			// Nothing in the shown code assigns components, so it stays null and only the base
			// disposal runs.
			if(disposing&&components!=null) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Besides the layout, this wires the Click handlers and the Load event, so the license
		/// check runs once as the form is first shown.
		/// </summary>
		private void InitializeComponent() {
			this.buttonExit=new Button();
			this.label1=new Label();
			this.textBoxFingerprint=new TextBox();
			this.labelStatus=new Label();
			this.textBoxLog=new TextBox();
			this.buttonActivate=new Button();
			this.buttonStatus=new Button();
			this.label2=new Label();
			this.SuspendLayout();
			// 
			// buttonExit
			// 
			this.buttonExit.Location=new System.Drawing.Point(280,159);
			this.buttonExit.Name="buttonExit";
			this.buttonExit.Size=new System.Drawing.Size(75,23);
			this.buttonExit.TabIndex=1;
			this.buttonExit.Text="Exit";
			this.buttonExit.UseVisualStyleBackColor=true;
			this.buttonExit.Click+=new EventHandler(this.buttonExit_Click);
			// 
			// label1
			// 
			this.label1.AutoSize=true;
			this.label1.Location=new System.Drawing.Point(12,39);
			this.label1.Name="label1";
			this.label1.Size=new System.Drawing.Size(99,13);
			this.label1.TabIndex=2;
			this.label1.Text="License Fingerprint:";
			// 
			// textBoxFingerprint
			// 
			this.textBoxFingerprint.Location=new System.Drawing.Point(117,36);
			this.textBoxFingerprint.Name="textBoxFingerprint";
			this.textBoxFingerprint.Size=new System.Drawing.Size(238,20);
			this.textBoxFingerprint.TabIndex=3;
			// 
			// labelStatus
			// 
			this.labelStatus.AutoSize=true;
			this.labelStatus.Location=new System.Drawing.Point(56,9);
			this.labelStatus.Name="labelStatus";
			this.labelStatus.Size=new System.Drawing.Size(77,13);
			this.labelStatus.TabIndex=4;
			this.labelStatus.Text="License Status";
			// 
			// textBoxLog
			// 
			this.textBoxLog.Location=new System.Drawing.Point(13,62);
			this.textBoxLog.Multiline=true;
			this.textBoxLog.Name="textBoxLog";
			this.textBoxLog.ScrollBars=ScrollBars.Vertical;
			this.textBoxLog.Size=new System.Drawing.Size(342,91);
			this.textBoxLog.TabIndex=5;
			// 
			// buttonActivate
			// 
			this.buttonActivate.Location=new System.Drawing.Point(13,159);
			this.buttonActivate.Name="buttonActivate";
			this.buttonActivate.Size=new System.Drawing.Size(75,23);
			this.buttonActivate.TabIndex=6;
			this.buttonActivate.Text="Activate";
			this.buttonActivate.UseVisualStyleBackColor=true;
			this.buttonActivate.Click+=new EventHandler(this.buttonActivate_Click);
			// 
			// buttonStatus
			// 
			this.buttonStatus.Location=new System.Drawing.Point(94,159);
			this.buttonStatus.Name="buttonStatus";
			this.buttonStatus.Size=new System.Drawing.Size(75,23);
			this.buttonStatus.TabIndex=7;
			this.buttonStatus.Text="Status";
			this.buttonStatus.UseVisualStyleBackColor=true;
			this.buttonStatus.Click+=new EventHandler(this.button_Status);
			// 
			// label2
			// 
			this.label2.AutoSize=true;
			this.label2.Location=new System.Drawing.Point(10,9);
			this.label2.Name="label2";
			this.label2.Size=new System.Drawing.Size(40,13);
			this.label2.TabIndex=8;
			this.label2.Text="Status:";
			// 
			// LicenseControlForm
			// 
			this.AccessibleName="";
			this.AutoScaleDimensions=new System.Drawing.SizeF(6F,13F);
			this.AutoScaleMode=AutoScaleMode.Font;
			this.ClientSize=new System.Drawing.Size(367,194);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.buttonStatus);
			this.Controls.Add(this.buttonActivate);
			this.Controls.Add(this.textBoxLog);
			this.Controls.Add(this.labelStatus);
			this.Controls.Add(this.textBoxFingerprint);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.buttonExit);
			this.Name="LicenseControlForm";
			this.Text="License Management";
			this.Load+=new EventHandler(this.LicenseControlForm_Load);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
