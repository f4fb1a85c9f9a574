/*
 * Drives both student programs' forms with controls and handlers looked up by name, running each
 * Theory once per program. The tests cover chat with the teacher over a Session port, the connect
 * dialog's port check, slides over UDPServer.PORTSLIDE, disconnecting from either side, video over
 * PORTVIDEO, and Edit screenshots. Renaming a control or a private handler in either form breaks
 * these lookups. Chat tests give each row its own port so cases never share a listener.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using MySockets;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Each job of both programs, through their own FormVideo, FormConnect, MassWare and MySockets,
	/// against the teacher stand-in.
	/// </summary>
	public class ProgramTests
	{
		[Theory]
		[InlineData(typeof(VideoConferencing.FormVideo), 15367)]
		[InlineData(typeof(StudentPDA.FormVideo), 40367)] // above 32767, the most a 16-bit port parse takes
		public void ConnectThenChatBothWays(Type program, int port)
		{
			using (Session s = new Session(program, port))
			{
				// The greeting names the teacher Smith, and "Ann joined" in the teacher's log
				// shows that the student's name reached the server.
				Ui.Until(() => s.Memo.Contains("You have been connected to Teacher : Smith\r\n"), "the greeting");
				Assert.Contains("Ann joined", s.Log);
				Assert.True(s.Connected);

				s.Teacher.Say("hello");
				Ui.Until(() => s.Memo.EndsWith("Smith: hello\r\n"), "the teacher's line");

				TextBox send = Ui.Field<TextBox>(s.Form, "txtBoxSend");
				send.Text = "hi";
				// Both the Send button and Enter ('\r' in KeyPress) send the text; the student's
				// memo echoes each line as "You:", and the teacher logs it as "Ann:".
				Ui.Call(s.Form, "btnSend_Click", null, EventArgs.Empty);
				Ui.Until(() => s.Log.Contains("Ann: hi"), "the line sent with Send");
				send.Text = "there";
				Ui.Call(s.Form, "txtBoxSend_KeyPress", send, new KeyPressEventArgs('\r'));
				Ui.Until(() => s.Log.Contains("Ann: there"), "the line sent with Enter");
				Assert.EndsWith("You: hi\r\nYou: there\r\n", s.Memo);
			}
		}

		[Theory]
		[InlineData(typeof(VideoConferencing.FormConnect))]
		[InlineData(typeof(StudentPDA.FormConnect))]
		public void ConnectAsksAgainForAChatPortThatIsNoNumber(Type dialog)
		{
			using (Form connect = (Form)Activator.CreateInstance(dialog))
			{
				connect.Show();
				TextBox port = Ui.Field<TextBox>(connect, "txtBoxChbox");
				// The chat port stays read-only while the default box is checked; clicking the box
				// unlocks it for editing.
				Assert.True(port.ReadOnly);
				Ui.Call(Ui.Field<CheckBox>(connect, "chBoxDefault"), "OnClick", EventArgs.Empty);
				Assert.False(port.ReadOnly);
				Ui.Field<TextBox>(connect, "txtBoxName").Text = "Ann";
				Ui.Field<TextBox>(connect, "txtBoxIP").Text = "127.0.0.1";
				port.Text = "abc";
				bool told = false;
				// The OK click must open a message window, which the handler closes; told proves
				// it opened, and a DialogResult other than OK keeps the dialog open for another
				// try.
				Ui.Answering(() => Ui.Call(connect, "buttonOK_Click", null, EventArgs.Empty), connect, open =>
				{
					told = true;
					open.Close();
				});
				Assert.True(told);
				Assert.NotEqual(DialogResult.OK, connect.DialogResult);
			}
		}

		[Theory]
		[InlineData(typeof(VideoConferencing.FormVideo), 15377)]
		[InlineData(typeof(StudentPDA.FormVideo), 15387)]
		public void SlidesShowScaledToFitOrCentred(Type program, int port)
		{
			using (Session s = new Session(program, port))
			{
				// Tab index 1 is the Slides tab, whose selection starts the slide receiver.
				Ui.Field<TabControl>(s.Form, "tabCtr").SelectedIndex = 1;
				PictureBox slide = Ui.Field<PictureBox>(s.Form, "picBoxSlide");
				Ui.SendUdp(UDPServer.PORTSLIDE, Ui.Png(480, 300, Color.Red));
				Ui.Until(() => slide.Image != null, "the first slide");
				// A 480x300 slide is halved to 240x150 and stretched, which fits it while keeping
				// its 8:5 shape.
				Assert.Equal(new Size(240, 150), slide.Size);
				Assert.Equal(PictureBoxSizeMode.StretchImage, slide.SizeMode);

				// A 3-byte datagram that is no image must be skipped without stopping later
				// slides; the 100x80 slide after it is shown centred, unscaled.
				Ui.SendUdp(UDPServer.PORTSLIDE, new byte[] { 1, 2, 3 });
				Ui.SendUdp(UDPServer.PORTSLIDE, Ui.Png(100, 80, Color.Blue));
				Ui.Until(() => slide.Image.Width == 100, "the slide after a datagram that is no image");
				Assert.Equal(PictureBoxSizeMode.CenterImage, slide.SizeMode);
			}
		}

		[Theory]
		[InlineData(typeof(VideoConferencing.FormVideo), 15397)]
		[InlineData(typeof(StudentPDA.FormVideo), 15407)]
		public void DisconnectFromEitherSide(Type program, int port)
		{
			using (Session s = new Session(program, port))
			{
				Ui.Until(() => s.Log.Contains("Ann joined"), "the student to join");
				Ui.Call(s.Form, "menuItemDisc_Click", null, EventArgs.Empty);
				// Connected is false right after the menu Disconnect, before the teacher reports
				// the student leaving.
				Assert.False(s.Connected);
				Ui.Until(() => s.Log.Contains("Ann left"), "the teacher to see the student leave");

				s.Connect(port);
				Assert.True(s.Connected);
				Ui.Until(() => s.Log.LastIndexOf("Ann joined") > s.Log.IndexOf("Ann left"), "the student to join again");
				// Stopping the teacher side must be enough for the student to drop its connection
				// by itself.
				s.Teacher.Stop();
				Ui.Until(() => !s.Connected, "the student to see the teacher leave");
			}
		}

		/// <summary>
		/// The video tab is index 0 in one program and 2 in the other.
		/// </summary>
		[Theory]
		[InlineData(typeof(VideoConferencing.FormVideo), 0, 1)]
		[InlineData(typeof(StudentPDA.FormVideo), 2, 0)]
		public void VideoShowsOnlyWhileReceiving(Type program, int videoTab, int otherTab)
		{
			using (Session s = new Session(program))
			{
				TabControl tabs = Ui.Field<TabControl>(s.Form, "tabCtr");
				PictureBox box = Ui.Field<PictureBox>(s.Form, "picBox");
				tabs.SelectedIndex = videoTab;
				// Junk bytes come first, so the red frame that follows shows that a bad frame does
				// not stop the video.
				Ui.SendUdp(UDPServer.PORTVIDEO, new byte[] { 1, 2, 3 });
				Shows(box, Color.Red);

				PausesAfterOneFrame(box, () => tabs.SelectedIndex = otherTab, () => tabs.SelectedIndex = videoTab);
				PausesAfterOneFrame(box, () => Ui.Call(s.Form, "menuItemStop_Click", null, EventArgs.Empty),
					() => Ui.Call(s.Form, "menuItemStart_Click", null, EventArgs.Empty));
			}
		}

		/// <summary>
		/// After a pause, one more frame (Lime) still shows, much like the one receive
		/// UDPServer.Pause lets finish; the Blue frame must then be held until resume.
		/// </summary>
		static void PausesAfterOneFrame(PictureBox box, Action pause, Action resume)
		{
			pause();
			Shows(box, Color.Lime);
			Ui.SendUdp(UDPServer.PORTVIDEO, Ui.Png(320, 240, Color.Blue));
			Ui.Wait(300);
			// Pixel (1,1) is sampled because every test frame is one solid colour.
			Assert.Equal(Color.Lime.ToArgb(), ((Bitmap)box.Image).GetPixel(1, 1).ToArgb());
			resume();
			Ui.Until(() => ((Bitmap)box.Image).GetPixel(1, 1).ToArgb() == Color.Blue.ToArgb(), "the held frame");
		}

		static void Shows(PictureBox box, Color color)
		{
			Ui.SendUdp(UDPServer.PORTVIDEO, Ui.Png(320, 240, color));
			Ui.Until(() => box.Image != null && ((Bitmap)box.Image).GetPixel(1, 1).ToArgb() == color.ToArgb(), color.Name);
		}

		[Theory]
		[InlineData(typeof(VideoConferencing.FormVideo))]
		[InlineData(typeof(StudentPDA.FormVideo))]
		public void EditSavesScreenshotsBesideTheProgram(Type program)
		{
			string dir = Path.GetDirectoryName(program.Assembly.Location);
			string[] files = { Path.Combine(dir, "a1.bmp"), Path.Combine(dir, "a2.bmp") };
			using (Session s = new Session(program))
			{
				// Old files are deleted first so screenshots left by an earlier run cannot pass
				// the check.
				foreach (string file in files)
					File.Delete(file);
				// Two Edit clicks must write a1.bmp then a2.bmp next to the program's assembly,
				// each the size of the primary screen.
				Ui.Call(s.Form, "menuItemEdit_Click", null, EventArgs.Empty);
				Ui.Call(s.Form, "menuItemEdit_Click", null, EventArgs.Empty);
				foreach (string file in files)
				{
					using (Image image = Image.FromFile(file))
						Assert.Equal(Screen.PrimaryScreen.Bounds.Size, image.Size);
				}
			}
		}
	}
}
