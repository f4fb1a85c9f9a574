using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using MassWare;

namespace Masslets.Display
{
	/// <summary>
	/// Shows each frame in the application's picture box, at the size given with SetDisplayInf.
	/// </summary>
	public class Display : Masslet
	{
		private PictureBox m_picBox;
		private int m_nWidth;
		private int m_nHeight;

		public void SetDisplayInf(PictureBox picBox, int width, int height)
		{
			m_picBox = picBox;
			m_nWidth = width;
			m_nHeight = height;
		}

		public override void DataReady(object sender, AppEventArgs e)
		{
			if (m_picBox == null)
				return;

			Image frame;
			try
			{
				using (Image decoded = Image.FromStream(new MemoryStream(e.mData)))
					frame = new Bitmap(decoded, m_nWidth, m_nHeight);
			}
			catch (ArgumentException)
			{
				// a datagram that is not an image is skipped
				return;
			}
			// The box is set on its own thread.
			m_picBox.Invoke((MethodInvoker)delegate { m_picBox.Image = frame; });
		}
	}
}
