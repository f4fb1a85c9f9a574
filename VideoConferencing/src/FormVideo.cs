/*
 * Runs a client window with three channels: a video picture box driven by the MassWare engine
 * built from "dcRules.xml", a text chat over a TCP client, and slide images received over a UDP
 * server. The Connect dialog creates both sockets, and their events arrive on socket threads; the
 * handlers hand text and images to the UI thread through Invoke with the two callback delegates.
 * Switching tabs pauses one image source and resumes the other. The two socket fields are created
 * on connect, closed and cleared on disconnect, and closed again when the form closes. The teacher
 * name learned from the chat handshake prefixes every later chat line.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.Net;
using System.Net.Sockets;

using MyScreenGrabber;
using MassWare;
using MySockets;

namespace VideoConferencing
{
	/// <summary>
	/// Summary description for FormVideo.
	/// </summary>
	public class FormVideo : Form
	{
        /// <summary>
        /// Built and initialized in the constructor, paused and resumed from the menu and the tab
        /// handler, and disposed when the form closes.
        /// </summary>
        private MassWare.MassWare m_massWare = null;

        /// <summary>
        /// Used with Control.Invoke so that text and images from socket threads are applied to
        /// controls on the UI thread.
        /// </summary>
        public delegate void UpdateTextCallback(string text);
        public delegate void UpdateVideoCallback(Image im);

        /// <summary>
        /// Pre-incremented before each save, so the first capture of a run is named a1.bmp; it
        /// restarts at 0 with each new form.
        /// </summary>
        int bmpseq = 0;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Set by handshake code 2; until then chat lines are prefixed with just ": ", since
        /// concatenating a null string adds nothing.
        /// </summary>
        string m_strTeacherName;
        /// <summary>
        /// Taken from the Connect dialog and sent back when the server asks with code 1.
        /// </summary>
        string m_strStudentName;
        /// <summary>
        /// Null before the first connect and after a disconnect; btnSend_Click checks for this
        /// before sending.
        /// </summary>
        TCPClient c_chbox;
        /// <summary>
        /// Null when not connected; the tab handler checks for this before pausing or resuming.
        /// </summary>
        UDPServer c_slide;

        private System.Windows.Forms.MainMenu mainMenu1;
        private System.Windows.Forms.MenuItem menuItemControl;
        private System.Windows.Forms.MenuItem menuItemConnect;
        
        private System.Windows.Forms.MenuItem menuItemStart;
        private System.Windows.Forms.MenuItem menuItemExit;
        private System.Windows.Forms.MenuItem menuItemStop;
        private System.Windows.Forms.TabControl tabCtr;
        private System.Windows.Forms.TabPage tabPageVideo;
        private System.Windows.Forms.TabPage tabPageSlide;
        private System.Windows.Forms.PictureBox picBox;
        private System.Windows.Forms.TextBox txtBoxMemo;
        private System.Windows.Forms.Button btnSend;
        private System.Windows.Forms.TextBox txtBoxSend;
        private System.Windows.Forms.PictureBox picBoxSlide;
        private System.Windows.Forms.MenuItem menuItemDisc;
        private System.Windows.Forms.MenuItem menuItemEdit;

		public FormVideo()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

            this.Text = "Video Window";

            // masswrok
            m_massWare = new MassWare.MassWare("dcRules.xml");
            m_massWare.Initialize();
            // The display masslet receives the video picture box together with its current width
            // and height.
            object[] parameters = new object[3];
            parameters[0] = this.picBox;
            parameters[1] = picBox.Width;
            parameters[2] = picBox.Height;

            m_massWare.SetAppParameter("Masslets.Display.Display", "SetDisplayInf"
                , parameters);

            // disable communication
            UpdateControls(false);
        }

        private void menuItemConnect_Click(object sender, System.EventArgs e)
        {
            FormConnect dlgConnect = new FormConnect();
            // Sockets are opened only on OK; a cancelled dialog leaves the existing connection
            // untouched.
            if (dlgConnect.ShowDialog() == DialogResult.OK)
            {
                m_strStudentName = dlgConnect.mStrName;
                try
                {
                    // Parse throws on a malformed address before any socket is opened, and the
                    // catch below reports it.
                    IPAddress.Parse(dlgConnect.mStrIP);

                    // Sockets left by an earlier try that did not connect are closed first.
                    CloseSockets();
                    c_chbox = new TCPClient(dlgConnect.mStrIP, dlgConnect.nPortChBox);
                    c_chbox.ReceivedMessage += new TCPClient.ReceivedMsgEventHandler(c_chbox_ReceivedMessage);
                    c_chbox.Start();

                    // Listens on the fixed slide port instead of a port from the dialog.
                    c_slide = new UDPServer(UDPServer.PORTSLIDE);
                    c_slide.ReceivedMessage += new UDPServer.ReceivedMsgEventHandler(c_slide_ReceivedMessage);

                    // Menus switch to the connected state only if the TCP client reports a
                    // connection; otherwise they stay as they were.
                    if (c_chbox.Connected == true)	UpdateControls(true);
                }
                catch(Exception ex)
                {
                    MessageBox.Show("\nConnection failed, is the server running?\n" + ex.Message);
                    UpdateControls(false);
                }
            }
            // Called after the name, address and port have been read, on both the OK and the
            // cancel paths.
            dlgConnect.Dispose();
        
        }

        private void txtBoxSend_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
        {
            // Enter sends the line; setting Handled keeps the carriage return from being processed
            // further by the text box.
            if(e.KeyChar == '\r')
            {
                btnSend_Click(sender, e);
                e.Handled = true;
            }
        }

        // Send button
        private void btnSend_Click(object sender, System.EventArgs e)
        {
            
            // An empty box sends nothing and adds nothing to the memo.
            if(txtBoxSend.Text == "") return;

            try
            {
                // CRLF is appended before encoding, so the peer receives a line ending and the
                // memo shows one line per message.
                txtBoxSend.Text = txtBoxSend.Text + "\r\n";
                // ASCII encoding turns every non-ASCII character into '?'.
                byte[] msg = System.Text.Encoding.ASCII.GetBytes(txtBoxSend.Text);
                // When there is no connection, the line is still echoed locally but not sent.
                if(c_chbox != null ) c_chbox.Send(msg);

                AppendText("You: " + txtBoxSend.Text);
                
                txtBoxSend.Text = "";
            }
            catch(Exception ex)
            {
                MessageBox.Show( ex.Message );
            }

        }

        private void menuItemDisc_Click(object sender, System.EventArgs e)
        {
            // Also reached from the chat socket's thread when the connection ends (seq -1).
            CloseSockets();
            // Clearing the fields makes btnSend_Click and the tab handler skip the closed sockets.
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
            CloseSockets();
            m_massWare.Dispose();

            GC.Collect();
        }

        private void tabCtr_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // Tab 0 resumes video and pauses slides, and tab 1 does the reverse, so only one image
            // source receives at a time.
            if (tabCtr.SelectedIndex == 0) 
            {
                // VIDEO TAB 
                if(c_slide != null) c_slide.Pause();
                if(m_massWare != null) m_massWare.ResumeReceiving();
            }
            if (tabCtr.SelectedIndex == 1) 
            {
                // SLIDE TAB
                if(c_slide != null) c_slide.Resume();
                if(m_massWare != null) m_massWare.PauseReceiving();
                
            }
        }

        private void c_chbox_ReceivedMessage(object sender, TCPSocketEventArgs e)
        {
            string strMessage;
            byte[] data;
            // Codes -1, 0 and 1 return early and write nothing to the memo; every code other than
            // -1, 0, 1 and 2 is shown as chat from the teacher.
            switch (e.m_seq)
            {
                // connected: nothing has arrived yet
                case 0 :
                    return;

                case -1 : //Client
                    menuItemDisc_Click(null, null);
                    return;


                // server ask client name
                case 1 :
                    // Replies directly from the socket thread; no UI control is touched here.
                    data = System.Text.Encoding.ASCII.GetBytes(m_strStudentName);
                    c_chbox.Send(data);
                    return;

                // server send teacher name
                case 2:
                    // The whole received buffer is decoded as ASCII and stored as the teacher
                    // name.
                    m_strTeacherName = System.Text.Encoding.ASCII.GetString(e.m_msg, 0, e.m_msg.Length);
                    strMessage = string.Format("You have been connected to Teacher : {0}\r\n", m_strTeacherName);
                    break;

                default:
                    strMessage = m_strTeacherName + ": " +
                    System.Text.Encoding.ASCII.GetString(e.m_msg, 0, e.m_msg.Length);
                    break;
            }


            // Invoke blocks this socket thread until AppendText has run on the UI thread.
            txtBoxMemo.Invoke(new UpdateTextCallback(AppendText), new object[] 
				{ strMessage });

        }

        /// <summary>
        /// Starting at 0 x 0 means the first slide with a real size always triggers
        /// ResizeSlideWindow.
        /// </summary>
        int mOldWidth = 0;
        int mOldHeight = 0;
        private void c_slide_ReceivedMessage(object sender, UDPSocketEventArgs e)
        {
            
            Image img;
            try
            {
                // Image.FromStream checks the data; under Mono new Bitmap(ms) does not.
                MemoryStream ms = new MemoryStream(e.m_data);
                // The stream is kept open because an image made by Image.FromStream needs its
                // stream for as long as the image exists.
                img = Image.FromStream(ms);
            }
            catch (Exception)
            {
                // a datagram that does not hold a complete image is skipped
                return;
            }

            // The decoded image is handed to the UI thread, where DisplayRemoteSlide takes
            // ownership of it and later disposes it.
            picBoxSlide.Invoke(new UpdateVideoCallback(DisplayRemoteSlide), new object[]
                { img });

        }

        private void DataReadyCallBack(object sender, AppEventArgs e)
        {
            MemoryStream ms = new MemoryStream(e.mData);
            picBox.Image = new Bitmap(ms);
        }

        // Update Windows Control on the Main Thread
        private void UpdateControls(bool connected)
        {
            menuItemConnect.Enabled = !connected;
            menuItemDisc.Enabled = connected;
        }

        private void CloseSockets()
        {
            if (c_chbox != null ) c_chbox.Close();
            if (c_slide != null ) c_slide.Close();
        }

        /// <summary>
        /// Filling and then undocking resets the box to the page size (240 x 245), so shrinking
        /// never builds on the previous slide. For a 480 x 300 slide, ratiow is 2.0 and ratioh is
        /// about 1.22; the height becomes 300 / 2 = 150, the width stays 240, and the image is
        /// stretched. A slide that fits is centred without scaling.
        /// </summary>
        private void ResizeSlideWindow(int width, int height)
        {
            //try to keep the aspect ratio
	        
            picBoxSlide.Dock = DockStyle.Fill;
            picBoxSlide.Dock = DockStyle.None;

            if(width > picBoxSlide.Width || height > picBoxSlide.Height )
            {
                double ratiow = (double) width / picBoxSlide.Width;
                double ratioh = (double) height / picBoxSlide.Height;

                // The dimension with the larger overflow ratio is kept at the page size, and the
                // other is scaled down by that same ratio.
                if (ratiow > ratioh)
                    picBoxSlide.Height = (int)(height/ratiow);
                else
                    picBoxSlide.Width  = (int)(width/ratioh);

                picBoxSlide.SizeMode = PictureBoxSizeMode.StretchImage;
            }
            else
                picBoxSlide.SizeMode = PictureBoxSizeMode.CenterImage;

            // Remembered so DisplayRemoteSlide resizes only when the slide size changes.
            mOldWidth = width;
            mOldHeight = height;

        }

        private void menuItemEdit_Click(object sender, System.EventArgs e)
        {
            // Captures the screen, saves it as a numbered BMP next to the executing module, then
            // disposes it.
            Image im = CaptureWindow.GetScreenImage();

            string fileName = System.Reflection.Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName;
            string dir = Path.GetDirectoryName(fileName) + Path.DirectorySeparatorChar;

            bmpseq++;
            // A new run overwrites earlier files of the same name, because the counter starts
            // over.
            im.Save(dir + "a" + bmpseq + ".bmp", ImageFormat.Bmp);
            im.Dispose();
        }

        private void DisplayRemoteSlide(Image im)
        {
            
            // Slides of the same size reuse the current box geometry and size mode.
            if( mOldWidth != im.Width  || mOldHeight != im.Height)
                ResizeSlideWindow(im.Width, im.Height);

            Image old = picBoxSlide.Image;
            picBoxSlide.Image = im;
            // The old image is disposed only after the new one is assigned, so the box never holds
            // a disposed image.
            if (old != null) old.Dispose();
        }

        private void AppendText(string text)
        {
            // When the memo would exceed MaxLength, the whole history is replaced by the new text.
            // With the default limit of 32767, a memo holding 32760 characters plus a 10-character
            // line gives 32770, so only the new line remains.
            if(txtBoxMemo.Text.Length + text.Length > txtBoxMemo.MaxLength)
                txtBoxMemo.Text = text;
            else
                txtBoxMemo.Text = txtBoxMemo.Text + text;
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
		{
			// Managed components are released only on an explicit Dispose, not during
			// finalization.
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
            this.tabCtr = new System.Windows.Forms.TabControl();
            this.tabPageVideo = new System.Windows.Forms.TabPage();
            this.btnSend = new System.Windows.Forms.Button();
            this.txtBoxSend = new System.Windows.Forms.TextBox();
            this.txtBoxMemo = new System.Windows.Forms.TextBox();
            this.picBox = new System.Windows.Forms.PictureBox();
            this.tabPageSlide = new System.Windows.Forms.TabPage();
            this.picBoxSlide = new System.Windows.Forms.PictureBox();
            this.menuItemEdit = new System.Windows.Forms.MenuItem();
            this.tabCtr.SuspendLayout();
            this.tabPageVideo.SuspendLayout();
            this.tabPageSlide.SuspendLayout();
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
            // tabCtr
            // 
            this.tabCtr.Controls.Add(this.tabPageVideo);
            this.tabCtr.Controls.Add(this.tabPageSlide);
            this.tabCtr.Location = new System.Drawing.Point(0, 0);
            this.tabCtr.Name = "tabCtr";
            this.tabCtr.SelectedIndex = 0;
            this.tabCtr.Size = new System.Drawing.Size(240, 268);
            this.tabCtr.TabIndex = 0;
            this.tabCtr.SelectedIndexChanged += new System.EventHandler(this.tabCtr_SelectedIndexChanged);
            // 
            // tabPageVideo
            // 
            this.tabPageVideo.Controls.Add(this.btnSend);
            this.tabPageVideo.Controls.Add(this.txtBoxSend);
            this.tabPageVideo.Controls.Add(this.txtBoxMemo);
            this.tabPageVideo.Controls.Add(this.picBox);
            this.tabPageVideo.Location = new System.Drawing.Point(0, 0);
            this.tabPageVideo.Name = "tabPageVideo";
            this.tabPageVideo.Size = new System.Drawing.Size(240, 245);
            this.tabPageVideo.Text = "Video";
            // 
            // btnSend
            // 
            this.btnSend.Location = new System.Drawing.Point(200, 95);
            this.btnSend.Name = "btnSend";
            this.btnSend.Size = new System.Drawing.Size(37, 21);
            this.btnSend.TabIndex = 3;
            this.btnSend.Text = "Send";
            this.btnSend.Click += new System.EventHandler(this.btnSend_Click);
            // 
            // txtBoxSend
            // 
            this.txtBoxSend.Location = new System.Drawing.Point(2, 95);
            this.txtBoxSend.Name = "txtBoxSend";
            this.txtBoxSend.Size = new System.Drawing.Size(197, 21);
            this.txtBoxSend.TabIndex = 2;
            this.txtBoxSend.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtBoxSend_KeyPress);
            // 
            // txtBoxMemo
            // 
            this.txtBoxMemo.Location = new System.Drawing.Point(2, 2);
            this.txtBoxMemo.Multiline = true;
            this.txtBoxMemo.Name = "txtBoxMemo";
            this.txtBoxMemo.ReadOnly = true;
            this.txtBoxMemo.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtBoxMemo.Size = new System.Drawing.Size(237, 88);
            this.txtBoxMemo.TabIndex = 1;
            // 
            // picBox
            // 
            this.picBox.Location = new System.Drawing.Point(37, 122);
            this.picBox.Name = "picBox";
            this.picBox.Size = new System.Drawing.Size(160, 120);
            this.picBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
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
            // menuItemEdit
            // 
            this.menuItemEdit.Text = "Edit";
            this.menuItemEdit.Click += new System.EventHandler(this.menuItemEdit_Click);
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
            this.tabPageVideo.ResumeLayout(false);
            this.tabPageSlide.ResumeLayout(false);
            this.ResumeLayout(false);

        }
		#endregion

	}
}
