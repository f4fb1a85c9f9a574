/*
 * Runs the student side of a classroom link with three tabs: chat over a TCP connection to the
 * teacher, slides that arrive as images in UDP datagrams, and video drawn by MassWare into picBox.
 * Connecting through the dialog opens both sockets. Chat events are dispatched by sequence number.
 * Both socket handlers hand their results to the UI thread through Invoke before touching any
 * control. Changing tabs pauses whichever stream is hidden. Disconnecting closes the sockets, and
 * closing the form also disposes MassWare.
 */
using System;
using System.Net;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using System.Reflection;
using MassWare;
using MyScreenGrabber;
using MySockets;

namespace StudentPDA
{
	public class FormVideo : System.Windows.Forms.Form
	{
		// video client
		MassWare.MassWare m_massWare = null;

		// chat client
		private string m_strTeacherName = null;
		private string m_strStudentName = null;
		private TCPClient c_chbox = null;
		private UDPServer c_slide = null;

		public delegate void UpdateTextCallback(string text);

		// used to display the Remote Slide
		public delegate void UpdateVideoCallback(Image im);

		// for debug
		int bmpseq = 0;

		// Winform things
		private MainMenu mainMenu1;
		private MenuItem menuItemControl;
		private MenuItem menuItemConnect;
		private MenuItem menuItemStart;
		private MenuItem menuItemExit;
		private MenuItem menuItemStop;
		private TabControl tabCtr;
		private TabPage tabPageChatBox;
		private TextBox txtBoxMemo;
		private Button btnSend;
		private TextBox txtBoxSend;
		private MenuItem menuItemDisc;
		private MenuItem menuItemEdit;
		private TabPage tabPageSlide;
		private TabPage tabPageVideo;
		private PictureBox picBoxSlide;
		private PictureBox picBox;
		private System.ComponentModel.IContainer components = null;
		private int mOldWidth = 0;
		private int mOldHeight = 0;

		public FormVideo()
		{
			InitializeComponent();

			this.Text = "Video Window";

			m_massWare = new MassWare.MassWare("elRules.xml");

			// Initalize the Elwidgets and Widget Manager
			m_massWare.Initialize(); 

			object[] param = {picBox, picBox.Width, picBox.Height};
			// The display is set up after Initialize and gets picBox together with its size at
			// construction time; later changes to picBox's size are not passed on here.
			m_massWare.SetAppParameter("Masslets.Display.Display", "SetDisplayInf", param);

			// Starts disconnected, so Connect is enabled and Disconnect is disabled.
			UpdateControls(false);
		}

		private void menuItemConnect_Click(object sender, System.EventArgs e)
		{
			// prompt for server IP and port
			FormConnect dlg = new FormConnect();
			if (dlg.ShowDialog() == DialogResult.OK)
			{
				m_strStudentName = dlg.mStrName;

				try
				{
					// A malformed address throws here, before any socket is touched, and lands in
					// the catch below.
					IPAddress.Parse(dlg.mStrIP);
					// Sockets left by an earlier try that did not connect are closed first.
					CloseSockets();
					c_chbox = new TCPClient(dlg.mStrIP, dlg.nPortChBox);
					c_chbox.ReceivedMessage += new TCPClient.ReceivedMsgEventHandler(c_chbox_ReceivedMessage);
					c_chbox.Start();
					// The slide listener binds a fixed local port, whatever ports the dialog
					// returned.
					c_slide = new UDPServer(UDPServer.PORTSLIDE);
					c_slide.ReceivedMessage += new MySockets.UDPServer.ReceivedMsgEventHandler(c_slide_ReceivedMessage);
					// If the TCP connect did not succeed, both sockets stay assigned while the
					// menu still shows disconnected.
					if (c_chbox.Connected)
						UpdateControls(true);

				}
				catch (Exception ex)
				{
					MessageBox.Show("\nConnection failed, is the server running?\n" + ex.Message);
					UpdateControls(false);
				}
			}
			// The dialog is disposed whether it was confirmed or cancelled.
			dlg.Dispose();
		}

		private void txtBoxSend_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			if (e.KeyChar == (char)Keys.Return)
			{
				btnSend_Click(sender, e);
				// Marking the key handled keeps the Return character out of the single-line box.
				e.Handled = true;
			}
		}

