using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GUI.View;
using GUI.ViewModel;
using Point = System.Windows.Point;

namespace GUI.Model
{
    /// <summary>
    /// The program's link to the scanner. Every message, both ways, starts with a 4-byte header:
    /// the command byte, the sensor number, and the payload length in bytes (big-endian). A scan
    /// frame carries the scanner's mode (USE_MODE or CONFIG_MODE) as its command, then
    /// beam_value little-endian distances in mm, then one status byte (1 = object in a zone).
    /// Calls into WPF (the view model, the window, the dispatcher) run only when a view model is
    /// given, so the link itself runs without WPF.
    /// </summary>
    internal class MainModel
    {
        public static int beam_value = 541;
        public static double Total_Angle = 270;

        /// <summary>Header plus payload; ZONE_SAVE writes its zone index at byte 20.</summary>
        public const int MessageLength = 24;
        private const int SensorCount = 2;
        private const int ConnectTimeoutMs = 5000;
        private const int SilentLinkMs = 2000;

        // Shared by the window's model and the view model's model.
        private static readonly int[] zones = new int[16];
        private static double scaleFactor = 0.1;
        private static string install_Postion = InstallPositionHelper.TopLeft;
        private static double install_Degree;

        private readonly MainViewModel viewModel;
        private MainWindow window;
        private readonly object sendLock = new object();
        private readonly int[] pending = new int[256];
        private Task sendChain = Task.CompletedTask;
        private TcpClient client;
        private NetworkStream stream;
        private CancellationTokenSource connectCancel;
        private volatile bool connectCancelledByUser;
        private Timer statusTimer;
        private int session;
        private int sensorNumber = 1;
        private volatile bool autoLoadArmed;
        private int frameCount;
        private long lastFrameTicks;
        private long lastRateTicks;

        public MainModel(MainViewModel viewModel)
        {
            this.viewModel = viewModel;
            if (viewModel != null)
                CaptureWindow();
        }

        private void CaptureWindow()
        {
            window = Application.Current?.MainWindow as MainWindow;
        }

        public string ip_1 { get; set; } = "127";
        public string ip_2 { get; set; } = "0";
        public string ip_3 { get; set; } = "0";
        public string ip_4 { get; set; } = "1";
        public int port { get; set; } = 5000;

        public string change_ip_1 { get; set; } = "";
        public string change_ip_2 { get; set; } = "";
        public string change_ip_3 { get; set; } = "";
        public string change_ip_4 { get; set; } = "";
        public string change_Mask_1 { get; set; } = "";
        public string change_Mask_2 { get; set; } = "";
        public string change_Mask_3 { get; set; } = "";
        public string change_Mask_4 { get; set; } = "";
        public string change_Gate_1 { get; set; } = "";
        public string change_Gate_2 { get; set; } = "";
        public string change_Gate_3 { get; set; } = "";
        public string change_Gate_4 { get; set; } = "";

        public bool Mode { get; set; }
        public string DETECT_OBJ_min { get; set; } = "20";
        public string DETECT_OBJ_max { get; set; } = "200";
        public int FRAME_VALUE { get; set; } = 200;
        public int MAINTAIN_TIME { get; set; }
        public string Heart_BIT { get; set; } = "Transparent";
        /// <summary>The saved background the scanner last returned.</summary>
        public byte[] Background_Buffer { get; private set; }

        public double INSTALL_DEGREE { get => install_Degree; set => install_Degree = value; }
        public string Install_Postion { get => install_Postion; set => install_Postion = value; }
        /// <summary>Pixels per mm in the live view.</summary>
        public double ScaleFactor { get => scaleFactor; set => scaleFactor = value; }

