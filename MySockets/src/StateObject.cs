/*
 * Hold per-receive state passed through async socket calls: the socket, a fixed receive buffer,
 * and for TCP a chunk counter.
 */
using System.Net;
using System.Net.Sockets;


namespace MySockets
{
	public class StateObjectUdp
	{
		public const int BUFFER_SIZE = 65536;			
		public EndPoint remoteEndPoint;  
		public Socket sock = null;		
		public byte[] dataBuffer = new byte[BUFFER_SIZE];
	}


	public class StateObjectTcp
	{
		public const int BUFFER_SIZE = 1024;			
		public Socket sock = null;					
		public long seq = 0;
		public byte[] dataBuffer = new byte[BUFFER_SIZE]; 
	}
}
