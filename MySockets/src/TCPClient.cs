using System;
using System.Net.Sockets;
using System.Net;

namespace MySockets
{
	/// <summary>
	/// Connecting client that raises ReceivedMessage with seq 0 on Start, then once per completed
	/// receive, and with seq -1 when the peer closes or resets the connection.
	/// </summary>
	public class TCPClient 
	{
		private System.Net.Sockets.Socket m_sock;
        AsyncCallback pfnReceivingCallBack;
		public delegate void ReceivedMsgEventHandler(object sender, TCPSocketEventArgs e);
		public event ReceivedMsgEventHandler ReceivedMessage ;

		public TCPClient(string strIP, int port)
		{
			// Only the first resolved address is tried, and the socket is IPv4 only, so a host
			// whose first address is IPv6 fails to connect.
			IPHostEntry hostEntry = Dns.GetHostEntry(strIP);
			IPEndPoint ep = new IPEndPoint(hostEntry.AddressList[0],port);
			m_sock = new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
			try
			{
				m_sock.Connect(ep);                                      
			}
			catch
			{
				// the caller gets no client to close
				m_sock.Close();
				throw;
			}
        }

		public TCPClient(IPAddress ip, int port)
		{
			m_sock = new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
			IPEndPoint ep = new IPEndPoint(ip,port);
			try
			{
				m_sock.Connect(ep);
			}
			catch
			{
				m_sock.Close();
				throw;
			}
		}

		public void Start()
		{
			if(m_sock.Connected)
			{
				// Start raises ReceivedMessage with seq 0 and no bytes to signal the connection
				// before any data arrives; with no subscriber this throws.
				ReceivedMessage(this, new TCPSocketEventArgs(m_sock, 0, null));
				StateObjectTcp state = new StateObjectTcp();
				state.sock = m_sock;
				state.seq = 0;
				WaitForTCPData(state);
			}
		}

		public void Close()
		{
			if(m_sock!=null)
			{
				m_sock.Close();
				m_sock = null;
			}
		}

		public void WaitForTCPData(StateObjectTcp sockPkt)
		{
			try
			{
				if(pfnReceivingCallBack == null)
				{
					pfnReceivingCallBack = new AsyncCallback(OnTCPDataReceived);
				}

				// Only one receive is pending per state object; the next one is posted from the
				// callback after the event returns, so events arrive in order.
				sockPkt.sock.BeginReceive(sockPkt.dataBuffer,0,StateObjectTcp.BUFFER_SIZE, SocketFlags.None, pfnReceivingCallBack, sockPkt);
			
			}
			catch(SocketException se)
			{
				throw(new Exception(se.Message));
			}
		}

		public void OnTCPDataReceived(IAsyncResult asyn)
		{
			StateObjectTcp sockPkt = (StateObjectTcp)asyn.AsyncState;

			try
			{		
			    // seq counts completed receives, not messages: TCP may split or merge sends, so
			    // one event can carry part of a message or several.
			    sockPkt.seq++;

				// A return of zero means the peer closed gracefully: seq -1 is raised with no
				// bytes and no further receive is posted.
				int nBytesRec = sockPkt.sock.EndReceive(asyn);
				if(nBytesRec == 0)
				{
					ReceivedMessage(this, new TCPSocketEventArgs(sockPkt.sock,-1,null));
					return;
				}
				byte[] receivedBytes = new byte[nBytesRec];
				for(int i=0;i<nBytesRec; i++)
				{
					receivedBytes[i] = sockPkt.dataBuffer[i];
				}			
				ReceivedMessage(this, new TCPSocketEventArgs(sockPkt.sock, sockPkt.seq, receivedBytes)); 

                WaitForTCPData(sockPkt);
            }
			catch(ObjectDisposedException)
			{
				// Close ended the pending receive.
				return;
            }
            catch(SocketException se)
			{
				// On a connection reset subscribers get seq -1 and no bytes before the exception
				// propagates.
				if(se.SocketErrorCode == SocketError.ConnectionReset)
				{
					ReceivedMessage(this, new TCPSocketEventArgs(sockPkt.sock,-1,null));
				}
				throw(new Exception(se.Message));  
            }
		 }

		public void Send(byte[] data)
		{
			m_sock.Send(data);
		}

		public bool Connected
		{
			get
			{
				return m_sock.Connected;
			}
		}
	}
}
