using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TeacherServer;
using Xunit;

// The programs bind fixed ports (5365, 5368), so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// Reaches into a program's forms the way its own event handlers do.
	/// </summary>
	static class Ui
	{
		const BindingFlags Members = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

		public static T Field<T>(object o, string name)
		{
			return (T)o.GetType().GetField(name, Members).GetValue(o);
		}

		public static void Call(object o, string method, params object[] args)
		{
			o.GetType().GetMethod(method, Members).Invoke(o, args);
		}

		/// <summary>
		/// Runs the calling thread's message loop until done() holds, for 5 s at most.
		/// </summary>
		public static void Until(Func<bool> done, string what)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!done())
			{
				Assert.True(watch.ElapsedMilliseconds < 5000, "timed out waiting for " + what);
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		public static void Wait(int ms)
		{
			Stopwatch watch = Stopwatch.StartNew();
			Until(() => watch.ElapsedMilliseconds >= ms, "the pause to end");
		}

		/// <summary>
		/// Runs action with a timer that ticks inside any modal loop it starts, and hands each open
		/// form but main to answer.
		/// </summary>
		public static void Answering(Action action, Form main, Action<Form> answer)
		{
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 50;
			timer.Tick += delegate
			{
				foreach (Form open in new ArrayList(Application.OpenForms))
				{
					if (open != main)
						answer(open);
				}
			};
			timer.Start();
			try
			{
				action();
			}
			finally
			{
				timer.Dispose();
			}
		}

		public static byte[] Png(int width, int height, Color color)
		{
			using (Bitmap image = new Bitmap(width, height))
			using (Graphics g = Graphics.FromImage(image))
			using (MemoryStream ms = new MemoryStream())
			{
				g.Clear(color);
				image.Save(ms, ImageFormat.Png);
				return ms.ToArray();
			}
		}

		public static void SendUdp(int port, byte[] data)
		{
			using (UdpClient udp = new UdpClient())
				udp.Send(data, data.Length, "127.0.0.1", port);
		}
	}

	/// <summary>
	/// A program's main window, shown, with the teacher stand-in listening on its own port when one
	/// is given, and the student "Ann" connected to it through Control > ConnectTo....
	/// </summary>
	class Session : IDisposable
	{
		public readonly Form Form;
		public readonly Teacher Teacher;
		readonly StringWriter text = new StringWriter();
		readonly TextWriter log;

		public Session(Type program, int port = 0)
		{
			log = TextWriter.Synchronized(text);
			if (port != 0)
			{
				Teacher = new Teacher("Smith", port, log);
				Teacher.Start();
			}
			Form = (Form)Activator.CreateInstance(program);
			Form.Show();
			if (port != 0)
				Connect(port);
		}

		/// <summary>
		/// Fills and accepts the Connect dialog from a timer that ticks inside its modal loop; any
		/// other dialog (a message box) is closed and fails the test.
		/// </summary>
		public void Connect(int port)
		{
			string unexpected = null;
			Ui.Answering(() => Ui.Call(Form, "menuItemConnect_Click", null, EventArgs.Empty), Form, open =>
			{
				if (open.Name == "FormConnect")
				{
					Ui.Field<TextBox>(open, "txtBoxName").Text = "Ann";
					Ui.Field<TextBox>(open, "txtBoxIP").Text = "127.0.0.1";
					Ui.Field<TextBox>(open, "txtBoxChbox").Text = port.ToString();
					Ui.Call(open, "buttonOK_Click", null, EventArgs.Empty);
				}
				else
				{
					unexpected = open.Text;
					open.Close();
				}
			});
			Assert.Null(unexpected);
		}

		public string Memo
		{
			get { return Ui.Field<TextBox>(Form, "txtBoxMemo").Text; }
		}

		public string Log
		{
			get { lock (log) return text.ToString(); }
		}

		public bool Connected
		{
			get { return Ui.Field<MenuItem>(Form, "menuItemDisc").Enabled && !Ui.Field<MenuItem>(Form, "menuItemConnect").Enabled; }
		}

		public void Dispose()
		{
			Form.Close();
			Form.Dispose();
			if (Teacher != null)
				Teacher.Stop();
		}
	}
}
