/*
 * Asks the user to confirm a message in a localized dialog with an approval checkbox; the caller
 * reads DialogResult for the choice and IsAproved for the checkbox, and the two are independent of
 * each other.
 */
using System;
using System.Windows.Forms;

namespace _2ndboot
{
    public partial class ConfirmDialog : Form
    {
        public ConfirmDialog(string message)
        {
            InitializeComponent();

            this.Text = JsonLocalization.GetText("confirm");
            this.cbAprove.Text = JsonLocalization.GetText("cb-aprove");
            this.btnYes.Text = JsonLocalization.GetText("btn-yes");
            this.btnNo.Text = JsonLocalization.GetText("btn-no");

            this.lblMessage.Text = message;
            btnNo.Focus();
        }

        public bool IsAproved
        {
            get { return cbAprove.Checked; }
        }

        private void btnYes_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Yes;
            Close();
        }

        /// <summary>
        /// Overrides the Cancel that btnNo's designer DialogResult sets before this handler runs,
        /// so clicking the button or pressing Escape gives No.
        /// </summary>
        private void btnNo_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.No;
            Close();
        }
    }
}
