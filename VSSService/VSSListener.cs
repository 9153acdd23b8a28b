/*
 * Serves a small binary protocol on loopback TCP port 50238 and turns its requests into snapshot
 * operations. Asynchronous accept and receive callbacks fill a per-connection SocketData buffer
 * until a whole frame has arrived, then queue it. One worker thread dequeues each frame, handles
 * it with its own SnapshotManager, replies synchronously and rearms the receive. A frame is a
 * 4-byte total length, a 4-byte code and two 8-byte reserved fields, followed by a BinaryReader
 * length-prefixed string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Net;
using System.ServiceProcess;
using System.Threading;

namespace VSSService
{
	// Listen to connections and process requests
	class VSSListener
	{
		Socket listener;
		/// <summary>
		/// Shared by the receive callbacks and the worker; every access locks the queue itself,
		/// which is also the monitor used to wake the worker.
		/// </summary>
		Queue<SocketData> ToProcess;
		Thread worker;
		/// <summary>
		/// Stop clears this flag, and the worker checks it at least every 5 seconds through its
		/// timed wait.
		/// </summary>
		bool running;

		public VSSListener()
		{
			listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			ToProcess = new Queue<SocketData>();
			worker = new Thread(ThreadProc);
		}

		public void Start()
		{
			Trace.WriteLineIf(LDTraceSwitch.GlobalSwitch.TraceInfo, "Starting service on " + IPAddress.Loopback.ToString() + ":" + "50238");
			running = true;
			
			listener.Bind(new IPEndPoint(IPAddress.Loopback, 50238));
			listener.Listen(0);
			// Only one accept is pending at a time, and EndAccept posts the next one.
			listener.BeginAccept(EndAccept, null);
			worker.Start();
		}

		public void Stop()
		{
			try
			{
				Trace.WriteLineIf(LDTraceSwitch.GlobalSwitch.TraceInfo, "Stopping Service");
				running = false;
				// Closing the socket ends the pending accept, and the worker gets up to 5 seconds
				// to see running is false and dispose its snapshots.
				listener.Close();
				worker.Join(5000);
			}
			catch (Exception ex)
			{
				Trace.WriteLineIf(LDTraceSwitch.GlobalSwitch.TraceError, "Error during stop " + ex.ToString());
			}
		}

		void EndAccept(IAsyncResult result)
		{
			try
			{
				Socket conn = listener.EndAccept(result);

				listener.BeginAccept(EndAccept, null);

				Trace.WriteLineIf(LDTraceSwitch.GlobalSwitch.TraceVerbose, "Received connection from " + ((IPEndPoint)conn.RemoteEndPoint).Address.ToString());

				SocketData data = new SocketData(conn);

				WaitForData(data);
			}
			catch (Exception ex)
			{
				Trace.WriteLineIf(LDTraceSwitch.GlobalSwitch.TraceError, "Error during EndAccept " + ex.ToString());
			}
		}

		void EndReceive(IAsyncResult result)
		{
			SocketData data = result.AsyncState as SocketData;
			if (data == null)
			{
				return;
			}

			try
			{
				int Rxed = data.Connection.EndReceive(result);

				if (Rxed == 0)
				{
					// Graceful disconnect
					data.Terminate();
					return;
				}

				// We've received something so reset the timer
				data.timer.Change(Timeout.Infinite, Timeout.Infinite);
				data.RequestOffset = data.RequestOffset + Rxed;

				// The length prefix is read only once more than 4 bytes are in. For example, a
				// 30-byte frame arriving as 10 then 20 bytes rearms the receive after the first
				// read (10 < 30) and is queued on the second (30 >= 30).
				if (data.RequestOffset > 4)
				{
					int RxedSize = BitConverter.ToInt32(data.RequestData, 0);

					if (data.RequestOffset >= RxedSize)
					{
						lock (ToProcess)
						{
							// The connection is queued with no receive pending and its timer
							// stopped, so it stays idle until the worker replies and calls
							// WaitForData again.
							ToProcess.Enqueue(data);
							Monitor.Pulse(ToProcess);
						}
						return;
					}
				}

				WaitForData(data);
			}
			catch (SocketException)
			{
				data.Terminate();
			}
			catch (ObjectDisposedException)
			{
				data.Terminate();
			}
			catch (Exception ex)
			{
				data.Terminate(); // Shouldn't happen but let's be safe
				Trace.WriteLineIf(LDTraceSwitch.GlobalSwitch.TraceError, "Error during EndAccept " + ex.ToString());
			}
		}

		void WaitForData(SocketData data)
		{
			try
			{
				// Setup for receipt, after what has come of the request so far
				if (data.Connection != null)
				{
					// Receiving resumes after the bytes already gathered, into what remains of the
					// 8192-byte buffer.
					data.Connection.BeginReceive(data.RequestData, data.RequestOffset, data.RequestData.Length - data.RequestOffset, SocketFlags.None, EndReceive, data);
				}

				// Setup timeout
				if (data.timer != null)
				{
					// Each rearm restarts the 60-second idle timeout, which was stopped while the
					// request was being handled.
					data.timer.Change(60000, 60000);
				}
			}
			catch (NullReferenceException)
			{
				// Swallow null ref exceptions
			}
		}

		void SendResponse(SocketData data)
		{
			// Send it
			while (data.ResponseOffset < data.ResponseData.Length)
			{
				// Send is synchronous and may take fewer bytes than offered, so the loop advances
				// ResponseOffset until the whole reply is written.
				int nSent = data.Connection.Send(data.ResponseData, data.ResponseOffset, data.ResponseData.Length - data.ResponseOffset, SocketFlags.None);
				data.ResponseOffset += nSent;
			}
		}

		void ThreadProc()
		{
			try
			{
				SnapshotManager manager = new SnapshotManager();
				SocketData request = null;

				while (running)
				{
					try
					{
						lock (ToProcess)
						{
							if (ToProcess.Count == 0)
							{
								// The wait is bounded at 5 seconds, so the loop rechecks running
								// even when nothing is queued.
								Monitor.Wait(ToProcess, 5000);
							}
							if (ToProcess.Count == 0)
							{
								continue;
							}
							request = ToProcess.Dequeue();
						}

						if (request != null)
						{
							// Get first dword
							int Size = BitConverter.ToInt32(request.RequestData, 0);
							// Frames are handled one at a time in arrival order, so a slow
							// snapshot request delays the requests queued behind it.
							ProcessData(request, Size, manager);
						}
					}
					catch (Exception ex)
					{
						if (request != null)
						{
							request.Terminate();
							request = null;
						}

						// Log it
						Trace.WriteLineIf(LDTraceSwitch.GlobalSwitch.TraceError, ex.ToString());
					}
				}

				// Snapshots still held when the loop ends are released here, after Stop has
				// cleared running.
				manager.Dispose();
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
			}
		}

		void ProcessData(SocketData data, int size, SnapshotManager manager)
		{
			try
			{
				int Code;
				string command;
				// The reader sees only the bytes received so far, so a frame shorter than its
				// header makes a read throw, and the catch below turns that into a closed
				// connection.
				using (MemoryStream MemoryStream = new MemoryStream(data.RequestData, 0, data.RequestOffset))
				{
					using (BinaryReader BinaryReader = new BinaryReader(MemoryStream))
					{
						// Ignore these for now
						BinaryReader.ReadInt32();   // Length

						// Read the real stuff
						Code = BinaryReader.ReadInt32(); // Code
						BinaryReader.ReadInt64();   // Reserved
						BinaryReader.ReadInt64();   // Reserved
						// The string is a 7-bit encoded byte count followed by UTF-8 text, as
						// ReadString expects; for codes 1 and 2 it holds a file path.
						command = BinaryReader.ReadString();
					}
				}

				// Reset offset
				data.RequestOffset = 0;

				Trace.WriteLineIf(LDTraceSwitch.GlobalSwitch.TraceVerbose, string.Format("Processing MessageCode {0} from {1}", Code, ((IPEndPoint)data.Connection.RemoteEndPoint).Address));

				// Codes 0 to 2 reply and rearm the receive, so the connection can send further
				// requests. Code 3 replies, asks the service to stop, and closes the connection.
				// Any other code closes it without a reply.
				switch (Code)
				{
					case 0:
						HandlePing(data);
						WaitForData(data);
						break;
					case 1:
						CreateSnapshot(data, command, manager);
						WaitForData(data);
						break;
					case 2:
						DeleteSnapshot(data, command, manager);
						WaitForData(data);
						break;
					case 3:
						StopSelf(data);
						data.Terminate();
						break;
					default:
						data.Terminate();
						break;
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLineIf(LDTraceSwitch.GlobalSwitch.TraceError, "Error during ProcessData " + ex.ToString());
				data.Terminate();
			}
		}

		void HandlePing(SocketData data)
		{
			Trace.WriteLineIf(LDTraceSwitch.GlobalSwitch.TraceVerbose, "Responding to ping");

			using (MemoryStream MemoryStream = new MemoryStream())
			{
				using (BinaryWriter BinaryWriter = new BinaryWriter(MemoryStream))
				{
					BinaryWriter.Write((int)0);     // Length
					BinaryWriter.Write((int)0);     // MsgCode
					BinaryWriter.Write((long)0);    // RESERVED
					BinaryWriter.Write((long)0);    // RESERVED
					BinaryWriter.Write("OK");       // Message

					MemoryStream.Seek(0, SeekOrigin.Begin);
					// The real length is written last, over the zero placeholder at the start. For
					// the OK reply that is 24 header bytes, plus 1 length byte and 2 characters,
					// giving 27.
					BinaryWriter.Write((int)MemoryStream.Length);

					// Send back data
					data.ResponseOffset = 0;
					data.ResponseData = MemoryStream.ToArray();

					// Send it
					SendResponse(data);
				}
			}
		}

		void CreateSnapshot(SocketData data, string filename, SnapshotManager manager)
		{
			Trace.WriteLineIf(LDTraceSwitch.GlobalSwitch.TraceVerbose, string.Format("Responding to CreateSnapshot for {0}", filename));

			string VolumeRoot = string.Empty;
			// Path.GetPathRoot reduces the path to its root, turning C:\data\file.txt into C:\,
			// and the first letter of that root keys the snapshot.
			if (manager.CreateSnapshot(Path.GetPathRoot(filename)))
			{
				VolumeRoot = manager.GetSnapshotRoot(Path.GetPathRoot(filename));
			}

			using (MemoryStream MemoryStream = new MemoryStream())
			{
				using (BinaryWriter BinaryWriter = new BinaryWriter(MemoryStream))
				{
					BinaryWriter.Write((int)0);     // Length
					BinaryWriter.Write((int)0);     // MsgCode
					BinaryWriter.Write((long)0);    // RESERVED
					BinaryWriter.Write((long)0);    // RESERVED
					// An empty string, written as a single zero length byte, tells the client that
					// no snapshot root is available.
					BinaryWriter.Write(VolumeRoot); // Message

					MemoryStream.Seek(0, SeekOrigin.Begin);
					BinaryWriter.Write((int)MemoryStream.Length);

					// Send back data
					data.ResponseOffset = 0;
					data.ResponseData = MemoryStream.ToArray();

					// Send it
					SendResponse(data);
				}
			}
		}

		void DeleteSnapshot(SocketData data, string filename, SnapshotManager manager)
		{
			Trace.WriteLineIf(LDTraceSwitch.GlobalSwitch.TraceVerbose, string.Format("Responding to DeleteSnapshot for {0}", filename));

			manager.DeleteSnapshot(Path.GetPathRoot(filename));

			using (MemoryStream MemoryStream = new MemoryStream())
			{
				using (BinaryWriter BinaryWriter = new BinaryWriter(MemoryStream))
				{
					BinaryWriter.Write((int)0);     // Length
					BinaryWriter.Write((int)0);     // MsgCode
					BinaryWriter.Write((long)0);    // RESERVED
					BinaryWriter.Write((long)0);    // RESERVED
					BinaryWriter.Write("OK");       // Message

					MemoryStream.Seek(0, SeekOrigin.Begin);
					BinaryWriter.Write((int)MemoryStream.Length);

					// Send back data
					data.ResponseOffset = 0;
					data.ResponseData = MemoryStream.ToArray();

					// Send it
					SendResponse(data);
				}
			}
		}

		void StopSelf(SocketData data)
		{
			// Send a response so the local agent knows the service has stopped
			string ServiceName = Resources.VSSService_ServiceName.Replace("{#ProductName#}", Resources.ProductName);

			ServiceController.GetServices();

			try
			{
				ServiceController Serv = new ServiceController(ServiceName);
				
				using (MemoryStream MemoryStream = new MemoryStream())
				{
					using (BinaryWriter BinaryWriter = new BinaryWriter(MemoryStream))
					{
						BinaryWriter.Write((int)0);     // Length
						BinaryWriter.Write((int)0);     // MsgCode
						BinaryWriter.Write((long)0);    // RESERVED
						BinaryWriter.Write((long)0);    // RESERVED
						BinaryWriter.Write("OK");       // Message

						MemoryStream.Seek(0, SeekOrigin.Begin);
						BinaryWriter.Write((int)MemoryStream.Length);

						// Send back data
						data.ResponseOffset = 0;
						data.ResponseData = MemoryStream.ToArray();

						// Send it
						SendResponse(data);
					}
				}

				// The reply goes out before the stop is requested. A failure in either step is
				// only logged, and ProcessData then closes the connection.
				Serv.Stop();
			}
			catch (Exception ex)
			{
				Trace.WriteLineIf(LDTraceSwitch.GlobalSwitch.TraceError, "Error during StopSelf " + ex.ToString());
			}
		}

		/// <summary>
		/// Per-connection state: the request buffer and its fill offset, the reply and its send
		/// offset, and the idle timer that Terminate tears down with the socket.
		/// </summary>
		class SocketData
		{
			public byte[] RequestData;
			public int RequestOffset;

			public Socket Connection;

			public byte[] ResponseData;
			public int ResponseOffset;

			public Timer timer;

			public SocketData(Socket conn)
			{
				Connection = conn;

				// Receives are sized to this buffer, so a request frame is queued only if it fits
				// in 8192 bytes.
				RequestData = new byte[8192]; // This is going to be all we ever need, but watch out for memory stress
				RequestOffset = 0;

				// The timer starts at creation, so a client that connects and sends nothing is
				// closed after 60 seconds.
				timer = new Timer(TimerCallback, null, 60000, 60000);
			}

			public void Terminate()
			{
				ManualResetEvent mre = new ManualResetEvent(false);
				// Terminate can be reached from the timer, from receive errors or from the worker.
				// Nulling each field after releasing it makes later calls skip that part.
				if (timer != null)
				{
					timer.Change(Timeout.Infinite, Timeout.Infinite);
					timer.Dispose(mre);
					timer = null;
				}

				if (Connection != null)
				{
					Connection.Close();
					Connection = null;
				}
			}

			void TimerCallback(Object state)
			{
				Terminate();
			}
		}
	}
}
