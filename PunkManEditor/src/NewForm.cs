/*
 * Shows a fixed-size dialog that asks for a new map's width and height. Each value is set in its
 * own numeric box, and OK and Cancel close the dialog with the matching DialogResult. Once the
 * dialog closes, the caller reads MapWidth and MapHeight, which give the boxes' decimal values as
 * int.
 */
using System;
using System.Windows.Forms;

namespace PunkMan.Editor
{
	/// <summary>
	/// Asks the width and height of a new map.
	/// </summary>
	public class NewForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label widthLabel;
		private System.Windows.Forms.Label heightLabel;
		private System.Windows.Forms.NumericUpDown widthBox;
		private System.Windows.Forms.NumericUpDown heightBox;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;

		public NewForm()
		{
			widthLabel = new Label();
			widthLabel.Text = "&Width:";
			widthLabel.SetBounds(10, 14, 60, 20);
			widthBox = new NumericUpDown();
			widthBox.SetBounds(80, 10, 80, 20);
			heightLabel = new Label();
			heightLabel.Text = "&Height:";
			heightLabel.SetBounds(10, 44, 60, 20);
			heightBox = new NumericUpDown();
			heightBox.SetBounds(80, 40, 80, 20);
			// Both boxes get the same settings. The range runs from 1 to 1000, so no value below 1
			// can be chosen, and each box starts at 10.
			foreach(NumericUpDown box in new NumericUpDown[] { widthBox, heightBox })
			{
				box.Minimum = 1;
				box.Maximum = 1000;
				box.Value = 10;
			}
			okButton = new Button();
			okButton.Text = "OK";
			okButton.DialogResult = DialogResult.OK;
			okButton.SetBounds(10, 75, 70, 25);
			cancelButton = new Button();
			cancelButton.Text = "Cancel";
			cancelButton.DialogResult = DialogResult.Cancel;
			cancelButton.SetBounds(90, 75, 70, 25);

			this.Controls.AddRange(new Control[] { widthLabel, widthBox, heightLabel, heightBox, okButton, cancelButton });
			// With these set, Enter answers like OK and Escape answers like Cancel.
			this.AcceptButton = okButton;
			this.CancelButton = cancelButton;
			this.ClientSize = new System.Drawing.Size(175, 110);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "New map";
		}

		public int MapWidth
		{
			// The cast to int drops any fraction of the decimal Value.
			get { return (int)widthBox.Value; }
		}

		public int MapHeight
		{
			get { return (int)heightBox.Value; }
		}
	}
}
