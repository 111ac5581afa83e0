/*
 * Exercises ServerStatus.Query against a loopback listener that answers a single topic query, and
 * checks how ServerVM turns a status into card text. AnswerOnce must start accepting before Query
 * connects, so the test holds its task and awaits it only after Query returns. The offline test
 * frees a port so the connection is refused, and uses an address with no port at all.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace LanteTix.Tests
{
    public class ServerTests
    {
        // Answers one topic query in the reply format ServerStatus.Query reads, and returns the
        // query text it was sent.
        static async Task<string> AnswerOnce(TcpListener l, string json)
        {
            // The incoming header is four bytes; bytes 2 and 3 hold the body length big-endian,
            // e.g. 0x00 0x14 means 20 bytes.
            using (var c = await l.AcceptTcpClientAsync())
            {
                var ns = c.GetStream();
                var head = await Read(ns, 4);
                var body = await Read(ns, (head[2] << 8) | head[3]);
                // The reply body is the 0x06 type byte, the UTF-8 JSON, then a NUL terminator.
                var reply = new List<byte> { 0x06 };
                reply.AddRange(Encoding.UTF8.GetBytes(json));
                reply.Add(0);
                // The packet header puts the reply length big-endian into its last two bytes.
                var pkt = new List<byte> { 0x00, 0x83, (byte)(reply.Count >> 8), (byte)reply.Count };
                pkt.AddRange(reply);
                await ns.WriteAsync(pkt.ToArray(), 0, pkt.Count);
                // The result skips the first five body bytes and the final byte, which leaves only
                // the query text.
                return head[0] + "," + head[1] + ":" + Encoding.ASCII.GetString(body, 5, body.Length - 6);
            }
        }

        static async Task<byte[]> Read(NetworkStream ns, int n)
        {
            var b = new byte[n];
            // ReadAsync may return fewer bytes than asked, so the loop keeps reading; a zero read
            // means the peer closed early.
            for (int got = 0, r; got < n; got += r)
                if ((r = await ns.ReadAsync(b, got, n - got)) == 0) throw new EndOfStreamException();
            return b;
        }

        [Fact]
        public async Task QueryReadsTheStatusReply()
        {
            // Port 0 lets the system pick a free port, read back from LocalEndpoint.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            try
            {
                int port = ((IPEndPoint)l.LocalEndpoint).Port;
                var served = AnswerOnce(l, @"{""players"":12,""max_players"":40,""status"":""Round 3""}");
                var st = await ServerStatus.Query(new ServerEntry { Address = "byond://127.0.0.1:" + port });

                // This bounds the wait to five seconds, so a query that never arrives fails the
                // test instead of hanging it.
                Assert.Same(served, await Task.WhenAny(served, Task.Delay(5000)));
                Assert.Equal("0,131:?launcher_status", await served);
                Assert.True(st.Online);
                Assert.InRange(st.PingMs, 0, 2500);
                Assert.Equal(12, st.Players);
                Assert.Equal(40, st.MaxPlayers);
                Assert.Equal("Round 3", st.Status);
            }
            finally { l.Stop(); }
        }

        [Fact]
        public async Task UnreachableOrPortlessServersAreOffline()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            // Stopping the listener leaves a known-free port, so the connect is refused.
            l.Stop();

            var closed = await ServerStatus.Query(new ServerEntry { Address = "127.0.0.1:" + port });
            Assert.False(closed.Online);
            // -1 marks the player count as unknown.
            Assert.Equal(-1, closed.Players);

            var portless = await ServerStatus.Query(new ServerEntry { Address = "127.0.0.1" });
            Assert.False(portless.Online);
            Assert.Equal(-1, portless.PingMs);
        }

        [Fact]
        public void CardTextFollowsTheStatus()
        {
            // cap is the entry's configured maximum; reported is the maximum in the server's own
            // reply.
            ServerVM Card(int cap, bool online, int players, int reported = 0) => new ServerVM
            {
                Entry = new ServerEntry { Name = "Main", Region = "EU", MaxPlayers = cap },
                Status = new ServerStatus { Online = online, Players = players, PingMs = 30, MaxPlayers = reported },
            };

            var offline = Card(0, false, -1);
            Assert.Equal("Offline", offline.StatusText);
            // Offline cards show only the region; online cards add the ping, as in "EU · 30 ms".
            Assert.Equal("EU", offline.PingText);
            Assert.Equal("Online", Card(40, true, -1).StatusText);
            Assert.Equal("EU · 30 ms", Card(40, true, -1).PingText);
            Assert.Equal("12 / 40", Card(40, true, 12).StatusText);
            // With no configured cap, the reported 64 is used.
            Assert.Equal("12 / 64", Card(0, true, 12, 64).StatusText);
            // With no cap either way, only the count is shown, singular for one.
            Assert.Equal("3 players", Card(0, true, 3).StatusText);
            Assert.Equal("1 player", Card(0, true, 1).StatusText);

            // The configured cap of 50 wins over the reported 64, so 50 players is full.
            var full = Card(50, true, 50, 64);
            Assert.True(full.Full);
            Assert.Equal("Full", full.StatusText);
            Assert.False(Card(0, true, 500).Full);
        }
    }
}