		private void btnSend_Click(object sender, System.EventArgs e)
		{
			// Empty input sends nothing and echoes nothing.
			if (txtBoxSend.Text == "")
			{
				return;
			}

			try
			{
				// The line ending is added before encoding, so the teacher receives a
				// CRLF-terminated line and the local echo ends the same way. ASCII encoding turns
				// non-ASCII characters into '?'.
				txtBoxSend.Text += "\r\n";
				byte[] myByte = System.Text.Encoding.ASCII.GetBytes(txtBoxSend.Text);
				// With no connection the text is still echoed locally and cleared.
				if (c_chbox != null)
					c_chbox.Send(myByte);

				AppendText("You: " + txtBoxSend.Text);
				txtBoxSend.Text = "";
			}
			catch(Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
		}

		private void menuItemDisc_Click(object sender, System.EventArgs e)
		{
			// Also reached from the chat socket's thread when the connection ends (seq -1).
			CloseSockets();
			// Nulling the fields makes the tab handler skip the closed slide socket.
			c_chbox = null;
			c_slide = null;
			UpdateControls(false);
		}

		private void menuItemStart_Click(object sender, System.EventArgs e)
		{
			m_massWare.ResumeReceiving();
		}

		private void menuItemStop_Click(object sender, System.EventArgs e)
		{
			m_massWare.PauseReceiving();
		}

		private void menuItemExit_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		private void FormVideo_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// close sockets and video client
			CloseSockets();
			m_massWare.Dispose();
			GC.Collect();
		}

		private void tabCtr_SelectedIndexChanged(object sender, System.EventArgs e)
		{
				// Tab indexes follow the order the pages were added: 0 is chat, 1 is slides, 2 is
				// video.
				if (tabCtr.SelectedIndex == 0)
				{
					if (c_slide != null)
						c_slide.Pause();
					if (m_massWare != null)
						m_massWare.PauseReceiving();
				}
				else if (tabCtr.SelectedIndex == 1)
				{
					if (c_slide != null)
						c_slide.Resume();
					if (m_massWare != null)
						m_massWare.PauseReceiving();
				}
				// If video tab, run client app 
				else if (tabCtr.SelectedIndex == 2)
				{
					if (c_slide != null)
						c_slide.Pause();
					
					if (m_massWare != null)
						m_massWare.ResumeReceiving();
				}
		}

		private void c_chbox_ReceivedMessage(object sender, TCPSocketEventArgs e)
		{
			string strText;
			
			// Sequence 0 means connected, -1 means closed, 1 asks for the student name, 2 carries
			// the teacher name, and anything else is chat text from the teacher.
			switch(e.m_seq)
			{
				case 0:	//Connected, nothing received yet
					return;

				case -1:	//Socket.Close
					menuItemDisc_Click(null, null);
					return;

				case 1:	//TypeInformation
					byte[] byteArr = System.Text.Encoding.ASCII.GetBytes(m_strStudentName);
					c_chbox.Send(byteArr);
					return;

				case 2: //Connect to Teacher option screen
					m_strTeacherName = System.Text.Encoding.ASCII.GetString(e.m_msg, 0, e.m_msg.Length);
					strText = String.Format("You have been connected to Teacher : {0}\r\n", m_strTeacherName);
					break;

				default:
					strText = m_strTeacherName + ": " + 
						System.Text.Encoding.ASCII.GetString(e.m_msg, 0, e.m_msg.Length);
					break;
			}

			// Invoke runs AppendText on the UI thread and blocks the socket thread until it
			// returns.
			txtBoxMemo.Invoke(new UpdateTextCallback(this.AppendText), 
				new object[] {strText});	
		}

		/////// Remote Slide ////////
		private void c_slide_ReceivedMessage(object sender, MySockets.UDPSocketEventArgs e)
		{
			Image im;
			try
			{
				// ms is left open because an image built from a stream needs that stream for its
				// whole life. Image.FromStream checks the data; under Mono new Bitmap(ms) does not.
				MemoryStream ms = new MemoryStream(e.m_data);
				im = Image.FromStream(ms);
			}
			catch (ArgumentException)
			{
				// datagram does not hold a readable image
				return;
			}
			// The decoded image is handed to the UI thread, and the previous slide is disposed
			// there.
			picBoxSlide.Invoke(new UpdateVideoCallback(this.DisplayRemoteSlide), new object[] {im});
		}	

		private void DataReadyCallBack(object sender, MassWare.AppEventArgs e)
		{
			MemoryStream ms = new MemoryStream(e.mData);
			picBox.Image = new Bitmap(ms);
		}


		// Membere function Implementations
		private void UpdateControls(bool connected)
		{
			// Connect and Disconnect are kept opposite; Start and Stop are not changed.
			menuItemConnect.Enabled = !connected;
			menuItemDisc.Enabled = connected;
		}

