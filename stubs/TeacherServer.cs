// Stand-in for the teacher's server, which is not in this repo. It runs MySockets' TCPServer for
// the chat, and sends what it is given on standard input: chat lines, slides and video frames.
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MySockets;

namespace TeacherServer
{
	/// <summary>
	/// The teacher's side of the chat: asks each new student for its name, answers with the
	/// teacher's, then logs the student's chat; sends chat lines and files to every student.
	/// </summary>
	public class Teacher
	{
		private string m_strName;
		private TCPServer m_server;
		private TextWriter m_log;
		// student's chat socket -> student's name
		private Hashtable m_students = Hashtable.Synchronized(new Hashtable());

		public Teacher(string name, int port, TextWriter log)
		{
			m_strName = name;
			m_log = log;
			m_server = new TCPServer(port);
			m_server.ReceivedMessage += new TCPServer.ReceivedMsgEventHandler(OnChat);
		}

		public void Start()
		{
			m_server.Start();
		}

		private void OnChat(object sender, TCPSocketEventArgs e)
		{
			Socket student = e.m_sock;
			if (e.m_seq == 0)
			{
				m_students[student] = "";
				student.Send(Encoding.ASCII.GetBytes("Your name?\r\n"));
			}
			else if (e.m_seq == -1)
			{
				m_log.WriteLine("{0} left", m_students[student]);
				m_students.Remove(student);
			}
			else
			{
				string text = Encoding.ASCII.GetString(e.m_msg).TrimEnd('\r', '\n');
				if (e.m_seq == 1)
				{
					m_students[student] = text;
					m_log.WriteLine("{0} joined", text);
					student.Send(Encoding.ASCII.GetBytes(m_strName));
				}
				else
					m_log.WriteLine("{0}: {1}", m_students[student], text);
			}
		}

		public void Say(string line)
		{
			foreach (Socket student in new ArrayList(m_students.Keys))
				student.Send(Encoding.ASCII.GetBytes(line + "\r\n"));
		}

		/// <summary>
		/// Sends each file as one datagram, in turn, to every student's address on the port.
		/// </summary>
		public void SendFiles(int port, string[] files)
		{
			using (Socket udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
			{
				foreach (string file in files)
				{
					byte[] data = File.ReadAllBytes(file);
					foreach (Socket student in new ArrayList(m_students.Keys))
						udp.SendTo(data, new IPEndPoint(((IPEndPoint)student.RemoteEndPoint).Address, port));
				}
			}
		}

		public void Stop()
		{
			foreach (Socket student in new ArrayList(m_students.Keys))
			{
				student.Shutdown(SocketShutdown.Both);
				student.Close();
			}
			m_students.Clear();
			m_server.Close();
		}
	}

	public static class Program
	{
		/// <summary>
		/// TeacherServer NAME [PORT]; then on standard input: a chat line, "slide FILE",
		/// "video FILE...", or "quit".
		/// </summary>
		public static void Main(string[] args)
		{
			if (args.Length == 0)
			{
				Console.WriteLine("usage: TeacherServer NAME [PORT]");
				return;
			}
			int port = args.Length > 1 ? Convert.ToInt32(args[1]) : TCPServer.PORTCHBOX;
			Teacher teacher = new Teacher(args[0], port, Console.Out);
			teacher.Start();
			Console.WriteLine("Teacher {0} is listening on port {1}", args[0], port);

			string line;
			while ((line = Console.ReadLine()) != null && line != "quit")
			{
				try
				{
					if (line.StartsWith("slide "))
						teacher.SendFiles(UDPServer.PORTSLIDE, new string[] { line.Substring(6) });
					else if (line.StartsWith("video "))
						teacher.SendFiles(UDPServer.PORTVIDEO, line.Substring(6).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
					else
						teacher.Say(line);
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex.Message);
				}
			}
			teacher.Stop();
		}
	}
}
