/*
 * The main window: Convert passes the two typed paths and the form itself to a new Emulator's
 * Entry, and Copy puts every status list line on the clipboard.
 */
using System;
using System.Text;
using System.Windows.Forms;

namespace Emulator_Script_Compiler
{
    public partial class frmMain : Form
    {
        public frmMain()
        {
            InitializeComponent();
        }

        private void btnConvert_Click(object sender, EventArgs e)
        {
            Emulator emulator = new Emulator();
            emulator.Entry(txtScriptFile.Text, txtOutputFile.Text, this);
        }

        // Shared by View > Copy and the status list's context menu Copy.
        private void mnuCopy_Click(object sender, EventArgs e)
        {
            StringBuilder text = new StringBuilder();
            foreach (object item in lstStatus.Items)
            {
                // AppendLine adds the platform newline after every item, so the copied text also
                // ends with one.
                text.AppendLine(item.ToString());
            }

            Clipboard.SetText(text.ToString());
        }
    }
}
