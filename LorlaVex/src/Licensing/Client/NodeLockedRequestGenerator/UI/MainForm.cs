/*
 * Windows Forms view for a node-locked licence request. It shows the product, version and features
 * that the presenter supplies, read-only, and lets the user type name, company and e-mail. Send
 * and Save clicks are forwarded to MainFormPresenter, which calls back into the form through
 * IMainForm. The presenter is created only after InitializeComponent, so the text boxes exist
 * before it can touch them. Data comes in through the DataContext setter and goes back out through
 * its getter.
 */
using System;
using System.Windows.Forms;

using LorlaVex.Licensing.Client.NodeLockedRequestGenerator.Model;

namespace LorlaVex.Licensing.Client.NodeLockedRequestGenerator.UI
{
    /// <summary>
    /// The window in which the user asks for a node-locked license.
    /// </summary>
    public class MainForm : Form, IMainForm
    {
        private TextBox tbName;
        private TextBox tbCompany;
        private TextBox tbEmail;
        private TextBox tbProduct;
        private TextBox tbVersion;
        private TextBox tbFeatures;
        private Button btnSend;
        private Button btnSave;
        private ToolStripStatusLabel lblStatus;
        private ToolStripProgressBar progressBar;

        private readonly MainFormPresenter presenter;
        /// <summary>
        /// Holds the object last passed to the DataContext setter. The getter writes into it, so
        /// DataContext must be set before it is read.
        /// </summary>
        private RequestInfo requestInfo;

        #region ctor

        public MainForm()
        {
            InitializeComponent();
            this.presenter = new MainFormPresenter(this);
        }

        #endregion

        #region IMainForm

        /// <summary>
        /// Setting it fills the form; reading it takes the requestor's details from the form.
        /// </summary>
        public RequestInfo DataContext
        {
            get
            {
                // Only the three editable fields are copied back, into the same instance the
                // setter stored. Product details stay as the presenter supplied them.
                this.requestInfo.UserName = this.tbName.Text;
                this.requestInfo.Company = this.tbCompany.Text;
                this.requestInfo.Email = this.tbEmail.Text;
                return this.requestInfo;
            }
            set
            {
                this.requestInfo = value;
                this.tbName.Text = value.UserName;
                this.tbCompany.Text = value.Company;
                this.tbEmail.Text = value.Email;
                // The setter needs value.Product to be non-null, since it reads its name, version
                // and features.
                this.tbProduct.Text = value.Product.Name;
                // A Version of 3.0 is shown as "3.0".
                this.tbVersion.Text = Convert.ToString(value.Product.Version);
                // Shows one feature per line: features A and B appear as "A", a line break, then
                // "B".
                this.tbFeatures.Text = string.Join(Environment.NewLine, value.Product.Features);
            }
        }

