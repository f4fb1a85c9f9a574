/*
 * Listens on a port (5367 by default) for TCP clients and reports each connection, received chunk
 * and disconnect through ReceivedMessage. Start binds to all local addresses and posts one accept.
 * Each accept callback raises a seq 0 event, starts a receive loop for the new worker socket, then
 * posts the next accept. Each worker gets its own StateObjectTcp, so clients keep separate
 * counters and buffers while sharing one receive callback delegate. Socket errors surface as a
 * plain Exception carrying the socket's message.
 */
using System;
using System.Net.Sockets;
using System.Net;

namespace MySockets
{
	public class TCPServer 
	{
        public const int PORTCHBOX = 5367;
        public const int MAX_CLIENT_NUMBER = 50;

		private System.Net.Sockets.Socket m_sock;
		private int m_nPort;
		private System.AsyncCallback pfnReceivingCallBack;

		public delegate void ReceivedMsgEventHandler(object sender, TCPSocketEventArgs e);
		public event ReceivedMsgEventHandler ReceivedMessage ;

		public TCPServer()
		{
            m_nPort = TCPServer.PORTCHBOX;
		}

		public TCPServer(int port)
		{
			m_nPort = port;
		}

		public void Close()
		{
			if(m_sock != null)
			{
				m_sock.Close();
				m_sock = null;
			}
		}

		public void Start()
		{
			m_sock = new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
			IPEndPoint ep = new IPEndPoint(IPAddress.Any,m_nPort);
			m_sock.Bind(ep);
            // The backlog caps connections waiting to be accepted at 50; it does not limit how
            // many accepted clients are served.
            m_sock.Listen(TCPServer.MAX_CLIENT_NUMBER);
			m_sock.BeginAccept(new AsyncCallback(OnTCPClientConnect), m_sock);			
        }
		
		public void OnTCPClientConnect(IAsyncResult asyn)
		{
			try
			{	        
				// The listening socket comes with the result: Close sets m_sock to null.
				Socket listener = (Socket)asyn.AsyncState;
				Socket workerSocket = listener.EndAccept(asyn);     
				StateObjectTcp state = new StateObjectTcp();
				state.sock = workerSocket;
				state.seq = 0;
				ReceivedMessage(this,new TCPSocketEventArgs(state.sock,0,null));
				WaitForTCPData(state);
				// The next accept is posted only after this client's receive is started, so an
				// exception thrown above ends accepting for the whole server.
				listener.BeginAccept(new AsyncCallback(OnTCPClientConnect), listener); 
			}
			catch(ObjectDisposedException)
			{
				// Close ended the wait for a client.
				return;
			}
			catch(SocketException se)
			{
				throw(new Exception(se.Message));
			}
		}
	
		public void WaitForTCPData(StateObjectTcp tcpPkt)
		{
			try
			{
				
				if(pfnReceivingCallBack == null)
				{
					pfnReceivingCallBack = new AsyncCallback(OnTCPDataReceived);
				}
				tcpPkt.sock.BeginReceive(tcpPkt.dataBuffer,0,StateObjectTcp.BUFFER_SIZE, SocketFlags.None, pfnReceivingCallBack, tcpPkt);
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
			    // The counter is raised before EndReceive, so the first chunk carries seq 1; after
			    // three chunks the next one carries 4.
			    sockPkt.seq++;
		       
				// Zero bytes means the client closed the connection: seq -1 with no bytes, and no
				// further receive.
				int nBytesRec = sockPkt.sock.EndReceive(asyn);
				if(nBytesRec == 0)
				{
					ReceivedMessage(this, new TCPSocketEventArgs(sockPkt.sock,-1,null));
					return;
				}
				// Only the first nBytesRec bytes are copied out, because the next receive below
				// reuses the same 1024-byte buffer.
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
				// The worker socket was closed while its receive was pending.
				return;
            }
            catch(SocketException se)
			{
				// On a connection reset the -1 event lets subscribers drop this client before the
				// exception propagates.
				if(se.SocketErrorCode == SocketError.ConnectionReset)
				{
					ReceivedMessage(this, new TCPSocketEventArgs(sockPkt.sock,-1,null));
				}
				throw(new Exception(se.Message));  
            }
		 }
	}
}