        public int Zone_Left { get => zones[0]; set => zones[0] = value; }
        public int Zone_Top { get => zones[1]; set => zones[1] = value; }
        public int Zone_Right { get => zones[2]; set => zones[2] = value; }
        public int Zone_Bottom { get => zones[3]; set => zones[3] = value; }
        public int Zone_Left_2 { get => zones[4]; set => zones[4] = value; }
        public int Zone_Top_2 { get => zones[5]; set => zones[5] = value; }
        public int Zone_Right_2 { get => zones[6]; set => zones[6] = value; }
        public int Zone_Bottom_2 { get => zones[7]; set => zones[7] = value; }
        public int Zone_Left_3 { get => zones[8]; set => zones[8] = value; }
        public int Zone_Top_3 { get => zones[9]; set => zones[9] = value; }
        public int Zone_Right_3 { get => zones[10]; set => zones[10] = value; }
        public int Zone_Bottom_3 { get => zones[11]; set => zones[11] = value; }
        public int Zone_Left_4 { get => zones[12]; set => zones[12] = value; }
        public int Zone_Top_4 { get => zones[13]; set => zones[13] = value; }
        public int Zone_Right_4 { get => zones[14]; set => zones[14] = value; }
        public int Zone_Bottom_4 { get => zones[15]; set => zones[15] = value; }

        public void Make_Header(byte command, out byte[] msg)
        {
            msg = new byte[MessageLength];
            msg[0] = command;
            msg[1] = (byte)sensorNumber;
            msg[2] = (MessageLength - 4) >> 8;
            msg[3] = (MessageLength - 4) & 0xFF;
        }

        public string Get_board_toggle_value()
        {
            sensorNumber = sensorNumber % SensorCount + 1;
            return sensorNumber.ToString();
        }

        /// <summary>
        /// Queues the message behind earlier ones and returns at once. Commands that the scanner
        /// answers are counted, so a reply that nobody asked for is ignored.
        /// </summary>
        public void Send_MSG(byte[] msg)
        {
            NetworkStream target = stream;
            if (target == null || msg == null)
                return;

            if (IsAnswered(msg[0]))
            {
                lock (pending) pending[msg[0]]++;
            }

            lock (sendLock)
            {
                sendChain = sendChain.ContinueWith(_ => target.Write(msg, 0, msg.Length), TaskScheduler.Default);
            }
        }

        private static bool IsAnswered(byte command)
        {
            switch (command)
            {
                case MainViewModel.DEGREE_LOAD:
                case MainViewModel.DETECT_OBJ_LOAD:
                case MainViewModel.FRAME_LOAD:
                case MainViewModel.MAINTAIN_TIME_LOAD:
                case MainViewModel.ZONE_LOAD:
                case MainViewModel.BACKGROUND_LOAD:
                case MainViewModel.BACKGROUND_SAVE:
                    return true;
                default:
                    return false;
            }
        }

        private bool TakePending(byte command)
        {
            lock (pending)
            {
                if (pending[command] == 0)
                    return false;
                pending[command]--;
                return true;
            }
        }

        private bool IsPending(byte command)
        {
            lock (pending) return pending[command] > 0;
        }

        public async Task<bool> Connect_Board()
        {
            CancellationTokenSource cancel = new CancellationTokenSource(ConnectTimeoutMs);
            connectCancel = cancel;
            connectCancelledByUser = false;
            TcpClient tcp = new TcpClient { NoDelay = true };
            try
            {
                await tcp.ConnectAsync(string.Join(".", ip_1, ip_2, ip_3, ip_4), port, cancel.Token);
            }
            catch (Exception ex)
            {
                tcp.Dispose();
                if (viewModel != null)
                    ReportConnectFailure(connectCancelledByUser ? null : ex is OperationCanceledException ? "응답이 없습니다." : ex.Message);
                return false;
            }
            finally
            {
                connectCancel = null;
            }

            int current = Interlocked.Increment(ref session);
            client = tcp;
            stream = tcp.GetStream();
            lock (sendLock) sendChain = Task.CompletedTask;
            lastFrameTicks = lastRateTicks = Environment.TickCount64;
            frameCount = 0;
            xy_table.Init_Sin_Cos_Table(INSTALL_DEGREE, Install_Postion);
            if (viewModel != null)
                StartStatus(current);

            NetworkStream link = stream;
            _ = Task.Run(() => ReceiveLoop(link, current));
            RequestConfigDataLoadNow();
            return true;
        }

