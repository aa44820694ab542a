// Stand-in for the 2D laser area scanner, which is a device and is not part of this repository.
// It plays the scanner's side of the protocol on 127.0.0.1 so the configuration console can be
// run and tested without hardware: it keeps what is saved, returns it on load, and sends scans of
// a simulated room with a moving object.
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SensorStub
{
    /// <summary>
    /// Every message starts with a 4-byte header: command, sensor number, payload length in bytes
    /// (big-endian). Values are big-endian int32 at the offsets the console writes them. A scan
    /// frame has the mode as its command (0x01 use, 0x02 config), then 541 little-endian 16-bit
    /// distances in mm, then one status byte (1 = the object stands inside a saved zone).
    /// </summary>
    public sealed class SensorStub : IDisposable
    {
        const byte USE_MODE = 0x01, CONFIG_MODE = 0x02, LEFT_INSTALL = 0x03, RIGHT_INSTALL = 0x04;
        const byte DEGREE_SAVE = 0x05, DEGREE_LOAD = 0x06, BACKGROUND_SAVE = 0x07, BACKGROUND_LOAD = 0x08;
        const byte ZONE_SAVE = 0x09, ZONE_LOAD = 0x0A, DETECT_OBJ_SAVE = 0x0B, DETECT_OBJ_LOAD = 0x0C;
        const byte IP_SEND = 0x0D, REBOOT = 0x0F, FRAME_SAVE = 0x10, FRAME_LOAD = 0x11;
        const byte MAINTAIN_TIME_SAVE = 0x12, MAINTAIN_TIME_LOAD = 0x13;

        const int Beams = 541;
        const double TotalAngle = 270.0;
        const int FramePeriodMs = 66;
        // The room around the sensor, in mm, and the moving object.
        const double RoomMinX = -300, RoomMaxX = 6000, RoomMinY = -300, RoomMaxY = 4000;
        const double ObjectRadius = 200, MaxRange = 30000;

        readonly TcpListener listener;
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly object state = new object();
        readonly int[] zones = new int[16];
        ushort[] background = new ushort[Beams];
        int degreeWhole, degreeThousandths, frameValue = 200, maintainTime;
        byte detectMin = 20, detectMax = 200;
        bool configMode;
        volatile bool running;

        public SensorStub(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>The last network settings received: IP, mask and gateway, four octets each.</summary>
        public byte[] NetworkSettings { get; private set; }

        public void Start()
        {
            listener.Start();
            running = true;
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            running = false;
            listener.Stop();
        }

        void AcceptLoop()
        {
            while (running)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                var sender = new Thread(() => SendScans(client, stream)) { IsBackground = true };
                sender.Start();
                try
                {
                    byte[] header = new byte[4];
                    while (running)
                    {
                        stream.ReadExactly(header, 0, 4);
                        byte[] msg = new byte[4 + ((header[2] << 8) | header[3])];
                        Array.Copy(header, msg, 4);
                        stream.ReadExactly(msg, 4, msg.Length - 4);
                        if (!Handle(msg, stream))
                            break;
                    }
                }
                catch (Exception) { }
                client.Close();
            }
        }

        void SendScans(TcpClient client, NetworkStream stream)
        {
            try
            {
                while (running && client.Connected)
                {
                    SendScan(stream);
                    Thread.Sleep(FramePeriodMs);
                }
            }
            catch (Exception) { }
        }

        /// <summary>Handles one message; false closes the connection.</summary>
        bool Handle(byte[] msg, NetworkStream stream)
        {
            byte[] reply = new byte[24];
            reply[0] = msg[0];
            reply[1] = msg[1];
            reply[3] = 20;
            lock (state)
            {
                switch (msg[0])
                {
                    case USE_MODE:
                        configMode = false;
                        return true;
                    case CONFIG_MODE:
                        configMode = true;
                        break;
                    case LEFT_INSTALL:
                    case RIGHT_INSTALL:
                        Console.WriteLine(msg[0] == LEFT_INSTALL ? "install: left" : "install: right");
                        return true;
                    case DEGREE_SAVE:
                        degreeWhole = ReadInt(msg, 4);
                        degreeThousandths = ReadInt(msg, 8);
                        return true;
                    case DEGREE_LOAD:
                        WriteInt(reply, 4, degreeWhole);
                        WriteInt(reply, 8, degreeThousandths);
                        break;
                    case DETECT_OBJ_SAVE:
                        detectMin = msg[4];
                        detectMax = msg[5];
                        return true;
                    case DETECT_OBJ_LOAD:
                        reply[4] = detectMin;
                        reply[5] = detectMax;
                        break;
                    case FRAME_SAVE:
                        frameValue = ReadInt(msg, 4);
                        return true;
                    case FRAME_LOAD:
                        WriteInt(reply, 4, frameValue);
                        break;
                    case MAINTAIN_TIME_SAVE:
                        maintainTime = ReadInt(msg, 4);
                        return true;
                    case MAINTAIN_TIME_LOAD:
                        WriteInt(reply, 4, maintainTime);
                        break;
                    case ZONE_SAVE:
                    case ZONE_LOAD:
                        int zone = msg[20];
                        if (zone > 3)
                            return true;
                        for (int i = 0; i < 4; i++)
                        {
                            if (msg[0] == ZONE_SAVE)
                                zones[zone * 4 + i] = ReadInt(msg, 4 + i * 4);
                            else
                                WriteInt(reply, 4 + i * 4, zones[zone * 4 + i]);
                        }
                        if (msg[0] == ZONE_SAVE)
                            return true;
                        reply[20] = (byte)zone;
                        break;
                    case BACKGROUND_SAVE:
                        background = Scan(out _);
                        reply = ScanMessage(BACKGROUND_SAVE, background, null);
                        break;
                    case BACKGROUND_LOAD:
                        reply = ScanMessage(BACKGROUND_LOAD, background, null);
                        break;
                    case IP_SEND:
                        NetworkSettings = msg[4..16];
                        Console.WriteLine("network settings: ip {0}, mask {1}, gateway {2}",
                            string.Join(".", msg[4..8]), string.Join(".", msg[8..12]), string.Join(".", msg[12..16]));
                        return true;
                    case REBOOT:
                        Console.WriteLine("reboot: closing the connection");
                        return false;
                    default:
                        Console.WriteLine("unknown command 0x{0:X2}", msg[0]);
                        return true;
                }
            }

            if (msg[0] == CONFIG_MODE)
                SendScan(stream);
            else
                Write(stream, reply);
            return true;
        }

        void SendScan(NetworkStream stream)
        {
            byte[] frame;
            lock (state)
            {
                ushort[] scan = Scan(out bool detected);
                frame = ScanMessage(configMode ? CONFIG_MODE : USE_MODE, scan, detected);
            }
            Write(stream, frame);
        }

        static byte[] ScanMessage(byte command, ushort[] scan, bool? detected)
        {
            int payload = Beams * 2 + (detected.HasValue ? 1 : 0);
            byte[] frame = new byte[4 + payload];
            frame[0] = command;
            frame[2] = (byte)(payload >> 8);
            frame[3] = (byte)payload;
            for (int i = 0; i < Beams; i++)
            {
                frame[4 + i * 2] = (byte)scan[i];
                frame[5 + i * 2] = (byte)(scan[i] >> 8);
            }
            if (detected == true)
                frame[frame.Length - 1] = 1;
            return frame;
        }

        static void Write(NetworkStream stream, byte[] data)
        {
            lock (stream)
                stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// One scan of the room: beam i looks along 270 - i * 0.5 degrees, x = cos * r, y = sin * r.
        /// The object walks to and fro along y = 2000 mm.
        /// </summary>
        ushort[] Scan(out bool detected)
        {
            double t = clock.Elapsed.TotalSeconds;
            double objectX = 3000 + 2000 * Math.Sin(t * 0.6), objectY = 2000;
            detected = false;
            for (int zone = 0; zone < 16; zone += 4)
            {
                if (zones[zone + 2] > zones[zone] && zones[zone + 3] > zones[zone + 1]
                    && objectX >= zones[zone] && objectX <= zones[zone + 2]
                    && objectY >= zones[zone + 1] && objectY <= zones[zone + 3])
                    detected = true;
            }

            ushort[] scan = new ushort[Beams];
            for (int i = 0; i < Beams; i++)
            {
                double angle = (TotalAngle - TotalAngle / (Beams - 1) * i) * Math.PI / 180.0;
                double dx = Math.Cos(angle), dy = Math.Sin(angle);
                double r = Math.Min(WallDistance(dx, RoomMinX, RoomMaxX), WallDistance(dy, RoomMinY, RoomMaxY));
                // The ray meets the object's circle where |t*d - c| = radius.
                double along = dx * objectX + dy * objectY;
                double miss = objectX * objectX + objectY * objectY - along * along;
                if (along > 0 && miss < ObjectRadius * ObjectRadius)
                    r = Math.Min(r, along - Math.Sqrt(ObjectRadius * ObjectRadius - miss));
                scan[i] = r > MaxRange ? (ushort)0 : (ushort)Math.Round(r);
            }
            return scan;
        }

        static double WallDistance(double direction, double min, double max)
        {
            if (Math.Abs(direction) < 1e-9)
                return double.PositiveInfinity;
            return (direction > 0 ? max : min) / direction;
        }

        static int ReadInt(byte[] msg, int at)
        {
            return (msg[at] << 24) | (msg[at + 1] << 16) | (msg[at + 2] << 8) | msg[at + 3];
        }

        static void WriteInt(byte[] msg, int at, int value)
        {
            msg[at] = (byte)(value >> 24);
            msg[at + 1] = (byte)(value >> 16);
            msg[at + 2] = (byte)(value >> 8);
            msg[at + 3] = (byte)value;
        }
    }
}
