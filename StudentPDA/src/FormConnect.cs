/*
 * Collects a user name, a server IP address and four port numbers in a modal dialog whose port
 * boxes start filled with fixed local defaults. OK checks the fields in a set order: the name must
 * be non-empty, then the IP and all four ports must be non-empty, then the chat port must parse as
 * a base-10 Int32. The first failed check shows a message and returns with the dialog still open.
 * Only a full pass stores the chat port and closes with OK. The default checkbox handler refills
 * and locks, or unlocks, the port boxes.
 */
using System;

using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace StudentPDA
{
	/// <summary>
	/// Connection dialog. Of its values only the name, the IP text and the parsed chat port are
	/// read by callers.
	/// </summary>
	public class FormConnect : System.Windows.Forms.Form
	{
		/// <summary>
		/// Defaults are consecutive, 5365 to 5368.
		/// </summary>
		private const int DefaultPortVideo = 5365;
		private const int DefaultPortAudio = 5366;
		private const int DefaultPortChbox = 5367;
		private const int DefaultPortSlide = 5368;

		/// <summary>
		/// Stays 0 unless OK passes validation.
		/// </summary>
		public int nPortChBox = 0;

		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox txtBoxIP;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Button buttonCancel;
		/// <summary>
		/// Assigned as the form's Menu in InitializeComponent, with no items added to it.
		/// </summary>
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox txtBoxName;
		private System.Windows.Forms.CheckBox chBoxDefault;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.TextBox txtBoxVideo;
		private System.Windows.Forms.TextBox txtBoxAudio;
		private System.Windows.Forms.TextBox txtBoxChbox;
		private System.Windows.Forms.TextBox txtBoxSlide;
		private System.ComponentModel.IContainer components = null;
		
		#region Public Methods and Properties

		/// <summary>
		/// Boxes start with the defaults, matching the checkbox, which starts checked.
		/// </summary>
		public FormConnect()
		{
			// InitializeComponent sets the checkbox to checked before it attaches the
			// CheckStateChanged handler, so the handler does not run here and the boxes are filled
			// below instead.
			InitializeComponent();
			txtBoxVideo.Text = DefaultPortVideo.ToString();
			txtBoxAudio.Text = DefaultPortAudio.ToString();
			txtBoxChbox.Text = DefaultPortChbox.ToString();
			txtBoxSlide.Text = DefaultPortSlide.ToString();
		}

		/// <summary>
		/// Reads and writes txtBoxIP directly; the text is neither trimmed nor checked for address
		/// form here.
		/// </summary>
		public string mStrIP
		{
			get { return txtBoxIP.Text; }
			set { txtBoxIP.Text = value; }
		}

		public string mStrName
		{
			get { return txtBoxName.Text; }
			set { txtBoxName.Text = value; }
		}
		#endregion

		private void buttonOK_Click(object sender, System.EventArgs e)
		{
			// The name is checked first, so its message wins when several fields are empty.
			if (txtBoxName.Text.Length == 0)
			{
				MessageBox.Show("User name required to connect to the Server\n");
				return;
			}
			// Only emptiness is checked here; no value is parsed except the chat port.
			if (txtBoxIP.Text.Length == 0 || txtBoxVideo.Text.Length == 0 ||
				txtBoxAudio.Text.Length == 0 || txtBoxChbox.Text.Length== 0 || 
				txtBoxSlide.Text.Length == 0)
			{
				MessageBox.Show("IP Address and Port Numbers are required to connect to the Server\n");
				return;
			}
			try
			{
				// For example "5367" gives 5367, while "53a7" or "99999999999" throws and keeps
				// the dialog open.
				nPortChBox = Convert.ToInt32(txtBoxChbox.Text, 10);
			}
			catch (Exception)
			{
				// non-digit text, or too large for an Int32
				MessageBox.Show("The ChatBox port must be a number\n");
				return;
			}
			// ShowDialog returns this value; the Cancel button instead returns Cancel through the
			// DialogResult set on it in InitializeComponent.
			DialogResult = DialogResult.OK;
			Close();
		}

		/// <summary>
		/// Checking restores the defaults and locks the boxes; unchecking unlocks them but keeps
		/// their current values.
		/// </summary>
		private void chBoxDefault_CheckStateChanged(object sender, System.EventArgs e)
		{
			if (chBoxDefault.Checked)
			{
				// Concatenation yields the same decimal text as ToString in the constructor, such
				// as "5365".
				txtBoxVideo.Text = "" + DefaultPortVideo;
				txtBoxAudio.Text = "" + DefaultPortAudio;
				txtBoxChbox.Text = "" + DefaultPortChbox;
				txtBoxSlide.Text = "" + DefaultPortSlide;
			}
			txtBoxVideo.ReadOnly = chBoxDefault.Checked;
			txtBoxAudio.ReadOnly = chBoxDefault.Checked;
			txtBoxChbox.ReadOnly = chBoxDefault.Checked;
			txtBoxSlide.ReadOnly = chBoxDefault.Checked;
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing )
		{
			if (disposing)
			{
				// InitializeComponent never assigns components, so it stays null and only
				// base.Dispose does work.
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormConnect));
			this.label1 = new System.Windows.Forms.Label();
			this.txtBoxIP = new System.Windows.Forms.TextBox();
			this.buttonOK = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.label2 = new System.Windows.Forms.Label();
			this.txtBoxName = new System.Windows.Forms.TextBox();
			this.chBoxDefault = new System.Windows.Forms.CheckBox();
			this.label3 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.label6 = new System.Windows.Forms.Label();
			this.label7 = new System.Windows.Forms.Label();
			this.txtBoxVideo = new System.Windows.Forms.TextBox();
			this.txtBoxAudio = new System.Windows.Forms.TextBox();
			this.txtBoxChbox = new System.Windows.Forms.TextBox();
			this.txtBoxSlide = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// label1
			// 
			resources.ApplyResources(this.label1, "label1");
			this.label1.Name = "label1";
			// 
			// txtBoxIP
			// 
			resources.ApplyResources(this.txtBoxIP, "txtBoxIP");
			this.txtBoxIP.Name = "txtBoxIP";
			// 
			// buttonOK
			// 
			resources.ApplyResources(this.buttonOK, "buttonOK");
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			resources.ApplyResources(this.buttonCancel, "buttonCancel");
			this.buttonCancel.Name = "buttonCancel";
			// 
			// label2
			// 
			resources.ApplyResources(this.label2, "label2");
			this.label2.Name = "label2";
			// 
			// txtBoxName
			// 
			resources.ApplyResources(this.txtBoxName, "txtBoxName");
			this.txtBoxName.Name = "txtBoxName";
			// 
			// chBoxDefault
			// 
			this.chBoxDefault.Checked = true;
			this.chBoxDefault.CheckState = System.Windows.Forms.CheckState.Checked;
			resources.ApplyResources(this.chBoxDefault, "chBoxDefault");
			this.chBoxDefault.Name = "chBoxDefault";
			this.chBoxDefault.CheckStateChanged += new System.EventHandler(this.chBoxDefault_CheckStateChanged);
			// 
			// label3
			// 
			resources.ApplyResources(this.label3, "label3");
			this.label3.Name = "label3";
			// 
			// label4
			// 
			resources.ApplyResources(this.label4, "label4");
			this.label4.Name = "label4";
			// 
			// label5
			// 
			resources.ApplyResources(this.label5, "label5");
			this.label5.Name = "label5";
			// 
			// label6
			// 
			resources.ApplyResources(this.label6, "label6");
			this.label6.Name = "label6";
			// 
			// label7
			// 
			resources.ApplyResources(this.label7, "label7");
			this.label7.Name = "label7";
			// 
			// txtBoxVideo
			// 
			resources.ApplyResources(this.txtBoxVideo, "txtBoxVideo");
			this.txtBoxVideo.Name = "txtBoxVideo";
			// 
			// txtBoxAudio
			// 
			resources.ApplyResources(this.txtBoxAudio, "txtBoxAudio");
			this.txtBoxAudio.Name = "txtBoxAudio";
			// 
			// txtBoxChbox
			// 
			resources.ApplyResources(this.txtBoxChbox, "txtBoxChbox");
			this.txtBoxChbox.Name = "txtBoxChbox";
			// 
			// txtBoxSlide
			// 
			resources.ApplyResources(this.txtBoxSlide, "txtBoxSlide");
			this.txtBoxSlide.Name = "txtBoxSlide";
			// 
			// FormConnect
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			resources.ApplyResources(this, "$this");
			this.Controls.Add(this.txtBoxSlide);
			this.Controls.Add(this.txtBoxChbox);
			this.Controls.Add(this.txtBoxAudio);
			this.Controls.Add(this.txtBoxVideo);
			this.Controls.Add(this.label7);
			this.Controls.Add(this.label6);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.chBoxDefault);
			this.Controls.Add(this.txtBoxName);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.buttonOK);
			this.Controls.Add(this.txtBoxIP);
			this.Controls.Add(this.label1);
			this.Menu = this.mainMenu1;
			this.Name = "FormConnect";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
