using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Xml;
using MySockets;

namespace MassWare
{
	/// <summary>
	/// Video middleware. Its rules file, found beside the program, names the UDP port that frames
	/// arrive on and the masslets to load; each datagram is one whole encoded frame, handed to
	/// every masslet.
	/// </summary>
	public class MassWare : IDisposable
	{
		private string m_strRulesFile;
		private UDPServer m_receiver;
		private ArrayList m_masslets = new ArrayList();

		public MassWare(string rulesFile)
		{
			m_strRulesFile = rulesFile;
		}

		public void Initialize()
		{
			XmlDocument rules = new XmlDocument();
			rules.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, m_strRulesFile));
			foreach (XmlElement masslet in rules.SelectNodes("/rules/masslet"))
			{
				Type type = GetType().Assembly.GetType(masslet.GetAttribute("type"), true);
				m_masslets.Add(Activator.CreateInstance(type));
			}

			m_receiver = new UDPServer(Convert.ToInt32(rules.SelectSingleNode("/rules/port").InnerText));
			m_receiver.ReceivedMessage += new UDPServer.ReceivedMsgEventHandler(OnFrameReceived);
			m_receiver.Start();
		}

		/// <summary>
		/// Calls the named method of each loaded masslet of that type.
		/// </summary>
		public void SetAppParameter(string massletType, string method, object[] parameters)
		{
			foreach (Masslet masslet in m_masslets)
			{
				if (masslet.GetType().FullName == massletType)
					masslet.GetType().InvokeMember(method, BindingFlags.InvokeMethod, null, masslet, parameters);
			}
		}

		public void PauseReceiving()
		{
			m_receiver.Pause();
		}

		public void ResumeReceiving()
		{
			m_receiver.Resume();
		}

		public void Dispose()
		{
			m_receiver.Close();
		}

		private void OnFrameReceived(object sender, UDPSocketEventArgs e)
		{
			AppEventArgs frame = new AppEventArgs(e.m_data);
			foreach (Masslet masslet in m_masslets)
				masslet.DataReady(this, frame);
		}
	}

	/// <summary>
	/// One frame: the bytes of one encoded image.
	/// </summary>
	public class AppEventArgs : EventArgs
	{
		public byte[] mData;

		public AppEventArgs(byte[] data)
		{
			mData = data;
		}
	}

	/// <summary>
	/// What a rules file may name: MassWare hands every frame to each loaded masslet.
	/// </summary>
	public abstract class Masslet
	{
		public abstract void DataReady(object sender, AppEventArgs e);
	}
}
