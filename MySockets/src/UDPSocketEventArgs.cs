/*
 * Carries one received datagram's bytes and its sender's IP address as text to subscribers.
 */
using System;

namespace MySockets
{
	public class UDPSocketEventArgs: EventArgs
	{
		byte[] data;
		string strIp;
		public UDPSocketEventArgs(byte[] dt, string str)
		{
			data = dt;
			strIp = str;
		}

		public byte[] m_data
		{
			get
			{
				return data;			
			}

		}

		public string m_strIp
		{
			get
			{
				return strIp;			
			}
		}


	}
}