        public void CancelConnectionAttempt()
        {
            connectCancelledByUser = true;
            connectCancel?.Cancel();
        }

        /// <summary>
        /// Closes the link without waiting for the receive side, which may be inside a
        /// Dispatcher.Invoke; the new session number keeps it from posting anything later.
        /// </summary>
        public void Disconnect_Board()
        {
            Interlocked.Increment(ref session);
            autoLoadArmed = false;
            statusTimer?.Dispose();
            statusTimer = null;
            TcpClient closing = client;
            client = null;
            stream = null;
            closing?.Close();
            lock (pending) Array.Clear(pending);
        }

        public void Changed_Net_Info(byte[] netInfo)
        {
            byte[] msg;
            Make_Header(MainViewModel.IP_SEND, out msg);
            Array.Copy(netInfo, 0, msg, 4, 12);
            Send_MSG(msg);
        }

        public void RequestAutoLoadAfterConfigFrame()
        {
            autoLoadArmed = true;
        }

        public void CancelAutoLoadAfterConfigFrame()
        {
            autoLoadArmed = false;
        }

        public void RequestConfigDataLoadNow()
        {
            if (stream == null)
                return;

            if (viewModel != null)
                Post(session, () => viewModel.BeginConfigDataLoad());

            byte[] msg;
            foreach (byte command in new[] { MainViewModel.DEGREE_LOAD, MainViewModel.DETECT_OBJ_LOAD, MainViewModel.FRAME_LOAD, MainViewModel.MAINTAIN_TIME_LOAD })
            {
                Make_Header(command, out msg);
                Send_MSG(msg);
            }

            // One ZONE_LOAD a zone, with the zone index where ZONE_SAVE puts it.
            for (byte zone = 0; zone < 4; zone++)
            {
                Make_Header(MainViewModel.ZONE_LOAD, out msg);
                msg[20] = zone;
                Send_MSG(msg);
            }

            Make_Header(MainViewModel.BACKGROUND_LOAD, out msg);
            Send_MSG(msg);
        }

        private void ReceiveLoop(NetworkStream link, int current)
        {
            try
            {
                byte[] header = new byte[4];
                while (current == session)
                {
                    link.ReadExactly(header, 0, 4);
                    byte[] frame = new byte[4 + ((header[2] << 8) | header[3])];
                    Array.Copy(header, frame, 4);
                    link.ReadExactly(frame, 4, frame.Length - 4);
                    if (current != session)
                        return;
                    HandleFrame(frame, current);
                }
            }
            catch (Exception)
            {
                // The link closed or broke; a short frame at its end is not decoded.
            }

            // The scanner closed or broke the link: the view model's own disconnect resets the
            // window, then the loss is reported. A user's 해제 has already moved the session on.
            if (current == session && viewModel != null)
                Post(current, () =>
                {
                    viewModel.IP_Connect_Command.Execute(null);
                    viewModel.Debug_Value = "장치와의 연결이 끊어졌습니다.";
                });
        }

