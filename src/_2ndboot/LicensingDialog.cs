/*
 * Modal licence consent shown before a download. The constructor takes the title, both button
 * captions and the licence body from JsonLocalization, and puts the caller's message above the
 * body. Each button handler sets DialogResult and closes the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace _2ndboot
{
    /// <summary>
    /// ダウンロード前の使用許諾確認ダイアログ
    /// Yes gives DialogResult.Yes; No, Esc or closing the window gives No.
    /// </summary>
    public class LicensingDialog : Form
    {
        private Label lblMessage;
        private TextBox txtLicense;
        private FlatButton btnYes;
        private FlatButton btnNo;

        /// <param name="message">上部に表示する文言</param>
        /// <param name="messageKey">使用許諾本文を取得するキー</param>
        public LicensingDialog(string message, string messageKey)
        {
            InitializeComponent();

            this.Text = JsonLocalization.GetText("confirm");
            this.btnYes.Text = JsonLocalization.GetText("btn-yes");
            this.btnNo.Text = JsonLocalization.GetText("btn-no");

            this.lblMessage.Text = message;
            this.txtLicense.Text = JsonLocalization.GetText(messageKey);
            btnNo.Focus();
        }

        private void btnYes_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Yes;
            Close();
        }

        private void btnNo_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.No;
            Close();
        }

        /// <summary>
        /// btnNo gets TabIndex 0 and is also the CancelButton, so it is the first tab stop and Esc
        /// ends the dialog as No.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblMessage = new Label();
            this.txtLicense = new TextBox();
            this.btnYes = new FlatButton();
            this.btnNo = new FlatButton();
            this.SuspendLayout();

            this.lblMessage.ForeColor = Constant.TEXT_COLOR_BLUE;
            this.lblMessage.Location = new Point(16, 12);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new Size(448, 40);

            this.txtLicense.Location = new Point(16, 56);
            this.txtLicense.Multiline = true;
            this.txtLicense.Name = "txtLicense";
            this.txtLicense.ReadOnly = true;
            this.txtLicense.ScrollBars = ScrollBars.Vertical;
            this.txtLicense.Size = new Size(448, 150);
            this.txtLicense.TabIndex = 2;

            this.btnYes.BlueMode = true;
            this.btnYes.Location = new Point(256, 218);
            this.btnYes.Name = "btnYes";
            this.btnYes.Size = new Size(100, 30);
            this.btnYes.TabIndex = 1;
            this.btnYes.Click += new EventHandler(btnYes_Click);

            this.btnNo.BlueMode = false;
            this.btnNo.DialogResult = DialogResult.No;
            this.btnNo.Location = new Point(364, 218);
            this.btnNo.Name = "btnNo";
            this.btnNo.Size = new Size(100, 30);
            this.btnNo.TabIndex = 0;
            this.btnNo.Click += new EventHandler(btnNo_Click);

            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = SystemColors.ControlLightLight;
            this.CancelButton = this.btnNo;
            this.ClientSize = new Size(480, 262);
            this.Controls.Add(this.lblMessage);
            this.Controls.Add(this.txtLicense);
            this.Controls.Add(this.btnNo);
            this.Controls.Add(this.btnYes);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LicensingDialog";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
        }
    }
}
