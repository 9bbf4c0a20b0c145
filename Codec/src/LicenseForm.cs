/*
 * Builds a dialog that asks whether the user accepts the license terms. When shown modally, it
 * closes with OK if Accept is pressed and Cancel if Decline is pressed, and Enter and Escape press
 * those same two buttons.
 */
using System.Windows.Forms;

namespace MT4Master
{
    //akceptacja warunkow licencji: Accept - DialogResult.OK, Decline - DialogResult.Cancel
    class LicenseForm : Form
    {
        public LicenseForm()
        {
            Text = "License";
            Button accept = new Button { Text = "Accept", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            Button decline = new Button { Text = "Decline", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
            Controls.Add(new Label { Text = "Do you accept the license terms?", Dock = DockStyle.Top, AutoSize = true });
            Controls.Add(accept);
            Controls.Add(decline);
            AcceptButton = accept;
            CancelButton = decline;
        }
    }
}