        private void HandleFrame(byte[] frame, int current)
        {
            byte command = frame[0];
            if (command == MainViewModel.USE_MODE || command == MainViewModel.CONFIG_MODE)
            {
                HandleScanFrame(frame, current);
                return;
            }

            if (!IsAnswered(command))
            {
                Report(current, string.Format("알 수 없는 프레임입니다. (0x{0:X2})", command));
                return;
            }

            if (!TakePending(command))
            {
                Report(current, string.Format("요청하지 않은 응답을 무시했습니다. (0x{0:X2})", command));
                return;
            }

            if (frame.Length < RequiredLength(command))
            {
                Report(current, string.Format("짧은 응답을 무시했습니다. (0x{0:X2})", command));
                return;
            }

            int first, second;
            switch (command)
            {
                case MainViewModel.DEGREE_LOAD:
                    Data_Filter.Byte_to_Int(4, frame, out first, out second);
                    INSTALL_DEGREE = first + second / 1000.0;
                    xy_table.Init_Sin_Cos_Table(INSTALL_DEGREE, Install_Postion);
                    break;
                case MainViewModel.DETECT_OBJ_LOAD:
                    DETECT_OBJ_min = frame[4].ToString();
                    DETECT_OBJ_max = frame[5].ToString();
                    break;
                case MainViewModel.FRAME_LOAD:
                    Data_Filter.Byte_to_1Int(4, frame, out first);
                    FRAME_VALUE = first;
                    break;
                case MainViewModel.MAINTAIN_TIME_LOAD:
                    Data_Filter.Byte_to_1Int(4, frame, out first);
                    MAINTAIN_TIME = first;
                    break;
                case MainViewModel.ZONE_LOAD:
                    if (frame[20] > 3)
                    {
                        Report(current, "잘못된 영역 번호를 무시했습니다.");
                        return;
                    }
                    int zone = frame[20] * 4;
                    Data_Filter.Byte_to_Int(4, frame, out zones[zone], out zones[zone + 1]);
                    Data_Filter.Byte_to_Int(12, frame, out zones[zone + 2], out zones[zone + 3]);
                    break;
                default:
                    Background_Buffer = frame;
                    break;
            }

            if (viewModel != null)
                ShowLoaded(command, frame, current);
        }

        private static int RequiredLength(byte command)
        {
            switch (command)
            {
                case MainViewModel.DEGREE_LOAD:
                    return 12;
                case MainViewModel.DETECT_OBJ_LOAD:
                    return 6;
                case MainViewModel.FRAME_LOAD:
                case MainViewModel.MAINTAIN_TIME_LOAD:
                    return 8;
                case MainViewModel.ZONE_LOAD:
                    return 21;
                default:
                    return 4;
            }
        }

        private void HandleScanFrame(byte[] frame, int current)
        {
            Data_Filter.Make_Raw_to_Int(frame);
            Interlocked.Increment(ref frameCount);
            lastFrameTicks = Environment.TickCount64;

            // An odd payload ends with the status byte after the distances.
            bool detected = ((frame.Length - 4) & 1) == 1 && frame[frame.Length - 1] != 0;
            string heart = frame[0] == MainViewModel.CONFIG_MODE ? "Yellow" : detected ? "#9B3457" : "#2B3457";

            if (frame[0] == MainViewModel.CONFIG_MODE && autoLoadArmed)
            {
                autoLoadArmed = false;
                RequestConfigDataLoadNow();
            }

            if (viewModel == null)
                Heart_BIT = heart;
            else
                ShowScanFrame(frame, detected, heart, current);
        }

        // ---- Below: WPF, reached only when a view model is there. ----

