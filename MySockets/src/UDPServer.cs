/*
 * Receives UDP datagrams on a port (7788 by default) and raises ReceivedMessage with each payload
 * and the sender's IP as text. Start binds and posts one receive. Each callback copies the
 * datagram, raises the event, then posts the next receive. If a pause was requested, it instead
 * records that the loop has stopped. Resume calls Start, which returns at once while running, and
 * restarts the loop only if the callback had stopped it.
 */
using System;
using System.Net.Sockets;
using System.Net;

namespace MySockets
{
	public class UDPServer
	{
        public const int PORTVIDEO = 5365;
        public const int PORTAUDIO = 5366;
		public const int PORTSLIDE = 5368;

		private Socket m_sock;
		private int m_nPort;

        public AsyncCallback pfnReceivingCallBack;
		public delegate void ReceivedMsgEventHandler(object sender, UDPSocketEventArgs e);
		public event ReceivedMsgEventHandler ReceivedMessage ;
		private bool m_bStarted = false;

		private bool m_bSetPause = false;
		private bool m_bPaused = false;

		public UDPServer()
        {
			m_nPort = 7788;
		}

		public UDPServer(int port)
		{
			m_nPort = port;
		}

		public System.Net.Sockets.Socket m_socket
		{
			get
			{
				return m_sock;
			}
	
		}
		
		
		public void Start()
		{
			if(m_bStarted)
				return;
			
			m_sock = new Socket(AddressFamily.InterNetwork,SocketType.Dgram,ProtocolType.Udp);
			IPEndPoint ep = new IPEndPoint(IPAddress.Any,m_nPort);
			m_sock.Bind(ep);
            WaitForUDPData(m_sock); 			
			m_bStarted = true;
		}


		public void Close()
		{
			if(m_sock!=null)
			{
				m_sock.Close();
				m_sock = null;
				m_bStarted = false;
			}
		}

		public void Pause()
		{
			m_bSetPause = true;
		}

		public void Resume()
		{
			Start();
			// The lock keeps the callback from reading the pause between these two flags.
			lock(this)
			{
				m_bSetPause = false;
				if(m_bPaused)
				{
					m_bPaused = false;
					WaitForUDPData(m_sock);
				}
			}
		}

		public void WaitForUDPData(Socket sc)
		{
			try
			{
				// A fresh any-address endpoint is used each time; EndReceiveFrom later fills
				// state.remoteEndPoint with the sender.
				EndPoint iep = new IPEndPoint(IPAddress.Any, 0);

				StateObjectUdp state = new StateObjectUdp();		
				state.sock = sc;
				state.remoteEndPoint = iep;
				if(pfnReceivingCallBack == null)
				{
					pfnReceivingCallBack = new AsyncCallback(OnUDPDataReceived);
				}

				// Up to 65536 bytes per datagram, enough for any UDP payload.
				m_sock.BeginReceiveFrom(state.dataBuffer,0,StateObjectUdp.BUFFER_SIZE, SocketFlags.None,  ref iep, pfnReceivingCallBack, state);
			}
			catch(SocketException se)
			{
				throw(new Exception(se.Message));
			}
		}
	
		public void OnUDPDataReceived(IAsyncResult asyn)
		{			
			try
			{
				StateObjectUdp state = (StateObjectUdp)asyn.AsyncState;
				int nBytesRec = state.sock.EndReceiveFrom(asyn, ref state.remoteEndPoint);
				byte[] receivedBytes = new byte[nBytesRec];
				for(int i=0;i<nBytesRec; i++)
				{
					receivedBytes[i] = state.dataBuffer[i];
				}	
				string strIp = ((IPEndPoint)state.remoteEndPoint).Address.ToString();		
				ReceivedMessage(this, new UDPSocketEventArgs(receivedBytes,strIp)); 
				// This shares Resume's lock, so either Resume sees m_bPaused and posts the
				// receive, or this sees the cleared request and posts it itself.
				lock(this)
				{
					if(!m_bSetPause)
						WaitForUDPData(state.sock);
					else
						m_bPaused = true;
				}
			}
			catch(ObjectDisposedException)
			{
				// Close ended the pending receive.
				return;
			}
			catch(SocketException se)
			{
				throw(new Exception(se.Message));
			}   
		}


	}
}
