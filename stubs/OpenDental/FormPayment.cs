// Stand-in for the host program's Payment window: the controls the plug-in looks up by name, a Load
// that calls the "FormPayment.Load_end" hook, and an OK that saves the Payment through the
// "FormPayment.butOK_Click_end" hook and writes it to the console.
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using OpenDentBusiness;

namespace OpenDental
{
    public class FormPayment : Form
    {
        /// <summary>The payment that OK saved.</summary>
        public Payment PaymentCur;

        public FormPayment()
        {
            Text = "Payment";
            ClientSize = new Size(1100, 400);
            AddLabel("Amount", 10, 12);
            Controls.Add(new TextBox { Name = "textAmount", Location = new Point(110, 10), Width = 100 });
            AddLabel("Split Total", 10, 42);
            Controls.Add(new TextBox { Name = "textSplitTotal", Location = new Point(110, 40), Width = 100 });
            AddLabel("Pay Type", 10, 72);
            UI.ListBoxOD listPayType = new UI.ListBoxOD { Name = "listPayType", Location = new Point(110, 70), Size = new Size(150, 60) };
            listPayType.Items.Add("Cash");
            listPayType.Items.Add("Check");
            listPayType.Items.Add("Credit Card");
            Controls.Add(listPayType);
            AddLabel("Note", 10, 142);
            Controls.Add(new ODtextBox { Name = "textNote", Location = new Point(110, 140), Size = new Size(400, 120) });

            // The card processors' controls, which the plug-in moves into tabs of their own.
            Panel panelXcharge = new Panel { Name = "panelXcharge", Location = new Point(300, 10), Size = new Size(80, 30) };
            panelXcharge.Controls.Add(new Label { Text = "X-Charge", AutoSize = true });
            Controls.Add(panelXcharge);
            Controls.Add(new UI.Button { Name = "butPayConnect", Text = "PayConnect", Location = new Point(400, 10), Width = 90 });
            Controls.Add(new Label { Name = "labelCreditCards", Text = "Credit Card", Location = new Point(300, 50), AutoSize = true });
            Controls.Add(new ComboBox { Name = "comboCreditCards", Location = new Point(300, 70), Width = 190 });
            Controls.Add(new CheckBox { Name = "checkRecurring", Text = "Apply to Recurring Charge", Location = new Point(300, 100), Width = 190 });
            Controls.Add(new UI.Button { Name = "butPaySimple", Text = "PaySimple", Location = new Point(520, 10), Width = 90 });
            Controls.Add(new UI.Button { Name = "butCareCredit", Text = "CareCredit", Location = new Point(520, 40), Width = 90 });
            Panel panelEdgeExpress = new Panel { Name = "panelEdgeExpress", Location = new Point(520, 70), Size = new Size(100, 30) };
            panelEdgeExpress.Controls.Add(new Label { Text = "EdgeExpress", AutoSize = true });
            Controls.Add(panelEdgeExpress);

            UI.Button butOK = new UI.Button { Name = "butOK", Text = "OK", Location = new Point(920, 360), Width = 75 };
            butOK.Click += butOK_Click;
            Controls.Add(butOK);
            UI.Button butCancel = new UI.Button { Name = "butCancel", Text = "Cancel", Location = new Point(1010, 360), Width = 75 };
            butCancel.Click += (sender, e) => Close();
            Controls.Add(butCancel);

            Load += (sender, e) => Plugins.HookAddCode(this, "FormPayment.Load_end");
        }

        private void AddLabel(string text, int x, int y)
        {
            Controls.Add(new Label { Text = text, Location = new Point(x, y), AutoSize = true });
        }

        private void butOK_Click(object sender, EventArgs e)
        {
            UI.ListBoxOD listPayType = (UI.ListBoxOD)Controls["listPayType"];
            double.TryParse(Controls["textAmount"].Text, NumberStyles.Number, CultureInfo.CurrentCulture, out double amount);
            PaymentCur = new Payment
            {
                PayAmt = amount,
                PayType = listPayType.SelectedItem?.ToString() ?? "",
                PayNote = Controls["textNote"].Text
            };
            Plugins.HookAddCode(this, "FormPayment.butOK_Click_end", PaymentCur);
            Console.WriteLine(PaymentCur);
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>The host's main window; the plug-in reads the version of its assembly.</summary>
    public class FormOpenDental : Form
    {
    }
}
