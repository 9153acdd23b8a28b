/*
 * Drives a running GardaliaVSSService over TCP with hand-built requests: a ping, creating and then
 * deleting a snapshot of a temporary file, and requests the service refuses. Request builds each
 * message in memory, patches its length in, and can send it in two pieces to check that the
 * service reassembles a split read.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using VSSService;
using Xunit;

namespace Tests
{
    // One service at a time on port 50238, started and stopped as the program does.
    public class VSSServiceTests : IClassFixture<VSSServiceTests.RunningService>
    {
        /// <summary>
        /// xUnit creates this fixture once before the class's tests and disposes it after the last
        /// one, so all of the tests share one service.
        /// </summary>
        public class RunningService : IDisposable
        {
            readonly GardaliaVSSService service = new GardaliaVSSService();

            public RunningService()
            {
                service.StartService(new string[0]);
            }

            public void Dispose()
            {
                service.StopService();
            }
        }

        // Sends one request in the wire format, its first split bytes apart from the rest;
        // gives the reply's string, or null where the service closed the connection.
        static string Request(int code, string text, int split = 0)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", 50238))
            using (MemoryStream message = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(message))
            {
                // Placeholder for the total length, overwritten once the message is complete, so
                // the count includes these four bytes: an empty text gives 4 + 4 + 8 + 8 + 1
                // prefix byte = 25.
                writer.Write(0);
                writer.Write(code);
                writer.Write(0L);
                writer.Write(0L);
                writer.Write(text);
                message.Position = 0;
                writer.Write((int)message.Length);
                client.GetStream().Write(message.ToArray(), 0, split);
                // The pause lets the first piece arrive on its own before the rest is sent.
                Thread.Sleep(split == 0 ? 0 : 200);
                client.GetStream().Write(message.ToArray(), split, (int)message.Length - split);

                BinaryReader reader = new BinaryReader(client.GetStream());
                try
                {
                    // The reply has the same header as a request, and only its string is kept.
                    reader.ReadInt32();
                    reader.ReadInt32();
                    reader.ReadInt64();
                    reader.ReadInt64();
                    return reader.ReadString();
                }
                catch (EndOfStreamException)
                {
                    return null;
                }
            }
        }

        [Fact]
        public void PingAnswersOK()
        {
            Assert.Equal("OK", Request(0, ""));
            // A split of 10 cuts the message after the length, the code and two bytes of the first
            // long.
            Assert.Equal("OK", Request(0, "", 10));
        }

        [Fact]
        public void CreateSnapshotGivesARootThatDeleteSnapshotRemoves()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "snapshot me");

            string root = Request(1, file);
            // The snapshot holds the file under the returned root at its path minus the drive
            // root, so that remainder is appended to the root.
            Assert.Equal("snapshot me", File.ReadAllText(root + file.Substring(Path.GetPathRoot(file).Length)));
            Assert.Equal(root, Request(1, file));

            Assert.Equal("OK", Request(2, file));
            Assert.False(Directory.Exists(root));
            File.Delete(file);
        }

        [Fact]
        public void RequestsThatCannotBeServedCloseTheConnection()
        {
            // Neither the unknown code 7 nor a relative path gets a reply; the service is expected
            // to close the connection.
            Assert.Null(Request(7, ""));
            Assert.Null(Request(1, "relative.txt"));
        }
    }
}
