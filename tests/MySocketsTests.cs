/*
 * Exercises the MySockets TCP and UDP wrappers over real loopback sockets. It checks the m_seq
 * numbers that TCPServer and TCPClient attach to each ReceivedMessage event, the -1 notice raised
 * when a peer closes, that the async callbacks return when given results from closed sockets, and
 * UDPServer's Resume and Pause flow control. The Record helpers attach a locked list before Start,
 * and Seqs reads that list under the same lock, because events arrive on socket callback threads.
 * Each test owns fixed ports and closes every socket in finally, so later tests can bind those
 * ports again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MySockets;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The MySockets rules that the chat and the slides rest on.
	/// </summary>
	public class MySocketsTests
	{
		/// <summary>
		/// The handler must be attached before Start, or the connect event could fire before anyone
		/// is listening; the lock matters because callbacks add while the test thread reads.
		/// </summary>
		static List<TCPSocketEventArgs> Record(TCPServer server)
		{
			List<TCPSocketEventArgs> events = new List<TCPSocketEventArgs>();
			server.ReceivedMessage += (sender, e) => { lock (events) events.Add(e); };
			return events;
		}

		static List<TCPSocketEventArgs> Record(TCPClient client)
		{
			List<TCPSocketEventArgs> events = new List<TCPSocketEventArgs>();
			client.ReceivedMessage += (sender, e) => { lock (events) events.Add(e); };
			return events;
		}

		/// <summary>
		/// Taking the snapshot under the lock keeps a callback from changing the list while Select
		/// enumerates it.
		/// </summary>
		static long[] Seqs(List<TCPSocketEventArgs> events)
		{
			lock (events) return events.Select(e => e.m_seq).ToArray();
		}

		/// <summary>
		/// The expected numbering is 0 for the connect event, which carries no bytes, then 1, 2 and
		/// so on for each received chunk, starting again at 0 for every new connection.
		/// </summary>
		[Fact]
		public void SeqIsZeroOnConnectThenCountsChunksPerConnection()
		{
			TCPServer server = new TCPServer(15500);
			List<TCPSocketEventArgs> atServer = Record(server);
			server.Start();
			TCPClient first = new TCPClient("127.0.0.1", 15500);
			TCPClient second = null;
			try
			{
				List<TCPSocketEventArgs> atFirst = Record(first);
				first.Start();
				Ui.Until(() => Seqs(atServer).Length == 1, "the connect notice");
				// The server's first event carries the accepted worker socket, which the test uses
				// to send straight to the client.
				Socket worker = atServer[0].m_sock;
				worker.Send(Encoding.ASCII.GetBytes("a"));
				// Each send is awaited before the next, so "a" and "b" arrive as separate reads;
				// if TCP merged them into one chunk, the count of 3 would never be reached.
				Ui.Until(() => Seqs(atFirst).Length == 2, "the first chunk");
				worker.Send(Encoding.ASCII.GetBytes("b"));
				Ui.Until(() => Seqs(atFirst).Length == 3, "the second chunk");
				Assert.Equal(new long[] { 0, 1, 2 }, Seqs(atFirst));
				Assert.Null(atFirst[0].m_msg);
				Assert.Equal("b", Encoding.ASCII.GetString(atFirst[2].m_msg));

				first.Send(Encoding.ASCII.GetBytes("c"));
				Ui.Until(() => Seqs(atServer).Length == 2, "the client's chunk");
				second = new TCPClient("127.0.0.1", 15500);
				Record(second);
				second.Start();
				second.Send(Encoding.ASCII.GetBytes("d"));
				Ui.Until(() => Seqs(atServer).Length == 4, "the second client's chunk");
				// The server saw the first client's connect (0) and its "c" (1), then the second
				// client's connect (0) and "d" (1), so the count is kept per connection, not per
				// server.
				Assert.Equal(new long[] { 0, 1, 0, 1 }, Seqs(atServer));
				Assert.Equal("d", Encoding.ASCII.GetString(atServer[3].m_msg));
			}
			finally
			{
				first.Close();
				if (second != null)
					second.Close();
				server.Close();
			}
		}

		[Fact]
		public void ClosingEitherSideRaisesMinusOneOnceWithNoBytes()
		{
			TCPServer server = new TCPServer(15510);
			List<TCPSocketEventArgs> atServer = Record(server);
			server.Start();
			TCPClient leaving = new TCPClient("127.0.0.1", 15510);
			TCPClient left = null;
			try
			{
				Record(leaving);
				leaving.Start();
				Ui.Until(() => Seqs(atServer).Length == 1, "the connect notice");
				leaving.Close();
				Ui.Until(() => Seqs(atServer).Length == 2, "the server to see the client leave");
				// The pause gives a second -1 event time to arrive, so the exact-array check
				// proves the notice is raised only once.
				Ui.Wait(200);
				Assert.Equal(new long[] { 0, -1 }, Seqs(atServer));
				Assert.Null(atServer[1].m_msg);

				left = new TCPClient("127.0.0.1", 15510);
				List<TCPSocketEventArgs> atClient = Record(left);
				left.Start();
				Ui.Until(() => Seqs(atServer).Length == 3, "the second connect notice");
				// Closing the server's worker for this client is the remote close the client must
				// report as -1.
				atServer[2].m_sock.Shutdown(SocketShutdown.Both);
				atServer[2].m_sock.Close();
				Ui.Until(() => Seqs(atClient).Length == 2, "the client to see the server leave");
				Ui.Wait(200);
				Assert.Equal(new long[] { 0, -1 }, Seqs(atClient));
				Assert.Null(atClient[1].m_msg);
			}
			finally
			{
				if (left != null)
					left.Close();
				server.Close();
			}
		}

		/// <summary>
		/// Each callback, handed a wait that Close ended, returns: a throw on a pool thread ends
		/// the process.
		/// </summary>
		[Fact]
		public void CallbacksOfAClosedSocketReturn()
		{
			// The listener, worker and datagram socket are made by hand so that each Begin call is
			// still pending when its socket is closed below.
			Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			listener.Bind(new IPEndPoint(IPAddress.Loopback, 15530));
			listener.Listen(1);
			TCPClient client = new TCPClient("127.0.0.1", 15530);
			Socket worker = listener.Accept();
			IAsyncResult accept = listener.BeginAccept(null, listener);
			StateObjectTcp tcp = new StateObjectTcp();
			tcp.sock = worker;
			IAsyncResult receive = worker.BeginReceive(tcp.dataBuffer, 0, StateObjectTcp.BUFFER_SIZE, SocketFlags.None, null, tcp);
			Socket dgram = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			dgram.Bind(new IPEndPoint(IPAddress.Loopback, 0));
			StateObjectUdp udp = new StateObjectUdp();
			udp.sock = dgram;
			udp.remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
			IAsyncResult datagram = dgram.BeginReceiveFrom(udp.dataBuffer, 0, StateObjectUdp.BUFFER_SIZE, SocketFlags.None, ref udp.remoteEndPoint, null, udp);
			// These closes end every pending wait, so each IAsyncResult now belongs to a disposed
			// socket.
			listener.Close();
			worker.Close();
			dgram.Close();
			client.Close();

			// The server is never started; the test passes only if each directly called callback
			// returns without throwing.
			TCPServer server = new TCPServer(15530);
			server.OnTCPClientConnect(accept);
			server.OnTCPDataReceived(receive);
			// The client callback gets the same receive result as the server callback, since both
			// expect a StateObjectTcp as its state.
			client.OnTCPDataReceived(receive);
			new UDPServer(15531).OnUDPDataReceived(datagram);
		}

		[Fact]
		public void UdpResumeStartsReceivingAndPauseHoldsAllButOneDatagram()
		{
			UDPServer udp = new UDPServer(15520);
			List<string> received = new List<string>();
			udp.ReceivedMessage += (sender, e) => { lock (received) received.Add(Encoding.ASCII.GetString(e.m_data)); };
			System.Func<int> count = () => { lock (received) return received.Count; };
			try
			{
				// an unstarted server starts on Resume, as the Slides tab does
				udp.Resume();
				Ui.SendUdp(15520, Encoding.ASCII.GetBytes("1"));
				Ui.Until(() => count() == 1, "the first datagram");
				// Pause leaves the receive already begun in place, so "2" still arrives, while "3"
				// must wait for Resume.
				udp.Pause();
				Ui.SendUdp(15520, Encoding.ASCII.GetBytes("2"));
				Ui.Until(() => count() == 2, "the datagram already asked for");
				Ui.SendUdp(15520, Encoding.ASCII.GetBytes("3"));
				// If Pause failed to hold "3", it would arrive within these 300 ms and the count
				// would be 3.
				Ui.Wait(300);
				Assert.Equal(2, count());
				udp.Resume();
				Ui.Until(() => count() == 3, "the held datagram");
				// The order shows that the held datagram is delivered after Resume and that none
				// are lost or reordered.
				Assert.Equal(new[] { "1", "2", "3" }, received);
			}
			finally
			{
				udp.Close();
			}
		}
	}
}
