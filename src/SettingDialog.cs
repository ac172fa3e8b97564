/*
 * A fixed-size modal dialog for editing thumbnail width and height, images per page and whether
 * subfolders are searched. Each property reads or writes its control directly, so a caller sets
 * them before showing the dialog and reads them back afterwards. Enter and Esc act as OK and
 * Cancel, which close it with their DialogResult.
 */
using System.Drawing;
using System.Windows.Forms;

namespace qualeza.software
{
	public class SettingDialog : System.Windows.Forms.Form
	{
		public Size ImageSize{
			// Each spinner is limited to 1 to 10000 with no decimals, so the cast gives a whole
			// size in that range; setting a value outside it makes NumericUpDown throw.
			get{ return new Size( (int)numericWidth.Value, (int)numericHeight.Value ); }
			set{
				numericWidth.Value = value.Width;
				numericHeight.Value = value.Height;
			}
		}

		public int MaxImages{
			get{ return (int)numericMaxImages.Value; }
			set{ numericMaxImages.Value = value; }
		}

		public bool Subfolder{
			get{ return checkBoxSubfolder.Checked; }
			set{ checkBoxSubfolder.Checked = value; }
		}

		private System.Windows.Forms.Label labelWidth;
		private System.Windows.Forms.NumericUpDown numericWidth;
		private System.Windows.Forms.Label labelHeight;
		private System.Windows.Forms.NumericUpDown numericHeight;
		private System.Windows.Forms.Label labelMaxImages;
		private System.Windows.Forms.NumericUpDown numericMaxImages;
		private System.Windows.Forms.CheckBox checkBoxSubfolder;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Button buttonCancel;

		public SettingDialog(){
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.labelWidth = new System.Windows.Forms.Label();
			this.numericWidth = new System.Windows.Forms.NumericUpDown();
			this.labelHeight = new System.Windows.Forms.Label();
			this.numericHeight = new System.Windows.Forms.NumericUpDown();
			this.labelMaxImages = new System.Windows.Forms.Label();
			this.numericMaxImages = new System.Windows.Forms.NumericUpDown();
			this.checkBoxSubfolder = new System.Windows.Forms.CheckBox();
			this.buttonOK = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.numericWidth)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numericHeight)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numericMaxImages)).BeginInit();
			this.SuspendLayout();
			// 
			// labelWidth
			// 
			this.labelWidth.Location = new System.Drawing.Point(8, 10);
			this.labelWidth.Name = "labelWidth";
			this.labelWidth.Size = new System.Drawing.Size(110, 19);
			this.labelWidth.TabIndex = 0;
			this.labelWidth.Text = "Thumbnail width";
			// 
			// numericWidth
			// 
			this.numericWidth.Location = new System.Drawing.Point(124, 8);
			this.numericWidth.Maximum = new System.Decimal(10000);
			this.numericWidth.Minimum = new System.Decimal(1);
			this.numericWidth.Name = "numericWidth";
			this.numericWidth.Size = new System.Drawing.Size(80, 19);
			this.numericWidth.TabIndex = 1;
			this.numericWidth.Value = new System.Decimal(100);
			// 
			// labelHeight
			// 
			this.labelHeight.Location = new System.Drawing.Point(8, 36);
			this.labelHeight.Name = "labelHeight";
			this.labelHeight.Size = new System.Drawing.Size(110, 19);
			this.labelHeight.TabIndex = 2;
			this.labelHeight.Text = "Thumbnail height";
			// 
			// numericHeight
			// 
			this.numericHeight.Location = new System.Drawing.Point(124, 34);
			this.numericHeight.Maximum = new System.Decimal(10000);
			this.numericHeight.Minimum = new System.Decimal(1);
			this.numericHeight.Name = "numericHeight";
			this.numericHeight.Size = new System.Drawing.Size(80, 19);
			this.numericHeight.TabIndex = 3;
			this.numericHeight.Value = new System.Decimal(75);
			// 
			// labelMaxImages
			// 
			this.labelMaxImages.Location = new System.Drawing.Point(8, 62);
			this.labelMaxImages.Name = "labelMaxImages";
			this.labelMaxImages.Size = new System.Drawing.Size(110, 19);
			this.labelMaxImages.TabIndex = 4;
			this.labelMaxImages.Text = "Images per page";
			// 
			// numericMaxImages
			// 
			this.numericMaxImages.Location = new System.Drawing.Point(124, 60);
			this.numericMaxImages.Maximum = new System.Decimal(10000);
			this.numericMaxImages.Minimum = new System.Decimal(1);
			this.numericMaxImages.Name = "numericMaxImages";
			this.numericMaxImages.Size = new System.Drawing.Size(80, 19);
			this.numericMaxImages.TabIndex = 5;
			this.numericMaxImages.Value = new System.Decimal(50);
			// 
			// checkBoxSubfolder
			// 
			this.checkBoxSubfolder.Location = new System.Drawing.Point(8, 86);
			this.checkBoxSubfolder.Name = "checkBoxSubfolder";
			this.checkBoxSubfolder.Size = new System.Drawing.Size(196, 19);
			this.checkBoxSubfolder.TabIndex = 6;
			this.checkBoxSubfolder.Text = "Search subfolders";
			// 
			// buttonOK
			// 
			this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonOK.Location = new System.Drawing.Point(48, 114);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new System.Drawing.Size(75, 23);
			this.buttonOK.TabIndex = 7;
			this.buttonOK.Text = "OK";
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(129, 114);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(75, 23);
			this.buttonCancel.TabIndex = 8;
			this.buttonCancel.Text = "Cancel";
			// 
			// SettingDialog
			// 
			this.AcceptButton = this.buttonOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(212, 145);
			this.Controls.Add(this.labelWidth);
			this.Controls.Add(this.numericWidth);
			this.Controls.Add(this.labelHeight);
			this.Controls.Add(this.numericHeight);
			this.Controls.Add(this.labelMaxImages);
			this.Controls.Add(this.numericMaxImages);
			this.Controls.Add(this.checkBoxSubfolder);
			this.Controls.Add(this.buttonOK);
			this.Controls.Add(this.buttonCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SettingDialog";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Setting";
			((System.ComponentModel.ISupportInitialize)(this.numericWidth)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numericHeight)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numericMaxImages)).EndInit();
			this.ResumeLayout(false);

		}
	}
}