        private void Post(int current, Action action)
        {
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (current == session)
                    action();
            }));
        }

        private void Report(int current, string message)
        {
            if (viewModel != null)
                Post(current, () => viewModel.Debug_Value = message);
        }

        private void ReportConnectFailure(string reason)
        {
            viewModel.ShowModalMessageBoxAsync(reason == null
                ? "연결 시도를 취소했습니다."
                : "장치에 연결하지 못했습니다. IP와 포트를 확인해 주세요.\n" + reason);
        }

        private void StartStatus(int current)
        {
            viewModel.IP_Connect_Value = "해제";
            statusTimer = new Timer(_ => CheckLink(current), null, 1000, 1000);
        }

        /// <summary>
        /// Once a second: the live frame rate, and whether the scanner has fallen silent.
        /// </summary>
        private void CheckLink(int current)
        {
            long now = Environment.TickCount64;
            double hz = Interlocked.Exchange(ref frameCount, 0) * 1000.0 / Math.Max(1, now - lastRateTicks);
            lastRateTicks = now;
            bool silent = now - lastFrameTicks > SilentLinkMs;
            Post(current, () =>
            {
                viewModel.LiveHz = hz;
                if (silent)
                    viewModel.IsCommunicationAbnormal = true;
            });
        }

        private void ShowScanFrame(byte[] frame, bool detected, string heart, int current)
        {
            window?.Make_Live_Info(frame);
            RedrawLiveFrame(frame);
            Post(current, () =>
            {
                viewModel.IsCommunicationAbnormal = false;
                viewModel.Set_Heart_BIT(heart);
                viewModel.IsObjectDetected = detected;
                viewModel.Debug_Value = detected ? "물체 감지" : "감지 대기";
            });
        }

        private void ShowLoaded(byte command, byte[] frame, int current)
        {
            Post(current, () =>
            {
                switch (command)
                {
                    case MainViewModel.DEGREE_LOAD:
                        viewModel.INSTALL_DEGREE = INSTALL_DEGREE;
                        viewModel.InstallDegreeConfigLoaded = true;
                        break;
                    case MainViewModel.DETECT_OBJ_LOAD:
                        viewModel.DETECT_OBJ_min = DETECT_OBJ_min;
                        viewModel.DETECT_OBJ_max = DETECT_OBJ_max;
                        viewModel.DetectObjectConfigLoaded = true;
                        break;
                    case MainViewModel.FRAME_LOAD:
                        viewModel.FRAME_VALUE = FRAME_VALUE;
                        viewModel.FrameConfigLoaded = true;
                        break;
                    case MainViewModel.MAINTAIN_TIME_LOAD:
                        viewModel.MAINTAIN_TIME = MAINTAIN_TIME;
                        viewModel.MaintainTimeConfigLoaded = true;
                        break;
                    case MainViewModel.ZONE_LOAD:
                        DrawZones();
                        if (!IsPending(MainViewModel.ZONE_LOAD))
                            viewModel.ZoneConfigLoaded = true;
                        break;
                    default:
                        window?.Make_Background_Info(frame);
                        window?.RenderBackground(frame);
                        viewModel.Debug_Value = command == MainViewModel.BACKGROUND_LOAD ? "저장된 설정을 불러왔습니다." : "기준 배경을 저장했습니다.";
                        break;
                }
            });
        }

        private void DrawZones()
        {
            if (window == null)
                return;

            // The window draws each zone from the shared model values with its own rectangle
            // and colour, and clears an empty one.
            window.Make_Zone_Info();
            for (int zone = 1; zone <= 4; zone++)
                window.RedrawZoneForEdit(zone);
        }

        /// <summary>
        /// Places each beam's return in the live view: r = distance * ScaleFactor, screen x from
        /// get_x_table and screen y from get_y_table, offset by the install position.
        /// </summary>
        public void RedrawLiveFrame(byte[] buffer)
        {
            if (viewModel == null || window == null || buffer == null)
                return;

            double width = window.Live_View.ActualWidth;
            double height = window.Live_View.ActualHeight;
            double xOffset = InstallPositionHelper.GetXOffset(Install_Postion, width);
            double yOffset = InstallPositionHelper.GetYOffset(Install_Postion, height);
            List<Point> points = new List<Point>(beam_value);
            List<Point> fan = new List<Point>(beam_value);

            for (int i = 0; i < beam_value; i++)
            {
                int distance = Data_Filter.ReadData(buffer, i);
                if (distance <= 0 || distance >= 65000)
                    continue;

                double r = distance * ScaleFactor;
                Point point = new Point(xy_table.get_x_table(i) * r + xOffset, xy_table.get_y_table(i) * r + yOffset);
                fan.Add(point);
                if (point.X > 0 && point.Y > 0 && point.X < width && point.Y < height)
                    points.Add(point);
            }

            viewModel.RenderLiveDots(points.ToArray(), points.Count, fan.ToArray(), fan.Count, new Point(xOffset, yOffset));
        }
    }
}
