/*
 * Drives MainModel over real loopback TCP, in most tests against a SensorStub that each test
 * instance starts and whose Port it reads after Start. The tests cover connecting and cancelling,
 * saving and loading settings, capturing the background, decoding live scans, status that follows
 * the zones, network settings and malformed replies. Dispose disconnects the model first and then
 * disposes the SensorStub. Test parallelization is turned off, because Data_Filter keeps its
 * decoded samples in static state and two tests decoding at once would see each other's frames.
 * Replies are handled by the model as they arrive, so the tests poll with WaitFor instead of
 * reading results directly.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GUI.Model;
using GUI.ViewModel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GUI.Tests
{
    /// <summary>
    /// The model as the program drives it, against the scanner stand-in started in-process.
    /// </summary>
    public sealed class MainModelTests : IDisposable
    {
        private readonly SensorStub.SensorStub stub = new SensorStub.SensorStub(0);
        private readonly MainModel model = new MainModel(null);

        public MainModelTests()
        {
            stub.Start();
            model.port = stub.Port;
        }

        public void Dispose()
        {
            model.Disconnect_Board();
            stub.Dispose();
        }

        /// <summary>
        /// Polls every 10 ms for up to 5 s and fails with "timed out" after that. A condition that
        /// is already true returns without sleeping.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(5);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Make_Header picks the buffer and its length for the command. fill then writes the
        /// payload, which the callers place from offset 4 on.
        /// </summary>
        private void Send(byte command, Action<byte[]> fill = null)
        {
            model.Make_Header(command, out byte[] msg);
            fill?.Invoke(msg);
            model.Send_MSG(msg);
        }

        private void Connect()
        {
            // Connect_Board returns a task of bool, and Result blocks until the attempt ends.
            Assert.True(model.Connect_Board().Result);
        }

        [Fact]
        public void ConnectsDisconnectsAndReportsARefusedConnect()
        {
            Connect();
            // Waits for the status colour #2B3457 before disconnecting.
            WaitFor(() => model.Heart_BIT == "#2B3457");
            model.Disconnect_Board();

            // With the SensorStub gone nothing listens on the port, so the connect is refused and
            // Connect_Board yields false.
            stub.Dispose();
            Assert.False(model.Connect_Board().Result);
        }

        [Fact]
        public void ACancelledConnectEndsAtOnceWithFalse()
        {
            // A listener whose backlog is full leaves further connects waiting.
            using var scanner = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            scanner.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            scanner.Listen(0);
            model.port = ((IPEndPoint)scanner.LocalEndPoint).Port;
            var waiting = new System.Collections.Generic.List<TcpClient>();
            // Accept is never called, so these four connects sit in the listener's zero-length
            // backlog and the model's connect has no room.
            for (int i = 0; i < 4; i++)
            {
                var filler = new TcpClient();
                filler.ConnectAsync(IPAddress.Loopback, model.port);
                waiting.Add(filler);
            }
            // Gives the filler connects time to queue before the model tries.
            Thread.Sleep(200);

            var connecting = model.Connect_Board();
            Thread.Sleep(300);
            // The attempt is still pending here, so the false that follows comes from cancelling
            // and not from a refusal.
            Assert.False(connecting.IsCompleted);
            model.CancelConnectionAttempt();

            // Wait returns true only if cancelling ends the task within one second.
            Assert.True(connecting.Wait(1000));
            Assert.False(connecting.Result);
            waiting.ForEach(filler => filler.Dispose());
        }

        [Fact]
        public void SavedSettingsComeBackOnLoad()
        {
            Connect();
            // Settings are sent only after the model has filled Background_Buffer from incoming
            // traffic.
            WaitFor(() => model.Background_Buffer != null);
            // Degree is sent as the two ints -12 and -345, which load back as INSTALL_DEGREE
            // -12.345, compared to nine decimal places.
            Send(MainViewModel.DEGREE_SAVE, msg => Data_Filter.Int_to_Byte(-12, -345, msg, 4));
            // Bytes 4 and 5 carry the detection minimum and maximum, and 255 checks that the top
            // byte value comes back as "255".
            Send(MainViewModel.DETECT_OBJ_SAVE, msg => { msg[4] = 10; msg[5] = 255; });
            Send(MainViewModel.FRAME_SAVE, msg => Data_Filter.Int_to_4Byte(350, msg, 4));
            Send(MainViewModel.MAINTAIN_TIME_SAVE, msg => Data_Filter.Int_to_4Byte(1500, msg, 4));
            // Left 100 and top 200 go at offset 4, right 3000 and bottom 2500 at offset 12, and
            // byte 20 is set to 1.
            Send(MainViewModel.ZONE_SAVE, msg =>
            {
                Data_Filter.Int_to_Byte(100, 200, msg, 4);
                Data_Filter.Int_to_Byte(3000, 2500, msg, 12);
                msg[20] = 1;
            });
            // Zeroing the second zone first means the values checked after the load can only have
            // come from the load.
            model.Zone_Left_2 = model.Zone_Top_2 = model.Zone_Right_2 = model.Zone_Bottom_2 = 0;

            model.RequestConfigDataLoadNow();

            // Two separate replies are waited on together, so the test does not depend on which
            // load lands first.
            WaitFor(() => model.Zone_Bottom_2 == 2500 && model.MAINTAIN_TIME == 1500);
            Assert.Equal(-12.345, model.INSTALL_DEGREE, 9);
            Assert.Equal("10", model.DETECT_OBJ_min);
            Assert.Equal("255", model.DETECT_OBJ_max);
            Assert.Equal(350, model.FRAME_VALUE);
            Assert.Equal(new[] { 100, 200, 3000 }, new[] { model.Zone_Left_2, model.Zone_Top_2, model.Zone_Right_2 });
        }

        [Fact]
        public void BackgroundSaveStoresTheCurrentScanThatLoadReturns()
        {
            Connect();
            WaitFor(() => model.Background_Buffer != null);
            Send(MainViewModel.BACKGROUND_SAVE);
            // Byte 0 of Background_Buffer holds the command of the reply that filled it, which
            // tells the save's reply apart from earlier ones.
            WaitFor(() => model.Background_Buffer[0] == MainViewModel.BACKGROUND_SAVE);
            byte[] saved = model.Background_Buffer;

            Send(MainViewModel.BACKGROUND_LOAD);

            WaitFor(() => model.Background_Buffer[0] == MainViewModel.BACKGROUND_LOAD);
            // Only bytes 4 onward are compared, since byte 0 differs between the save and load
            // replies.
            Assert.Equal(saved[4..], model.Background_Buffer[4..]);
            // The saved scan's last beam reads 6000, the wall distance the live frames show.
            Assert.Equal(6000, Data_Filter.ReadData(saved, MainModel.beam_value - 1));
        }

        [Fact]
        public void LiveFramesAreDecoded()
        {
            Connect();

            // The last beam looks along the room's x axis at the wall 6 m away.
            WaitFor(() => Data_Filter.get_Data(MainModel.beam_value - 1) == 6000);
        }

        [Fact]
        public void StatusFollowsTheZonesAndTheConfigModeStartsTheAutomaticLoad()
        {
            Connect();
            // A zone from (0, 1000) to (6000, 3000) is expected to move the status from #2B3457 to
            // #9B3457.
            Send(MainViewModel.ZONE_SAVE, msg =>
            {
                Data_Filter.Int_to_Byte(0, 1000, msg, 4);
                Data_Filter.Int_to_Byte(6000, 3000, msg, 12);
            });
            WaitFor(() => model.Heart_BIT == "#9B3457");

            Send(MainViewModel.FRAME_SAVE, msg => Data_Filter.Int_to_4Byte(123, msg, 4));
            // With FRAME_VALUE cleared, 123 can only appear once the automatic load has run.
            model.FRAME_VALUE = 0;
            // The request is armed before CONFIG_MODE is sent, so the config-mode reply is what
            // starts the load.
            model.RequestAutoLoadAfterConfigFrame();
            Send(MainViewModel.CONFIG_MODE);

            WaitFor(() => model.Heart_BIT == "Yellow" && model.FRAME_VALUE == 123);
        }

        [Fact]
        public void NetworkSettingsReachTheScanner()
        {
            Connect();
            // The twelve bytes are compared whole with what the SensorStub records.
            byte[] settings = { 192, 168, 1, 20, 255, 255, 255, 0, 192, 168, 1, 1 };

            model.Changed_Net_Info(settings);

            WaitFor(() => stub.NetworkSettings != null);
            Assert.Equal(settings, stub.NetworkSettings);
        }

        [Fact]
        public void UnaskedUnknownAndShortFramesDoNotBreakTheLink()
        {
            // A bare listener takes the SensorStub's place, so the test can write raw replies
            // itself.
            stub.Dispose();
            var scanner = new TcpListener(IPAddress.Loopback, 0);
            scanner.Start();
            model.port = ((IPEndPoint)scanner.LocalEndpoint).Port;
            // The toggle value "2" is the sensor number that the request carries in byte 1.
            Assert.Equal("2", model.Get_board_toggle_value());
            var connecting = model.Connect_Board();
            using TcpClient client = scanner.AcceptTcpClient();
            Assert.True(connecting.Result);
            NetworkStream stream = client.GetStream();

            // The model asks for its settings at once, with the sensor number in each header.
            byte[] request = new byte[MainModel.MessageLength];
            // ReadExactly blocks until a whole MessageLength request has arrived.
            stream.ReadExactly(request);
            Assert.Equal(MainViewModel.DEGREE_LOAD, request[0]);
            Assert.Equal(2, request[1]);

            // One FRAME_LOAD was asked for, so a second reply is not taken.
            double degree = model.INSTALL_DEGREE;
            // Byte 3 is the payload length: 20 here for a 24-byte reply, and 3, 2 and 4 in the
            // replies below, each matching the bytes that follow its header.
            byte[] asked = new byte[24];
            asked[0] = MainViewModel.FRAME_LOAD;
            asked[3] = 20;
            Data_Filter.Int_to_4Byte(5, asked, 4);
            // The clone keeps the header and changes only the value to 999, so the two replies
            // differ only in payload.
            byte[] unasked = (byte[])asked.Clone();
            Data_Filter.Int_to_4Byte(999, unasked, 4);
            // 0x7E is an unrecognised command, and its length 3 covers the three bytes after it,
            // so the stream stays aligned.
            byte[] unknown = { 0x7E, 1, 0, 3, 9, 9, 9 };
            // Two payload bytes cannot hold the degree's two ints, and INSTALL_DEGREE staying
            // unchanged shows the reply is dropped.
            byte[] shortReply = { MainViewModel.DEGREE_LOAD, 1, 0, 2, 0, 5 };
            // A USE_MODE scan with two little-endian samples, 0x10 and 0x20.
            byte[] shortScan = { MainViewModel.USE_MODE, 1, 0, 4, 0x10, 0, 0x20, 0 };
            stream.Write(asked);
            stream.Write(unasked);
            stream.Write(unknown);
            stream.Write(shortReply);
            stream.Write(shortScan);

            // The stream is ordered, so once the last write's second sample shows, every earlier
            // reply has been read.
            WaitFor(() => Data_Filter.get_Data(1) == 0x20);
            Assert.Equal(0x10, Data_Filter.get_Data(0));
            // Beam 2 reads 0 because the short scan held only two samples.
            Assert.Equal(0, Data_Filter.get_Data(2));
            Assert.Equal(5, model.FRAME_VALUE);
            Assert.Equal(degree, model.INSTALL_DEGREE);
            scanner.Stop();
        }
    }
}
