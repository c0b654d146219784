/*
 * Shows a topmost, fixed-size dialog that lists products with their maintenance expiry dates
 * between a header and a footer text block. Callers set HeaderText and FooterText and call
 * AddProduct for each entry before showing the form. Setting either text resizes its docked panel
 * to fit the wrapped text. The product list fills whatever height the header, the footer and the
 * bottom button panel leave.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using LorlaVex.Licensing.Client.Verification.Helpers;

namespace LorlaVex.Licensing.Client.Verification.UI
{
    public class NagScreen : Form
    {
        private System.ComponentModel.IContainer components;
        private ListView lvProducts;
        private Panel panel1;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        private TextBox tbHeader;
        private TextBox tbFooter;
        private Panel panelFooter;
        private Panel panelHeader;

        #region ctor

        public NagScreen()
        {
            InitializeComponent();
        }

        #endregion

        #region properties

        public string HeaderText
        {
            get { return tbHeader.Text; }
            set { tbHeader.Text = value; }
        }

        public string FooterText
        {
            get { return tbFooter.Text; }
            set { tbFooter.Text = value; }
        }

        #endregion

        /// <summary>
        /// The list has Sorting set to ascending, so rows are ordered by product name as they are
        /// added and insertion order is not kept.
        /// </summary>
        internal void AddProduct(NagScreenHelper.Product product)
        {
            ProductListViewItem lvi = new ProductListViewItem(product);
            lvProducts.Items.Add(lvi);
        }

        private void linkLorlaVex_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.lorlavex.example/contactUs.php");
        }

        /// <summary>
        /// The close button is also the form's AcceptButton and CancelButton, so Enter and Escape
        /// close the dialog too, with a Cancel dialog result.
        /// </summary>
        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void tbHeader_TextChanged(object sender, EventArgs e)
        {
            using (System.Drawing.Graphics gfx = CreateGraphics())
            {
                // Measuring at the box's width wraps the text the way the multiline box does. The
                // panel gets the rounded-up height plus 20 pixels, so a height of 27.3 becomes 48.
                System.Drawing.SizeF sf = gfx.MeasureString(tbHeader.Text, tbHeader.Font, tbHeader.Width, System.Drawing.StringFormat.GenericDefault);
                panelHeader.Height = (int)Math.Ceiling(sf.Height) + 20;
            }
        }

        private void tbFooter_TextChanged(object sender, EventArgs e)
        {
            using (System.Drawing.Graphics gfx = CreateGraphics())
            {
                System.Drawing.SizeF sf = gfx.MeasureString(tbFooter.Text, tbFooter.Font, tbFooter.Width, System.Drawing.StringFormat.GenericDefault);
                panelFooter.Height = (int)Math.Ceiling(sf.Height) + 20;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // InitializeComponent never assigns components, so it stays null here and only the
            // base disposal runs.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.panel1 = new Panel();
            this.tbHeader = new TextBox();
            this.tbFooter = new TextBox();
            this.panelFooter = new Panel();
            this.panelHeader = new Panel();
            this.lvProducts = new ListView();
            this.columnHeader1 = new ColumnHeader();
            this.columnHeader2 = new ColumnHeader();
            Label label3 = new Label();
            LinkLabel linkLorlaVex = new LinkLabel();
            Button btnClose = new Button();
            this.panel1.SuspendLayout();
            this.panelFooter.SuspendLayout();
            this.panelHeader.SuspendLayout();
            this.SuspendLayout();
            //
            // label3
            //
            label3.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            label3.AutoSize = true;
            label3.Location = new System.Drawing.Point(3, 3);
            label3.Name = "label3";
            label3.Size = new System.Drawing.Size(110, 13);
            label3.TabIndex = 3;
            label3.Text = "Phone: 555-010-0100";
            //
            // linkLorlaVex
            //
            linkLorlaVex.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            linkLorlaVex.AutoSize = true;
            linkLorlaVex.Location = new System.Drawing.Point(182, 3);
            linkLorlaVex.Name = "linkLorlaVex";
            linkLorlaVex.Size = new System.Drawing.Size(98, 13);
            linkLorlaVex.TabIndex = 4;
            linkLorlaVex.TabStop = true;
            linkLorlaVex.Text = "www.lorlavex.example";
            linkLorlaVex.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkLorlaVex_LinkClicked);
            //
            // btnClose
            //
            btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            btnClose.DialogResult = DialogResult.Cancel;
            btnClose.Location = new System.Drawing.Point(109, 19);
            btnClose.Name = "btnClose";
            btnClose.Size = new System.Drawing.Size(75, 23);
            btnClose.TabIndex = 5;
            btnClose.Text = "Close";
            btnClose.UseVisualStyleBackColor = true;
            btnClose.Click += new EventHandler(this.btnClose_Click);
            //
            // panel1
            //
            this.panel1.Controls.Add(label3);
            this.panel1.Controls.Add(btnClose);
            this.panel1.Controls.Add(linkLorlaVex);
            this.panel1.Dock = DockStyle.Bottom;
            this.panel1.Location = new System.Drawing.Point(0, 221);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(292, 45);
            this.panel1.TabIndex = 6;
            //
            // tbHeader
            //
            this.tbHeader.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.tbHeader.BorderStyle = BorderStyle.None;
            this.tbHeader.Cursor = Cursors.Arrow;
            this.tbHeader.Location = new System.Drawing.Point(12, 10);
            this.tbHeader.Margin = new Padding(10, 5, 10, 5);
            this.tbHeader.Multiline = true;
            this.tbHeader.Name = "tbHeader";
            this.tbHeader.ReadOnly = true;
            this.tbHeader.Size = new System.Drawing.Size(268, 40);
            this.tbHeader.TabIndex = 7;
            this.tbHeader.TextAlign = HorizontalAlignment.Center;
            this.tbHeader.TextChanged += new EventHandler(this.tbHeader_TextChanged);
            //
            // tbFooter
            //
            this.tbFooter.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.tbFooter.BackColor = System.Drawing.SystemColors.Control;
            this.tbFooter.BorderStyle = BorderStyle.None;
            this.tbFooter.Cursor = Cursors.Default;
            this.tbFooter.Location = new System.Drawing.Point(12, 10);
            this.tbFooter.Multiline = true;
            this.tbFooter.Name = "tbFooter";
            this.tbFooter.ReadOnly = true;
            this.tbFooter.Size = new System.Drawing.Size(268, 40);
            this.tbFooter.TabIndex = 8;
            this.tbFooter.TextAlign = HorizontalAlignment.Center;
            this.tbFooter.TextChanged += new EventHandler(this.tbFooter_TextChanged);
            //
            // panelFooter
            //
            this.panelFooter.Controls.Add(this.tbFooter);
            this.panelFooter.Dock = DockStyle.Bottom;
            this.panelFooter.Location = new System.Drawing.Point(0, 161);
            this.panelFooter.Name = "panelFooter";
            this.panelFooter.Size = new System.Drawing.Size(292, 60);
            this.panelFooter.TabIndex = 9;
            //
            // panelHeader
            //
            this.panelHeader.Controls.Add(this.tbHeader);
            this.panelHeader.Dock = DockStyle.Top;
            this.panelHeader.Location = new System.Drawing.Point(0, 0);
            this.panelHeader.Name = "panelHeader";
            this.panelHeader.Size = new System.Drawing.Size(292, 60);
            this.panelHeader.TabIndex = 10;
            //
            // lvProducts
            //
            this.lvProducts.BackgroundImage = Resources.LorlaVex;
            this.lvProducts.Columns.AddRange(new ColumnHeader[] { this.columnHeader1, this.columnHeader2 });
            this.lvProducts.Dock = DockStyle.Fill;
            this.lvProducts.FullRowSelect = true;
            this.lvProducts.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            this.lvProducts.HideSelection = false;
            this.lvProducts.Location = new System.Drawing.Point(0, 60);
            this.lvProducts.Margin = new Padding(3, 10, 3, 10);
            this.lvProducts.MultiSelect = false;
            this.lvProducts.Name = "lvProducts";
            this.lvProducts.Size = new System.Drawing.Size(292, 101);
            this.lvProducts.Sorting = SortOrder.Ascending;
            this.lvProducts.TabIndex = 1;
            this.lvProducts.UseCompatibleStateImageBehavior = false;
            this.lvProducts.View = View.Details;
            //
            // columnHeader1
            //
            this.columnHeader1.Text = "Product";
            this.columnHeader1.Width = 200;
            //
            // columnHeader2
            //
            this.columnHeader2.Text = "Exp Date";
            this.columnHeader2.Width = 88;
            //
            // NagScreen
            //
            this.AcceptButton = btnClose;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = btnClose;
            this.ClientSize = new System.Drawing.Size(292, 266);
            this.ControlBox = false;
            this.Controls.Add(this.lvProducts);
            this.Controls.Add(this.panelFooter);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.panelHeader);
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "NagScreen";
            this.ShowIcon = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "LorlaVex Licensing";
            this.TopMost = true;
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.panelFooter.ResumeLayout(false);
            this.panelFooter.PerformLayout();
            this.panelHeader.ResumeLayout(false);
            this.panelHeader.PerformLayout();
            this.ResumeLayout(false);
        }

        private class ProductListViewItem : ListViewItem
        {
            /// <summary>
            /// Keeps the source product with the row, next to the text shown in the list.
            /// </summary>
            public readonly NagScreenHelper.Product Product;

            public ProductListViewItem(NagScreenHelper.Product product)
                : base(product.Name)
            {
                Product = product;
                // Fills the second column, which is headed "Exp Date", with the maintenance date
                // in year-month-day form.
                SubItems.Add(product.MaintExpDate.ToString(@"yyyy-MM-dd"));
            }
        }
    }
}
