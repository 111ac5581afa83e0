/*
 * Probes a game server over TCP: it measures connect time as ping, sends a topic query, and parses
 * the JSON reply into a player count, status text and reported cap. Every failure ends quietly
 * with whatever has been filled in so far, so callers always get an object back.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace LanteTix
{
    class ServerStatus
    {
        public bool Online;
        /// <summary>
        /// -1 means unknown. ServerVM shows "Online" without a count while Players stays -1.
        /// </summary>
        public int Players = -1, PingMs = -1, MaxPlayers;
        public string Status = "";

        /// <summary>Sends the "?launcher_status" topic query over a raw BYOND TCP
        /// connection and reads back the JSON status reply.</summary>
        public static async Task<ServerStatus> Query(ServerEntry s, int timeoutMs = 2500)
        {
            var st = new ServerStatus();
            // An entry with no host or with port 0 is reported offline without any connection
            // attempt.
            if (string.IsNullOrEmpty(s.Host) || s.Port <= 0) return st;
            try
            {
                using (var tcp = new TcpClient())
                {
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    var connect = tcp.ConnectAsync(s.Host, s.Port);
                    // A connect that outlasts timeoutMs or fails leaves Online false.
                    if (await Task.WhenAny(connect, Task.Delay(timeoutMs)) != connect || connect.IsFaulted)
                        return st;
                    st.PingMs = (int)sw.ElapsedMilliseconds;
                    // Online is set on connect alone, so a server that accepts the socket but
                    // never answers the query still shows as online with unknown players.
                    st.Online = true;

                    var ns = tcp.GetStream();
                    var qb = Encoding.ASCII.GetBytes("?launcher_status");
                    var pkt = new List<byte> { 0x00, 0x83 };   // topic packet type
                    // Worked size: the 16-byte query plus 5 padding bytes and the trailing zero
                    // gives 22, which is written big-endian as 0x00 0x16 after the two type bytes.
                    int len = qb.Length + 6;
                    pkt.Add((byte)(len >> 8)); pkt.Add((byte)(len & 0xFF));
                    pkt.AddRange(new byte[5]);
                    pkt.AddRange(qb);
                    pkt.Add(0);
                    await ns.WriteAsync(pkt.ToArray(), 0, pkt.Count);

                    // reply: 4-byte header carrying the body size, then the body,
                    // whose first byte is the reply type (0x06 = text)
                    var head = new byte[4];
                    if (!await ReadExact(ns, head, timeoutMs)) return st;
                    // The body size is big-endian in the last two header bytes. A body of one byte
                    // or less carries no text and is rejected.
                    int bodyLen = (head[2] << 8) | head[3];
                    if (bodyLen <= 1 || bodyLen > 65535) return st;
                    var body = new byte[bodyLen];
                    if (!await ReadExact(ns, body, timeoutMs)) return st;
                    if (body[0] != 0x06) return st;
                    var text = Encoding.UTF8.GetString(body, 1, bodyLen - 1).TrimEnd('\0');
                    var o = Json.Parse(text);
                    st.Players = (int)Json.Num(o, "players", -1);
                    st.Status = Json.Str(o, "status");
                    st.MaxPlayers = (int)Json.Num(o, "max_players");
                }
            }
            catch { }
            return st;
        }

        /// <summary>
        /// Fills buf completely across partial reads. Returns false if the stream closes or the
        /// data does not arrive within timeoutMs.
        /// </summary>
        static async Task<bool> ReadExact(NetworkStream ns, byte[] buf, int timeoutMs)
        {
            int got = 0;
            using (var cts = new System.Threading.CancellationTokenSource(timeoutMs))
            {
                while (got < buf.Length)
                {
                    var r = ns.ReadAsync(buf, got, buf.Length - got, cts.Token);
                    if (await Task.WhenAny(r, Task.Delay(timeoutMs)) != r) return false;
                    int n = await r;
                    if (n <= 0) return false;
                    got += n;
                }
            }
            return true;
        }
    }
}