		private void CloseSockets()
		{
			if (c_chbox != null)
				c_chbox.Close();
			if (c_slide != null)
				c_slide.Close();
		}
		#region Windows Form Designer generated code
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuItemControl = new System.Windows.Forms.MenuItem();
			this.menuItemConnect = new System.Windows.Forms.MenuItem();
			this.menuItemDisc = new System.Windows.Forms.MenuItem();
			this.menuItemStart = new System.Windows.Forms.MenuItem();
			this.menuItemStop = new System.Windows.Forms.MenuItem();
			this.menuItemExit = new System.Windows.Forms.MenuItem();
			this.menuItemEdit = new System.Windows.Forms.MenuItem();
			this.tabCtr = new System.Windows.Forms.TabControl();
			this.tabPageChatBox = new System.Windows.Forms.TabPage();
			this.btnSend = new System.Windows.Forms.Button();
			this.txtBoxSend = new System.Windows.Forms.TextBox();
			this.txtBoxMemo = new System.Windows.Forms.TextBox();
			this.tabPageSlide = new System.Windows.Forms.TabPage();
			this.picBoxSlide = new System.Windows.Forms.PictureBox();
			this.tabPageVideo = new System.Windows.Forms.TabPage();
			this.picBox = new System.Windows.Forms.PictureBox();
			this.tabCtr.SuspendLayout();
			this.tabPageChatBox.SuspendLayout();
			this.tabPageSlide.SuspendLayout();
			this.tabPageVideo.SuspendLayout();
			this.SuspendLayout();
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.Add(this.menuItemControl);
			this.mainMenu1.MenuItems.Add(this.menuItemEdit);
			// 
			// menuItemControl
			// 
			this.menuItemControl.MenuItems.Add(this.menuItemConnect);
			this.menuItemControl.MenuItems.Add(this.menuItemDisc);
			this.menuItemControl.MenuItems.Add(this.menuItemStart);
			this.menuItemControl.MenuItems.Add(this.menuItemStop);
			this.menuItemControl.MenuItems.Add(this.menuItemExit);
			this.menuItemControl.Text = "Control";
			// 
			// menuItemConnect
			// 
			this.menuItemConnect.Text = "ConnectTo...";
			this.menuItemConnect.Click += new System.EventHandler(this.menuItemConnect_Click);
			// 
			// menuItemDisc
			// 
			this.menuItemDisc.Text = "Disconnect";
			this.menuItemDisc.Click += new System.EventHandler(this.menuItemDisc_Click);
			// 
			// menuItemStart
			// 
			this.menuItemStart.Text = "Start";
			this.menuItemStart.Click += new System.EventHandler(this.menuItemStart_Click);
			// 
			// menuItemStop
			// 
			this.menuItemStop.Text = "Stop";
			this.menuItemStop.Click += new System.EventHandler(this.menuItemStop_Click);
			// 
			// menuItemExit
			// 
			this.menuItemExit.Text = "Exit";
			this.menuItemExit.Click += new System.EventHandler(this.menuItemExit_Click);
			// 
			// menuItemEdit
			// 
			this.menuItemEdit.Text = "Edit";
			this.menuItemEdit.Click += new System.EventHandler(this.menuItemEdit_Click);
			// 
			// tabCtr
			// 
			this.tabCtr.Controls.Add(this.tabPageChatBox);
			this.tabCtr.Controls.Add(this.tabPageSlide);
			this.tabCtr.Controls.Add(this.tabPageVideo);
			this.tabCtr.Location = new System.Drawing.Point(0, 0);
			this.tabCtr.Name = "tabCtr";
			this.tabCtr.SelectedIndex = 0;
			this.tabCtr.Size = new System.Drawing.Size(240, 268);
			this.tabCtr.TabIndex = 0;
			this.tabCtr.SelectedIndexChanged += new System.EventHandler(this.tabCtr_SelectedIndexChanged);
			// 
			// tabPageChatBox
			// 
			this.tabPageChatBox.Controls.Add(this.btnSend);
			this.tabPageChatBox.Controls.Add(this.txtBoxSend);
			this.tabPageChatBox.Controls.Add(this.txtBoxMemo);
			this.tabPageChatBox.Location = new System.Drawing.Point(0, 0);
			this.tabPageChatBox.Name = "tabPageChatBox";
			this.tabPageChatBox.Size = new System.Drawing.Size(240, 245);
			this.tabPageChatBox.Text = "ChatBox";
			// 
			// btnSend
			// 
			this.btnSend.Location = new System.Drawing.Point(199, 7);
			this.btnSend.Name = "btnSend";
			this.btnSend.Size = new System.Drawing.Size(37, 21);
			this.btnSend.TabIndex = 3;
			this.btnSend.Text = "Send";
			this.btnSend.Click += new System.EventHandler(this.btnSend_Click);
			// 
			// txtBoxSend
			// 
			this.txtBoxSend.Location = new System.Drawing.Point(0, 7);
			this.txtBoxSend.Name = "txtBoxSend";
			this.txtBoxSend.Size = new System.Drawing.Size(197, 21);
			this.txtBoxSend.TabIndex = 2;
			this.txtBoxSend.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtBoxSend_KeyPress);
			// 
			// txtBoxMemo
			// 
			this.txtBoxMemo.Location = new System.Drawing.Point(0, 34);
			this.txtBoxMemo.Multiline = true;
			this.txtBoxMemo.Name = "txtBoxMemo";
			this.txtBoxMemo.ReadOnly = true;
			this.txtBoxMemo.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.txtBoxMemo.Size = new System.Drawing.Size(237, 208);
			this.txtBoxMemo.TabIndex = 1;
			// 
			// tabPageSlide
			// 
			this.tabPageSlide.Controls.Add(this.picBoxSlide);
			this.tabPageSlide.Location = new System.Drawing.Point(0, 0);
			this.tabPageSlide.Name = "tabPageSlide";
			this.tabPageSlide.Size = new System.Drawing.Size(240, 245);
			this.tabPageSlide.Text = "Slides";
			// 
			// picBoxSlide
			// 
			this.picBoxSlide.Location = new System.Drawing.Point(0, 0);
			this.picBoxSlide.Name = "picBoxSlide";
			this.picBoxSlide.Size = new System.Drawing.Size(240, 245);
			// 
			// tabPageVideo
			// 
			this.tabPageVideo.Controls.Add(this.picBox);
			this.tabPageVideo.Location = new System.Drawing.Point(0, 0);
			this.tabPageVideo.Name = "tabPageVideo";
			this.tabPageVideo.Size = new System.Drawing.Size(240, 245);
			this.tabPageVideo.Text = "Video";
			// 
			// picBox
			// 
			this.picBox.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.picBox.Location = new System.Drawing.Point(0, 65);
			this.picBox.Name = "picBox";
			this.picBox.Size = new System.Drawing.Size(240, 180);
			this.picBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			// 
			// FormVideo
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.tabCtr);
			this.KeyPreview = true;
			this.Menu = this.mainMenu1;
			this.Name = "FormVideo";
			this.Text = "Form1";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.FormVideo_Closing);
			this.tabCtr.ResumeLayout(false);
			this.tabPageChatBox.ResumeLayout(false);
			this.tabPageSlide.ResumeLayout(false);
			this.tabPageVideo.ResumeLayout(false);
			this.ResumeLayout(false);
		}

		#endregion

		private void AppendText(string text)
		{
			// When the new text would push past MaxLength, the memo is replaced rather than
			// trimmed. For example, with MaxLength 100, 90 characters shown and 20 arriving, only
			// the 20 new characters remain.
			if (txtBoxMemo.Text.Length + text.Length > txtBoxMemo.MaxLength)
				txtBoxMemo.Text = text;
			else
				txtBoxMemo.Text += text;
		}

		// change size of the image 
		private void ResizeSlideWindow(int width, int height)		
		{
			// first reset the picture box
			picBoxSlide.Dock = DockStyle.Fill;
			// Docking to Fill and then releasing resets the box to the full page size, so scaling
			// starts from the page and not from the previous slide's reduced size.
			picBoxSlide.Dock = DockStyle.None;

			// the size of image is bigger then the form
			if (width > picBoxSlide.Width || height > picBoxSlide.Height)
			{					
				// find out the current ratio
				double ratiow = (double)width / picBoxSlide.Width;
				double ratioh = (double)height / picBoxSlide.Height;

				if (ratiow > ratioh)
					picBoxSlide.Height = (int)(height / ratiow);
				else
					picBoxSlide.Width = (int)(width / ratioh);

				picBoxSlide.SizeMode = PictureBoxSizeMode.StretchImage;
				
			}
			else
			{
				// A slide no larger than the page is shown at its own size, centred.
				picBoxSlide.SizeMode = PictureBoxSizeMode.CenterImage;
			}

			// store the size of current slide
			mOldWidth = width;
			mOldHeight = height;
		}

		private void DisplayRemoteSlide(Image im)
		{
			// if size is not equal to the current size
			if ((mOldWidth != im.Width) || (mOldHeight != im.Height))
				ResizeSlideWindow(im.Width, im.Height);

			// The old image is disposed only after it has been replaced, so the box never holds a
			// disposed image.
			Image old = picBoxSlide.Image;
			picBoxSlide.Image = im;
			if (old != null)
				old.Dispose();
		}
		#region debug temp

		private void menuItemEdit_Click(object sender, System.EventArgs e)
		{
			Image im = CaptureWindow.GetScreenImage();

			// Captures go next to the executable, named a1.bmp, a2.bmp and so on. The counter
			// restarts with each run, so earlier files get overwritten.
			string path = Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName;
			string directory_path = Path.GetDirectoryName(path) + Path.DirectorySeparatorChar;
			bmpseq++;
			im.Save(directory_path + "a" + bmpseq + ".bmp", System.Drawing.Imaging.ImageFormat.Bmp);
			im.Dispose();
		}

		#endregion
	}
}