        public void ShowRequestSentDialog()
        {
            MessageBox.Show(this, "The license request has been sent.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public void ShowErrorDialog(Exception ex)
        {
            MessageBox.Show(this, ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Only the requestor boxes and the Send and Save buttons are switched. Close stays
        /// enabled, and the product boxes are read-only anyway.
        /// </summary>
        public void DisableEntryControls()
        {
            this.SetEntryControlsEnabled(false);
        }

        public void EnableEntryControls()
        {
            this.SetEntryControlsEnabled(true);
        }

        public void SetStatusText(string status)
        {
            this.lblStatus.Text = status;
        }

        public void SetProgress(int progress)
        {
            // ProgressBar.Value throws ArgumentOutOfRangeException outside Minimum to Maximum,
            // which default to 0 and 100.
            this.progressBar.Value = progress;
        }

        public string ShowSaveDialog()
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = "XML files (*.xml)|*.xml";
                dialog.DefaultExt = "xml";
                // A cancelled dialog returns String.Empty. The presenter then writes nothing, as
                // SaveWritesTheRequestUnlessCancelled shows.
                return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : String.Empty;
            }
        }

        public void ShowRequestSavedDialog()
        {
            MessageBox.Show(this, "The license request has been saved.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        #endregion

        private void SetEntryControlsEnabled(bool enabled)
        {
            this.tbName.Enabled = enabled;
            this.tbCompany.Enabled = enabled;
            this.tbEmail.Enabled = enabled;
            this.btnSend.Enabled = enabled;
            this.btnSave.Enabled = enabled;
        }

        /// <summary>
        /// The event signature forces async void. Send failures reach the user through
        /// ShowErrorDialog, which the presenter calls itself.
        /// </summary>
        private async void btnSend_Click(object sender, EventArgs e)
        {
            await this.presenter.Send();
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            this.presenter.Save();
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Places the caption 75 px left of the box and 3 px lower, to line up with its text. A box
        /// at x 90 gets its label at x 15.
        /// </summary>
        private static TextBox AddField(Control parent, string caption, int top, int left, int width)
        {
            Label label = new Label();
            label.AutoSize = true;
            label.Location = new System.Drawing.Point(left - 75, top + 3);
            label.Text = caption;
            TextBox textBox = new TextBox();
            textBox.Location = new System.Drawing.Point(left, top);
            textBox.Size = new System.Drawing.Size(width, 20);
            parent.Controls.Add(label);
            parent.Controls.Add(textBox);
            return textBox;
        }

        /// <summary>
        /// Builds the layout in code. The requestor boxes sit 26 px apart at x 90, the product
        /// boxes sit inside the group box, and Close doubles as CancelButton so Esc closes the
        /// form. Layout is suspended until every control is added, so it runs once at the end.
        /// </summary>
        private void InitializeComponent()
        {
            GroupBox gbProduct = new GroupBox();
            Button btnClose = new Button();
            StatusStrip statusStrip = new StatusStrip();
            this.btnSend = new Button();
            this.btnSave = new Button();
            this.lblStatus = new ToolStripStatusLabel();
            this.progressBar = new ToolStripProgressBar();
            gbProduct.SuspendLayout();
            statusStrip.SuspendLayout();
            this.SuspendLayout();
            //
            // requestor
            //
            this.tbName = AddField(this, "Name:", 12, 90, 310);
            this.tbCompany = AddField(this, "Company:", 38, 90, 310);
            this.tbEmail = AddField(this, "E-mail:", 64, 90, 310);
            //
            // gbProduct
            //
            gbProduct.Location = new System.Drawing.Point(12, 96);
            gbProduct.Size = new System.Drawing.Size(390, 124);
            gbProduct.Text = "Product";
            this.tbProduct = AddField(gbProduct, "Name:", 20, 84, 294);
            this.tbVersion = AddField(gbProduct, "Version:", 46, 84, 294);
            this.tbFeatures = AddField(gbProduct, "Features:", 72, 84, 294);
            this.tbProduct.ReadOnly = true;
            this.tbVersion.ReadOnly = true;
            this.tbFeatures.ReadOnly = true;
            this.tbFeatures.Multiline = true;
            this.tbFeatures.ScrollBars = ScrollBars.Vertical;
            this.tbFeatures.Height = 40;
            //
            // btnSend
            //
            this.btnSend.Location = new System.Drawing.Point(12, 230);
            this.btnSend.Size = new System.Drawing.Size(100, 23);
            this.btnSend.Text = "Send Request";
            this.btnSend.Click += new EventHandler(this.btnSend_Click);
            //
            // btnSave
            //
            this.btnSave.Location = new System.Drawing.Point(118, 230);
            this.btnSave.Size = new System.Drawing.Size(100, 23);
            this.btnSave.Text = "Save Request";
            this.btnSave.Click += new EventHandler(this.btnSave_Click);
            //
            // btnClose
            //
            btnClose.Location = new System.Drawing.Point(327, 230);
            btnClose.Size = new System.Drawing.Size(75, 23);
            btnClose.Text = "Close";
            btnClose.Click += new EventHandler(this.btnClose_Click);
            //
            // statusStrip
            //
            this.lblStatus.Spring = true;
            this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            statusStrip.Items.AddRange(new ToolStripItem[] { this.lblStatus, this.progressBar });
            //
            // MainForm
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = btnClose;
            this.ClientSize = new System.Drawing.Size(414, 290);
            this.Controls.Add(gbProduct);
            this.Controls.Add(this.btnSend);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(btnClose);
            this.Controls.Add(statusStrip);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Node-Locked License Request";
            gbProduct.ResumeLayout(false);
            gbProduct.PerformLayout();
            statusStrip.ResumeLayout(false);
            statusStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
