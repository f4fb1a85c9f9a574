using System;
using System.Net.Sockets;

namespace MySockets
{
	/// <summary>
	/// seq is 0 on connect, 1 and up per received chunk, and -1 when the connection is closed or
	/// reset; msg is null for 0 and -1.
	/// </summary>
	public class TCPSocketEventArgs : EventArgs
	{
		private byte[] msg;
		private Socket sock;
		private long seq;

		public TCPSocketEventArgs(Socket s, long n, byte[] m)
		{
			sock = s;
			seq = n;
			msg = m;
		}
		public Socket m_sock
		{
			get
			{
				return sock;
			}
		}

		public long m_seq
		{
			get
			{
				return seq;
			}
		}

		public byte[] m_msg
		{
			get
			{
				return msg;
			}
		}
	}
}
