using System.Drawing;
using System.Windows.Forms;

namespace MyScreenGrabber
{
	/// <summary>
	/// Screen capture for the Edit menu's screenshot.
	/// </summary>
	public static class CaptureWindow
	{
		/// <summary>
		/// Returns a bitmap of the whole primary screen.
		/// </summary>
		public static Image GetScreenImage()
		{
			Rectangle bounds = Screen.PrimaryScreen.Bounds;
			Bitmap image = new Bitmap(bounds.Width, bounds.Height);
			using (Graphics g = Graphics.FromImage(image))
			{
				g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
			}
			return image;
		}
	}
}
