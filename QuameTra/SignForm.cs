/*
 * Builds a fixed-size dialog entirely in code: three captioned text boxes stacked in rows, and OK
 * and Cancel buttons whose DialogResult closes the form when it is shown with ShowDialog. Enter
 * and Esc trigger those buttons. Afterwards the caller reads the typed text through the three
 * read-only properties, which do no validation.
 */
using System.Drawing;
using System.Windows.Forms;

namespace QuameTra {
	/// <summary>
	/// Asks who signs, why, and the path of the signature image.
	/// </summary>
	public class SignForm : Form {
		private readonly TextBox textBoxSigneeName = new TextBox { Name = "textBoxSigneeName" };
		private readonly TextBox textBoxDescription = new TextBox { Name = "textBoxDescription" };
		private readonly TextBox textBoxSignFilePath = new TextBox { Name = "textBoxSignFilePath" };

		public SignForm() {
			Text = "TalveZo Sign";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(420, 150);

			AddField("Signee name", textBoxSigneeName, 0);
			AddField("Description", textBoxDescription, 1);
			AddField("Sign file path", textBoxSignFilePath, 2);

			var buttonOK = new Button { Name = "buttonOK", Text = "OK", DialogResult = DialogResult.OK, Location = new Point(250, 110), Size = new Size(75, 25) };
			var buttonCancel = new Button { Name = "buttonCancel", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(333, 110), Size = new Size(75, 25) };
			Controls.Add(buttonOK);
			Controls.Add(buttonCancel);
			AcceptButton = buttonOK;
			CancelButton = buttonCancel;
		}

		private void AddField(string caption, TextBox textBox, int row) {
			// Rows are 32 pixels apart below a 12-pixel margin, so row 2 starts at y=76 and its
			// 20-pixel box ends at 96, clear of the buttons at y=110. The label sits 3 pixels
			// lower to line up with the box's text.
			int top = 12 + row * 32;
			Controls.Add(new Label { Text = caption, Location = new Point(12, top + 3), Size = new Size(100, 20) });
			textBox.Location = new Point(118, top);
			textBox.Size = new Size(290, 20);
			Controls.Add(textBox);
		}

		public string SigneeName => textBoxSigneeName.Text;

		public string Description => textBoxDescription.Text;

		public string SignFilePath => textBoxSignFilePath.Text;
	}
}
