/*
 * Drives a CNetMonitor against a Stubs.GameServer over loopback, with a fresh pair made for every
 * test. The constructor routes each received packet into packs through onReceivePack and then
 * calls onInit. Packets land in that list only while Await pumps onUpdate, so every check on
 * arrival goes through Await. Dispose puts back the static Application fields that tests change,
 * then releases the monitor and stops the server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using CNet;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class NetTests : IDisposable
    {
        /// <summary>
        /// Tests read the listening port back through server.Port and never hard-code one.
        /// </summary>
        readonly Stubs.GameServer server = new Stubs.GameServer(0);
        readonly CNetMonitor net = new GameObject("Net").AddComponent<CNetMonitor>();
        /// <summary>
        /// Holds (type, packet) pairs in arrival order. Await takes out the first match, so two MSG
        /// packets come out in the order they were sent.
        /// </summary>
        readonly List<KeyValuePair<int, CDataPackage>> packs = new List<KeyValuePair<int, CDataPackage>>();

        public NetTests()
        {
            net.onReceivePack = (type, pack) => packs.Add(new KeyValuePair<int, CDataPackage>(type, pack));
            net.onInit();
        }

        public void Dispose()
        {
            // Application fields are static and shared by every test, so the NotReachable and
            // OSXPlayer settings made by tests must be undone here.
            Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
            Application.platform = RuntimePlatform.WindowsEditor;
            net.Release();
            server.Stop();
        }

        /// <summary>
        /// Runs onUpdate each frame until a packet of the type comes, and takes it; null when none
        /// comes within the time.
        /// </summary>
        CDataPackage Await(int type, int ms = 5000)
        {
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < ms)
            {
                net.onUpdate();
                // Packets of other types stay in the list for a later Await.
                int found = packs.FindIndex(p => p.Key == type);
                if (found >= 0)
                {
                    CDataPackage pack = packs[found].Value;
                    packs.RemoveAt(found);
                    return pack;
                }
                // The deadline is checked only at the top of the loop, so a wait can overrun by
                // about one poll.
                Thread.Sleep(10);
            }
            return null;
        }

        CDataPackage Connect()
        {
            Assert.True(net.AddSocketConnect("127.0.0.1", server.Port));
            return Await(CONNECT_TYPE.ING);
        }

        /// <summary>
        /// Reads the first two bytes of a state packet as a ushort, in the machine's byte order.
        /// </summary>
        static ushort State(CDataPackage pack) => BitConverter.ToUInt16(pack.ToBytes(), 0);

        [Fact]
        public void PacketsGoToTheServerAndBack()
        {
            Assert.Equal(CONNECT_STATE.CON_SUCC, State(Connect()));
            Assert.Equal(server.Port, net.GetSocketByAddr("127.0.0.1", server.Port).port);
            // A second connect to an address that is already connected is expected to return
            // false.
            Assert.False(net.AddSocketConnect("127.0.0.1", server.Port));

            var body = new CByteBuffer();
            body.WriteString("hello");
            body.WriteInt(-7);
            body.WriteShort(3);
            // The same buffer goes out under two ids. Each reply must carry its id in servantname
            // and the unchanged body.
            net.SendMessage(1234, body);
            net.SendMessage(1235, body);

            CDataPackage first = Await(CONNECT_TYPE.MSG);
            CDataPackage second = Await(CONNECT_TYPE.MSG);
            Assert.Equal(1234u, first.servantname);
            Assert.Equal(body.ToBytes(), first.ToBytes());
            Assert.Equal(1235u, second.servantname);
            Assert.Equal(body.ToBytes(), second.ToBytes());

            // A Mac player connects and sends as the others do.
            net.ClearSocketConnect();
            Application.platform = RuntimePlatform.OSXPlayer;
            Assert.Equal(CONNECT_STATE.CON_SUCC, State(Connect()));
            net.SendMessage(1236, body);
            Assert.Equal(1236u, Await(CONNECT_TYPE.MSG).servantname);
        }

        [Fact]
        public void ClosingAndClearingSocketsEndTheirConnections()
        {
            Connect();
            Assert.True(net.CloseSocketByAddr("127.0.0.1", server.Port));
            Assert.Null(net.GetSocketByAddr("127.0.0.1", server.Port));
            Assert.False(net.CloseSocketByAddr("127.0.0.1", server.Port));

            Connect();
            net.ClearSocketConnect();
            // A LOSE packet holds a ushort state, then a length-prefixed BinaryReader string for
            // the host, then an Int32 port.
            var lose = new BinaryReader(new MemoryStream(Await(CONNECT_TYPE.LOSE).ToBytes()));
            Assert.Equal(CONNECT_STATE.LOSE_DIS, lose.ReadUInt16());
            Assert.Equal("127.0.0.1", lose.ReadString());
            Assert.Equal(server.Port, lose.ReadInt32());

            Connect();
            // Dropping reachability alone must raise LOSE and remove the socket.
            Application.internetReachability = NetworkReachability.NotReachable;
            Assert.NotNull(Await(CONNECT_TYPE.LOSE));
            Assert.Null(net.GetSocketByAddr("127.0.0.1", server.Port));

            // Reads the private m_thread by reflection to check that Release lets it end within
            // two seconds.
            var thread = (Thread)typeof(CNetMonitor).GetField("m_thread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(net);
            net.Release();
            Assert.True(thread.Join(2000));
        }

        [Fact]
        public void AConnectThatNobodyAnswersTimesOut()
        {
            int port = Scene.FreePort();

            Assert.True(net.AddSocketConnect("127.0.0.1", port));
            // With nothing listening, the first ING packet still reports CON_SUCC. CON_TIMEOUT
            // follows within 15 seconds, then LOSE.
            Assert.Equal(CONNECT_STATE.CON_SUCC, State(Await(CONNECT_TYPE.ING)));

            Assert.Equal(CONNECT_STATE.CON_TIMEOUT, State(Await(CONNECT_TYPE.ING, 15000)));
            Assert.NotNull(Await(CONNECT_TYPE.LOSE));
        }

        [Fact]
        public void HeartBeatsGoOutEveryIntervalUntilDisabled()
        {
            Connect();
            net.EnableHeartBeatsTimer(true);

            // Allows 2000 ms beyond one interval. A heartbeat is a message to 10099 with an empty
            // body.
            CDataPackage beat = Await(CONNECT_TYPE.MSG, CNetMonitor.HEART_INTERVAL + 2000);
            Assert.Equal(10099u, beat.servantname);
            Assert.Empty(beat.ToBytes());

            net.EnableHeartBeatsTimer(false);
            Assert.Null(Await(CONNECT_TYPE.MSG, CNetMonitor.HEART_INTERVAL + 1000));
        }

        [Fact]
        public void CheckNetWorkVersionResolvesAHostName()
        {
            // Expects the form "address&&family", which for localhost can be either the IPv4 or
            // the IPv6 loopback.
            Assert.Matches(new Regex(@"^(127\.0\.0\.1&&ipv4|::1&&ipv6)$"), CNetMonitor.CheckNetWorkVersion("localhost"));
        }
    }
}
