/*
 * Backs the main WPF window: it exposes the connection endpoint, network, sensitivity, install and
 * zone settings as change-notifying properties, most of them stored in a MainModel that receives
 * this view model in its constructor. Button commands check the Connected and Mode flags, build a
 * message with model.Make_Header using one of the command codes below, fill payload bytes from
 * offset 4 and hand it to model.Send_MSG. A user must connect first and then enter a config mode
 * (Mode true) before any save, install or zone command sends anything; otherwise a message box
 * explains which step is missing. Many enable and visibility flags are computed from Connected,
 * Mode, OperationMode and the per-setting "ConfigLoaded" flags, so every setter that changes one
 * input raises each flag that reads it. Live measurement points and a filled visibility fan are
 * drawn onto canvases of the cached main window, reusing a pool of ellipses and two lazily created
 * paths between frames.
 */
using GalaSoft.MvvmLight.Command;
using GUI.Model;
using GUI.View;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading.Tasks;
using Point = System.Windows.Point;
using Path = System.Windows.Shapes.Path;

namespace GUI.ViewModel
{
    /// <summary>
    /// Passes itself to MainModel in the constructor, and exposes public setters plus
    /// Set_Heart_BIT, RenderLiveDots and All_UI_RESET that can be called from outside the class on
    /// any thread, which is why property notification and drawing both route through the
    /// application dispatcher.
    /// </summary>
    class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Diameter of each live dot in canvas units; a dot is placed at the point minus half this
        /// size (1.5) on each axis, so the dot's centre sits on the measured point.
        /// </summary>
        private const double LiveDotSize = 3.0;
        /// <summary>
        /// The three brushes are shared by every dot and path and frozen by CreateFrozenBrush,
        /// which makes them immutable and usable from any thread.
        /// </summary>
        private static readonly Brush LiveDotBrush = CreateFrozenBrush(Color.FromRgb(226, 252, 255));
        private static readonly Brush LiveVisibilityFillBrush = CreateFrozenBrush(Color.FromArgb(40, 63, 216, 175));
        private static readonly Brush LiveVisibilityBoundaryBrush = CreateFrozenBrush(Color.FromArgb(190, 103, 242, 197));
        /// <summary>
        /// Ellipses reused from frame to frame. The list grows to the largest point count seen and
        /// is not trimmed; dots beyond the current count are collapsed instead of removed.
        /// </summary>
        private readonly List<Ellipse> liveDotPool = new List<Ellipse>();
        /// <summary>
        /// Both paths are created on first use by EnsureLiveVisibilityPaths and re-added to the
        /// canvas whenever they have lost their parent, for example after All_UI_RESET clears the
        /// canvas children.
        /// </summary>
        private Path liveVisibilityFillPath;
        private Path liveVisibilityBoundaryPath;
        private MainModel model;

        /// <summary>
        /// Builds the label from the last write time of the executing assembly file, formatted as
        /// "Ver." plus year.month.day; if reading the file time throws, the current date is shown
        /// in the same format instead.
        /// </summary>
        public string BuildVersionText
        {
            get
            {
                try
                {
                    DateTime lastBuildTime = File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location);
                    return string.Format("Ver.{0:yyyy.MM.dd}", lastBuildTime);
                }
                catch
                {
                    return string.Format("Ver.{0:yyyy.MM.dd}", DateTime.Now);
                }
            }
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copies the event delegate to a local first so a handler removed between the null check
        /// and the call cannot cause a null invocation. On the UI thread, or when there is no
        /// application dispatcher, handlers run synchronously on the caller's thread.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] String propertyName = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;

            if (handler == null)
                return;

            Dispatcher dispatcher = Application.Current?.Dispatcher;

            if (dispatcher == null || dispatcher.CheckAccess())
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
                return;
            }

            // From any other thread the notification is queued with BeginInvoke, so the caller
            // does not block; bindings then see the change after the dispatcher processes the
            // queued call.
            dispatcher.BeginInvoke((Action)(() => handler(this, new PropertyChangedEventArgs(propertyName))));
        }
        #endregion

        /// <summary>
        /// Read once when the instance is created, before the constructor body runs; if the main
        /// window is not yet Application.Current.MainWindow at that moment this stays null and the
        /// null-checked drawing paths do nothing.
        /// </summary>
        MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
        public MainViewModel()
        {
            // The model must exist before any bound property is read, because nearly all getters
            // below forward to its fields.
            model = new MainModel(this);
            // Each command wraps a parameterless handler without a can-execute predicate, so bound
            // buttons stay enabled and every handler does its own Connected and Mode checks.
            Board_Toggle_Command = new RelayCommand(Get_Board_Toggle_Value);
            IP_Connect_Command = new RelayCommand(IP_Connect);
            IP_Config_Command = new RelayCommand(IP_Configuration);
            Left_install_Comand = new RelayCommand(Left_install);
            Right_install_Command = new RelayCommand(Right_install);
            Center_install_Command = new RelayCommand(Center_install);
            MiddleLeft_install_Command = new RelayCommand(MiddleLeft_install);
            MiddleRight_install_Command = new RelayCommand(MiddleRight_install);
            BottomLeft_install_Command = new RelayCommand(BottomLeft_install);
            BottomCenter_install_Command = new RelayCommand(BottomCenter_install);
            BottomRight_install_Command = new RelayCommand(BottomRight_install);
            // Config_Mode_Command and Simple_Config_Mode_Command both run Simple_Config_Mode;
            // Sensitivity_Custom_Command below runs Detail_Config_Mode rather than a preset.
            Config_Mode_Command = new RelayCommand(Simple_Config_Mode);
            Simple_Config_Mode_Command = new RelayCommand(Simple_Config_Mode);
            Detail_Config_Mode_Command = new RelayCommand(Detail_Config_Mode);
            Use_Mode_Command = new RelayCommand(Use_Mode);
            Settings_Save_All_Command = new RelayCommand(Settings_Save_All);
            // The mode names passed here must match the case labels in TryGetSensitivityPreset
            // exactly, or SelectSensitivityMode returns without doing anything.
            Sensitivity_VeryStrong_Command = new RelayCommand(() => SelectSensitivityMode("VeryStrong"));
            Sensitivity_Strong_Command = new RelayCommand(() => SelectSensitivityMode("Strong"));
            Sensitivity_Normal_Command = new RelayCommand(() => SelectSensitivityMode("Normal"));
            Sensitivity_Weak_Command = new RelayCommand(() => SelectSensitivityMode("Weak"));
            Sensitivity_VeryWeak_Command = new RelayCommand(() => SelectSensitivityMode("VeryWeak"));
            Sensitivity_Custom_Command = new RelayCommand(Detail_Config_Mode);
            Config_Load_All_Command = new RelayCommand(Config_Load_All);
            Background_Save_Command = new RelayCommand(Background_Save);
            Sensor_Reboot_Command = new RelayCommand(Sensor_Reboot);
            Zone_Saved_Command = new RelayCommand(Zone_Saved);
            Zone_Saved_Command_2 = new RelayCommand(Zone_Saved_2);
            Zone_Saved_Command_3 = new RelayCommand(Zone_Saved_3);
            Zone_Saved_Command_4 = new RelayCommand(Zone_Saved_4);
        }
        /// <summary>
        /// Values held by OperationMode; the Is...ModeSelected properties compare against these
        /// exact strings.
        /// </summary>
        private const string OperationModeUse = "Use";
        private const string OperationModeSimpleConfig = "SimpleConfig";
        private const string OperationModeDetailConfig = "DetailConfig";

        /// <summary>
        /// Message type codes handed to model.Make_Header; the SAVE codes and USE_MODE,
        /// CONFIG_MODE, the install codes and REBOOT are sent from this class.
        /// </summary>
        public const byte USE_MODE = 0x01;

        public const byte CONFIG_MODE = 0x02;

        public const byte LEFT_INSTALL = 0x03;

        public const byte RIGHT_INSTALL = 0x04;

        public const byte DEGREE_SAVE = 0x05;

        public const byte DEGREE_LOAD = 0x06;

        public const byte BACKGROUND_SAVE = 0x07;

        public const byte BACKGROUND_LOAD = 0x08;

        public const byte ZONE_SAVE = 0x09;

        public const byte ZONE_LOAD = 0x0A;

        public const byte DETECT_OBJ_SAVE = 0x0B;

        public const byte DETECT_OBJ_LOAD = 0x0C;

        public const byte IP_SEND = 0x0D;

        public const byte REBOOT = 0x0F;

        public const byte FRAME_SAVE = 0x10;

        public const byte FRAME_LOAD = 0x11;

        public const byte MAINTAIN_TIME_SAVE = 0x12;

        public const byte MAINTAIN_TIME_LOAD = 0x13;

        #region Property__Command
        /// <summary>
        /// Together these two fields decide BoardToggleEnabled and ConnectionEndpointEditorEnabled;
        /// the in-progress flag has no property setter, so IP_Connect raises those two names by
        /// hand whenever it changes the flag.
        /// </summary>
        private bool connected = false;
        private bool isConnectionAttemptInProgress = false;
        public bool Connected
        {
            get { return connected; }
            set
            {
                // An unchanged value returns early so the long list of dependent notifications is
                // not raised repeatedly.
                if (connected == value)
                    return;

                connected = value;
                // On disconnect the abnormal and detected flags are cleared so the status badge
                // does not keep showing a state from the previous session.
                if (!connected)
                {
                    IsCommunicationAbnormal = false;
                    IsObjectDetected = false;
                }
                OnPropertyChanged(nameof(Connected));
                OnPropertyChanged(nameof(HeartBitStatusBrush));
                OnPropertyChanged(nameof(HeartBitStatusText));
                OnPropertyChanged(nameof(BoardToggleEnabled));
                OnPropertyChanged(nameof(ConnectionEndpointEditorEnabled));
                OnPropertyChanged(nameof(ConfigControlsEnabled));
                RaiseSensitivityEditorStateChanged();
                OnPropertyChanged(nameof(SettingsSaveConfigLoaded));
            }
        }

        #region 
        /// <summary>
        /// IP_1 to IP_4 and PORT forward straight to the model's fields with no validation or
        /// change comparison; every assignment raises a notification.
        /// </summary>
        public string IP_1
        {
            get { return model.ip_1; }

            set
            {
                model.ip_1 = value;
                OnPropertyChanged(nameof(IP_1));
            }
        }
        public string IP_2
        {
            get { return model.ip_2; }

            set
            {
                model.ip_2 = value;
                OnPropertyChanged(nameof(IP_2));
            }
        }
        public string IP_3
        {
            get { return model.ip_3; }

            set
            {
                model.ip_3 = value;
                OnPropertyChanged(nameof(IP_3));
            }
        }
        public string IP_4
        {
            get { return model.ip_4; }

            set
            {
                model.ip_4 = value;
                OnPropertyChanged(nameof(IP_4));
            }
        }
        public int PORT
        {
            get { return model.port; }

            set
            {
                model.port = value;
                OnPropertyChanged(nameof(PORT));
            }
        }
        #endregion

        /// <summary>
        /// IP_Connect branches on ip_connect_value: "연결" starts a connection, "해제" disconnects, and
        /// any other text (such as the "연결 중…" shown during an attempt) only shows a wait message.
        /// </summary>
        private string board_toggle_value = "1";
        private string ip_connect_value = "연결";

        public string Board_Toggle_Value
        {
            get
            {
                return board_toggle_value;
            }

            set
            {
                board_toggle_value = value;
                OnPropertyChanged(nameof(Board_Toggle_Value));
            }
        }
        public string IP_Connect_Value
        {
            get
            {
                return ip_connect_value;
            }

            set
            {
                // The status brush and text both test this label first, so they are re-raised with
                // it.
                if (ip_connect_value == value)
                    return;

                ip_connect_value = value;
                OnPropertyChanged(nameof(IP_Connect_Value));
                OnPropertyChanged(nameof(HeartBitStatusBrush));
                OnPropertyChanged(nameof(HeartBitStatusText));
            }
        }

        /// <summary>
        /// True only while disconnected and no attempt is running; ConnectionEndpointEditorEnabled
        /// uses the same condition for the endpoint fields.
        /// </summary>
        public bool BoardToggleEnabled
        {
            get { return !Connected && !isConnectionAttemptInProgress; }
        }

        public bool ConnectionEndpointEditorEnabled
        {
            get { return !Connected && !isConnectionAttemptInProgress; }
        }

        /// <summary>
        /// Zero or negative rates show "-- Hz"; otherwise one decimal place, for example 12.34
        /// becomes "12.3 Hz".
        /// </summary>
        public string HeaderFrequencyText
        {
            get
            {
                if (LiveHz <= 0)
                    return "-- Hz";

                return string.Format("{0:0.0} Hz", LiveHz);
            }
        }

        private double liveHz = 0.0;
        public double LiveHz
        {
            get { return liveHz; }
            set
            {
                // Both old and new values are rounded to 0.1 and every non-positive value maps to
                // -1, so notifications fire only when the displayed text would change. Example:
                // 12.31 then 12.34 both round to 12.3 and raise nothing, while 0 then -5 both map
                // to -1; the raw value is still stored every time.
                double previousHz = liveHz <= 0 ? -1.0 : Math.Round(liveHz, 1);
                double nextHz = value <= 0 ? -1.0 : Math.Round(value, 1);
                liveHz = value;

                if (previousHz == nextHz)
                    return;

                OnPropertyChanged(nameof(LiveHz));
                OnPropertyChanged(nameof(HeaderFrequencyText));
            }
        }
        #endregion

        /// <summary>
        /// The view model starts in Use mode with an empty debug text.
        /// </summary>
        private string operationMode = OperationModeUse;
        private string debug_value = "";

        /// <summary>
        /// The Change_ network fields are plain pass-throughs to the model; IP_Configuration below
        /// sends the dialog's own message, not these values.
        /// </summary>
        public string Change_IP_1
        {
            get { return model.change_ip_1; }

            set
            {
                model.change_ip_1 = value;
                OnPropertyChanged(nameof(Change_IP_1));
            }
        }
        public string Change_IP_2
        {
            get { return model.change_ip_2; }

            set
            {
                model.change_ip_2 = value;
                OnPropertyChanged(nameof(Change_IP_2));
            }
        }
        public string Change_IP_3
        {
            get { return model.change_ip_3; }

            set
            {
                model.change_ip_3 = value;
                OnPropertyChanged(nameof(Change_IP_3));
            }
        }
        public string Change_IP_4
        {
            get { return model.change_ip_4; }

            set
            {
                model.change_ip_4 = value;
                OnPropertyChanged(nameof(Change_IP_4));
            }
        }
        public string Change_Mask_1
        {
            get { return model.change_Mask_1; }

            set
            {
                model.change_Mask_1 = value;
                OnPropertyChanged(nameof(Change_Mask_1));
            }
        }
        public string Change_Mask_2
        {
            get { return model.change_Mask_2; }

            set
            {
                model.change_Mask_2 = value;
                OnPropertyChanged(nameof(Change_Mask_2));
            }
        }
        public string Change_Mask_3
        {
            get { return model.change_Mask_3; }

            set
            {
                model.change_Mask_3 = value;
                OnPropertyChanged(nameof(Change_Mask_3));
            }
        }
        public string Change_Mask_4
        {
            get { return model.change_Mask_4; }

            set
            {
                model.change_Mask_4 = value;
                OnPropertyChanged(nameof(Change_Mask_4));
            }
        }
        public string Change_Gate_1
        {
            get { return model.change_Gate_1; }

            set
            {
                model.change_Gate_1 = value;
                OnPropertyChanged(nameof(Change_Gate_1));
            }
        }
        public string Change_Gate_2
        {
            get { return model.change_Gate_2; }

            set
            {
                model.change_Gate_2 = value;
                OnPropertyChanged(nameof(Change_Gate_2));
            }
        }
        public string Change_Gate_3
        {
            get { return model.change_Gate_3; }

            set
            {
                model.change_Gate_3 = value;
                OnPropertyChanged(nameof(Change_Gate_3));
            }
        }
        public string Change_Gate_4
        {
            get { return model.change_Gate_4; }

            set
            {
                model.change_Gate_4 = value;
                OnPropertyChanged(nameof(Change_Gate_4));
            }
        }
        /// <summary>
        /// The position string is passed to xy_table.Init_Sin_Cos_Table together with
        /// INSTALL_DEGREE whenever the install or degree changes.
        /// </summary>
        public string Install_Postion
        {
            get { return model.Install_Postion; }

            set
            {
                model.Install_Postion = value;
                OnPropertyChanged(nameof(Install_Postion));
            }
        }

        /// <summary>
        /// True while in a config mode: EnterConfigMode sets it true, and Use_Mode, a successful
        /// connect and a disconnect set it false. The setter does not compare, so every assignment
        /// re-raises all dependent enable flags.
        /// </summary>
        public bool Mode
        {
            get { return model.Mode; }
            set
            {
                model.Mode = value;
                OnPropertyChanged(nameof(Mode));
                OnPropertyChanged(nameof(ConfigControlsEnabled));
                RaiseSensitivityEditorStateChanged();
                OnPropertyChanged(nameof(SettingsSaveConfigLoaded));
            }
        }

        public string OperationMode
        {
            get { return operationMode; }
            set
            {
                // Returning on an equal value keeps repeated mode selections from re-raising the
                // whole set of dependent flags.
                if (operationMode == value)
                    return;

                operationMode = value;
                OnPropertyChanged(nameof(OperationMode));
                RaiseOperationModeChanged();
                RaiseSensitivityEditorStateChanged();
                OnPropertyChanged(nameof(SettingsSaveConfigLoaded));
            }
        }

        public bool IsUseModeSelected
        {
            get { return OperationMode == OperationModeUse; }
        }

        public bool IsSimpleConfigModeSelected
        {
            get { return OperationMode == OperationModeSimpleConfig; }
        }

        public bool IsDetailConfigModeSelected
        {
            get { return OperationMode == OperationModeDetailConfig; }
        }

        /// <summary>
        /// Every config editor and save command starts from this: connected and in either simple or
        /// detail config mode.
        /// </summary>
        public bool ConfigControlsEnabled
        {
            get { return Connected && Mode; }
        }

        #region Property
        /// <summary>
        /// Each change to the detection bounds or frame value re-derives SensitivityMode, unless
        /// ApplySensitivityPreset has raised isApplyingSensitivityPreset.
        /// </summary>
        public string DETECT_OBJ_min
        {
            get { return model.DETECT_OBJ_min; }

            set
            {
                model.DETECT_OBJ_min = value;
                OnPropertyChanged(nameof(DETECT_OBJ_min));
                UpdateSensitivityModeFromCurrentValues();
            }
        }
        public string DETECT_OBJ_max
        {
            get { return model.DETECT_OBJ_max; }

            set
            {
                model.DETECT_OBJ_max = value;
                OnPropertyChanged(nameof(DETECT_OBJ_max));
                UpdateSensitivityModeFromCurrentValues();
            }
        }
        public int FRAME_VALUE
        {
            get { return model.FRAME_VALUE; }

            set
            {
                model.FRAME_VALUE = value;
                OnPropertyChanged(nameof(FRAME_VALUE));
                UpdateSensitivityModeFromCurrentValues();
            }
        }
        public int MAINTAIN_TIME
        {
            get { return model.MAINTAIN_TIME; }

            set
            {
                model.MAINTAIN_TIME = value;
                OnPropertyChanged(nameof(MAINTAIN_TIME));
            }
        }
        public double INSTALL_DEGREE
        {
            get { return model.INSTALL_DEGREE; }

            set
            {
                model.INSTALL_DEGREE = value;
                OnPropertyChanged(nameof(INSTALL_DEGREE));
                // After storing the angle, the detection cone is redrawn on the UI thread; the
                // window is looked up again here instead of using the cached mainWindow field.
                RunOnUi(() =>
                {
                    (System.Windows.Application.Current.MainWindow as MainWindow)?.UpdateDetectionCone();
                });
            }
        }
        public string Heart_BIT
        {
            get { return model.Heart_BIT; }

            set
            {
                // Unchanged colour strings return early, so repeated values from the caller do not
                // flood the status bindings.
                if (model.Heart_BIT == value)
                    return;

                model.Heart_BIT = value;
                OnPropertyChanged(nameof(Heart_BIT));
                OnPropertyChanged(nameof(HeartBitStatusBrush));
                OnPropertyChanged(nameof(HeartBitStatusText));
            }
        }

        private bool isCommunicationAbnormal = false;
        public bool IsCommunicationAbnormal
        {
            get { return isCommunicationAbnormal; }
            set
            {
                if (isCommunicationAbnormal == value)
                    return;

                isCommunicationAbnormal = value;
                OnPropertyChanged(nameof(IsCommunicationAbnormal));
                OnPropertyChanged(nameof(HeartBitStatusBrush));
                OnPropertyChanged(nameof(HeartBitStatusText));
            }
        }

        private bool isObjectDetected = false;
        public bool IsObjectDetected
        {
            get { return isObjectDetected; }
            set
            {
                if (isObjectDetected == value)
                    return;

                isObjectDetected = value;
                OnPropertyChanged(nameof(IsObjectDetected));
                OnPropertyChanged(nameof(HeartBitStatusBrush));
                OnPropertyChanged(nameof(HeartBitStatusText));
            }
        }

        /// <summary>
        /// Chooses the badge colour by priority: connecting label, then disconnected, then
        /// communication abnormal, then object detected, then one specific Heart_BIT value that is
        /// mapped to a different colour, then any other non-blank value other than "Transparent"
        /// returned unchanged, else the default. Example: connected, no fault or detection,
        /// Heart_BIT "Yellow" from EnterConfigMode returns "Yellow".
        /// </summary>
        public string HeartBitStatusBrush
        {
            get
            {
                if (IP_Connect_Value == "연결 중…")
                    return "#33465D";

                if (!Connected)
                    return "#33465D";

                if (IsCommunicationAbnormal)
                    return "#EF4444";

                if (IsObjectDetected)
                    return "#9B3457";

                if (Heart_BIT == "#2B3457")
                    return "#2563EB";

                if (!string.IsNullOrWhiteSpace(Heart_BIT) && Heart_BIT != "Transparent")
                    return Heart_BIT;

                return "#33465D";
            }
        }

        /// <summary>
        /// Uses the same priority as the brush for the first four checks, then maps known Heart_BIT
        /// strings to labels; "Yellow" or "#FFD757" shows the config-mode text and any unrecognised
        /// value falls back to "대기".
        /// </summary>
        public string HeartBitStatusText
        {
            get
            {
                if (IP_Connect_Value == "연결 중…")
                    return "연결 중";

                if (!Connected)
                    return "미연결";

                if (IsCommunicationAbnormal)
                    return "통신 비정상";

                if (IsObjectDetected)
                    return "물체 감지";

                if (Heart_BIT == "#9B3457")
                    return "물체 감지";

                if (Heart_BIT == "#2B3457")
                    return "통신 정상";

                if (Heart_BIT == "Yellow" || Heart_BIT == "#FFD757")
                    return "설정 모드";

                return "대기";
            }
        }
        public string Debug_Value
        {
            get
            {
                return debug_value;
            }

            set
            {
                if (debug_value == value)
                    return;

                debug_value = value;
                OnPropertyChanged(nameof(Debug_Value));
            }
        }

        /// <summary>
        /// The five "ConfigLoaded" flags are all cleared by BeginConfigDataLoad and can be set
        /// through their public setters; none of the setters compares old and new values, so each
        /// assignment re-raises the editors that depend on it.
        /// </summary>
        private bool installDegreeConfigLoaded = false;
        public bool InstallDegreeConfigLoaded
        {
            get { return installDegreeConfigLoaded; }
            set
            {
                installDegreeConfigLoaded = value;
                OnPropertyChanged(nameof(InstallDegreeConfigLoaded));
                OnPropertyChanged(nameof(InstallDegreeEditorEnabled));
                OnPropertyChanged(nameof(InstallDegreeStepperVisibility));
                OnPropertyChanged(nameof(InstallDegreeAutoVisibility));
            }
        }

        private bool detectObjectConfigLoaded = false;
        public bool DetectObjectConfigLoaded
        {
            get { return detectObjectConfigLoaded; }
            set
            {
                detectObjectConfigLoaded = value;
                OnPropertyChanged(nameof(DetectObjectConfigLoaded));
                OnPropertyChanged(nameof(DetectObjectEditorEnabled));
                OnPropertyChanged(nameof(SettingsSaveConfigLoaded));
                // Sensitivity can only be derived when both the detection bounds and the frame
                // value are loaded, so this flag and FrameConfigLoaded each trigger a re-check.
                UpdateSensitivityModeFromCurrentValues();
            }
        }

        private bool frameConfigLoaded = false;
        public bool FrameConfigLoaded
        {
            get { return frameConfigLoaded; }
            set
            {
                frameConfigLoaded = value;
                OnPropertyChanged(nameof(FrameConfigLoaded));
                OnPropertyChanged(nameof(FrameEditorEnabled));
                OnPropertyChanged(nameof(SettingsSaveConfigLoaded));
                UpdateSensitivityModeFromCurrentValues();
            }
        }

        private bool maintainTimeConfigLoaded = false;
        public bool MaintainTimeConfigLoaded
        {
            get { return maintainTimeConfigLoaded; }
            set
            {
                maintainTimeConfigLoaded = value;
                OnPropertyChanged(nameof(MaintainTimeConfigLoaded));
                OnPropertyChanged(nameof(MaintainTimeEditorEnabled));
                OnPropertyChanged(nameof(SettingsSaveConfigLoaded));
            }
        }

        /// <summary>
        /// Requires a config mode and a loaded maintain time; detail mode additionally needs
        /// detection bounds and frame loaded. Example: simple config with maintain time loaded is
        /// true even if the detection values were never loaded, because simple mode only saves
        /// maintain time.
        /// </summary>
        public bool SettingsSaveConfigLoaded
        {
            get
            {
                return ConfigControlsEnabled && MaintainTimeConfigLoaded
                    && (!IsDetailConfigModeSelected || (DetectObjectConfigLoaded && FrameConfigLoaded));
            }
        }

        /// <summary>
        /// Set while a preset writes its three values one by one, so the intermediate combinations
        /// (new min with old max, for instance) are not mistaken for a custom setting that would
        /// switch the screen to detail mode.
        /// </summary>
        private bool isApplyingSensitivityPreset = false;

        /// <summary>
        /// Starts as "Normal", whose preset is 20/200/200, the same values IP_Connect restores on
        /// disconnect.
        /// </summary>
        private string sensitivityMode = "Normal";
        public string SensitivityMode
        {
            get { return sensitivityMode; }
            set
            {
                if (sensitivityMode == value)
                    return;

                sensitivityMode = value;
                OnPropertyChanged(nameof(SensitivityMode));
                RaiseSensitivitySelectionChanged();
                RaiseSensitivityEditorStateChanged();
                OnPropertyChanged(nameof(SettingsSaveConfigLoaded));
            }
        }

        public bool IsSensitivityVeryStrongSelected
        {
            get { return SensitivityMode == "VeryStrong"; }
        }

        public bool IsSensitivityStrongSelected
        {
            get { return SensitivityMode == "Strong"; }
        }

        public bool IsSensitivityNormalSelected
        {
            get { return SensitivityMode == "Normal"; }
        }

        public bool IsSensitivityWeakSelected
        {
            get { return SensitivityMode == "Weak"; }
        }

        public bool IsSensitivityVeryWeakSelected
        {
            get { return SensitivityMode == "VeryWeak"; }
        }

        /// <summary>
        /// Follows the operation mode, not SensitivityMode: the custom option shows as selected
        /// whenever detail config mode is active.
        /// </summary>
        public bool IsSensitivityCustomSelected
        {
            get { return IsDetailConfigModeSelected; }
        }

        /// <summary>
        /// Detection, frame and install-degree editors need detail mode plus their own loaded flag;
        /// maintain time only needs a config mode and its loaded flag.
        /// </summary>
        public bool DetectObjectEditorEnabled
        {
            get { return ConfigControlsEnabled && IsDetailConfigModeSelected && DetectObjectConfigLoaded; }
        }

        public bool MaintainTimeEditorEnabled
        {
            get { return ConfigControlsEnabled && MaintainTimeConfigLoaded; }
        }

        public bool FrameEditorEnabled
        {
            get { return ConfigControlsEnabled && IsDetailConfigModeSelected && FrameConfigLoaded; }
        }

        public bool InstallDegreeEditorEnabled
        {
            get { return ConfigControlsEnabled && IsDetailConfigModeSelected && InstallDegreeConfigLoaded; }
        }

        public Visibility InstallDegreeStepperVisibility
        {
            // Exact complement of InstallDegreeAutoVisibility, so the stepper is visible in every
            // case where the automatic control is hidden, including while disconnected. Hidden
            // rather than Collapsed keeps both controls' layout space.
            get { return InstallDegreeAutoVisibility != Visibility.Visible ? Visibility.Visible : Visibility.Hidden; }
        }

        /// <summary>
        /// The automatic install-degree control appears only when connected, in simple config mode
        /// and with the degree loaded.
        /// </summary>
        public Visibility InstallDegreeAutoVisibility
        {
            get
            {
                return ConfigControlsEnabled && IsSimpleConfigModeSelected && InstallDegreeConfigLoaded
                    ? Visibility.Visible
                    : Visibility.Hidden;
            }
        }

        public bool ZoneEditorEnabled
        {
            get { return ConfigControlsEnabled && IsDetailConfigModeSelected && ZoneConfigLoaded; }
        }

        public Visibility ZoneEditorVisibility
        {
            // Same complementary pattern as the install-degree pair: the zone editor is visible
            // whenever the automatic zone control is hidden.
            get { return ZoneAutoVisibility != Visibility.Visible ? Visibility.Visible : Visibility.Hidden; }
        }

        public Visibility ZoneAutoVisibility
        {
            get
            {
                return ConfigControlsEnabled && IsSimpleConfigModeSelected && ZoneConfigLoaded
                    ? Visibility.Visible
                    : Visibility.Hidden;
            }
        }
        /// <summary>
        /// Raises every derived enable and visibility flag at once; called whenever Connected,
        /// Mode, OperationMode or SensitivityMode changes, since each of these feeds several of the
        /// flags.
        /// </summary>
        private void RaiseSensitivityEditorStateChanged()
        {
            OnPropertyChanged(nameof(DetectObjectEditorEnabled));
            OnPropertyChanged(nameof(MaintainTimeEditorEnabled));
            OnPropertyChanged(nameof(FrameEditorEnabled));
            OnPropertyChanged(nameof(InstallDegreeEditorEnabled));
            OnPropertyChanged(nameof(InstallDegreeStepperVisibility));
            OnPropertyChanged(nameof(InstallDegreeAutoVisibility));
            OnPropertyChanged(nameof(ZoneEditorEnabled));
            OnPropertyChanged(nameof(ZoneEditorVisibility));
            OnPropertyChanged(nameof(ZoneAutoVisibility));
            OnPropertyChanged(nameof(ConfigControlsEnabled));
        }

        /// <summary>
        /// Radio-style selection flags all read SensitivityMode, so they are raised together;
        /// SelectSensitivityMode also calls this when the mode is unchanged so a clicked button is
        /// re-synced with the stored mode.
        /// </summary>
        private void RaiseSensitivitySelectionChanged()
        {
            OnPropertyChanged(nameof(IsSensitivityVeryStrongSelected));
            OnPropertyChanged(nameof(IsSensitivityStrongSelected));
            OnPropertyChanged(nameof(IsSensitivityNormalSelected));
            OnPropertyChanged(nameof(IsSensitivityWeakSelected));
            OnPropertyChanged(nameof(IsSensitivityVeryWeakSelected));
            OnPropertyChanged(nameof(IsSensitivityCustomSelected));
        }

        /// <summary>
        /// IsSensitivityCustomSelected reads the operation mode, so it is raised here as well as
        /// with the other sensitivity flags.
        /// </summary>
        private void RaiseOperationModeChanged()
        {
            OnPropertyChanged(nameof(IsUseModeSelected));
            OnPropertyChanged(nameof(IsSimpleConfigModeSelected));
            OnPropertyChanged(nameof(IsDetailConfigModeSelected));
            OnPropertyChanged(nameof(IsSensitivityCustomSelected));
            OnPropertyChanged(nameof(ConfigControlsEnabled));
        }

        private bool zoneConfigLoaded = false;
        public bool ZoneConfigLoaded
        {
            get { return zoneConfigLoaded; }
            set
            {
                zoneConfigLoaded = value;
                OnPropertyChanged(nameof(ZoneConfigLoaded));
                OnPropertyChanged(nameof(ZoneEditorEnabled));
                OnPropertyChanged(nameof(ZoneEditorVisibility));
                OnPropertyChanged(nameof(ZoneAutoVisibility));
            }
        }

        /// <summary>
        /// Clears all five loaded flags, which disables every dependent editor until fresh values
        /// are marked loaded again; IP_Connect calls it when disconnecting.
        /// </summary>
        public void BeginConfigDataLoad()
        {
            InstallDegreeConfigLoaded = false;
            DetectObjectConfigLoaded = false;
            FrameConfigLoaded = false;
            MaintainTimeConfigLoaded = false;
            ZoneConfigLoaded = false;
        }
        #endregion

        public ICommand Board_Toggle_Command { get; set; }
        private void Get_Board_Toggle_Value()
        {
            // Ignored while connected or during a connection attempt, matching the enabled state
            // of the toggle.
            if (!BoardToggleEnabled)
                return;

            string tmp_value = model.Get_board_toggle_value();

            Board_Toggle_Value = tmp_value;
        }

        public ICommand IP_Connect_Command { get; set; }
        /// <summary>
        /// Async void because it is a command handler; a second press during an attempt offers to
        /// cancel it instead of starting another.
        /// </summary>
        private async void IP_Connect()
        {
            if (isConnectionAttemptInProgress)
            {
                bool cancelConnectionAttempt = ThemedMessageBox.ShowQuestion("연결 중입니다. 연결 시도를 취소할까요?", "LZR 설정 콘솔");
                if (cancelConnectionAttempt)
                {
                    Debug_Value = "연결 시도 취소 중";
                    // Cancellation is delegated to the model; the attempt started by the first
                    // press still runs its finally block to release the in-progress flag.
                    model.CancelConnectionAttempt();
                }
                return;
            }

            if (IP_Connect_Value == "연결")
            {
                // The flag is set and both editor flags raised before the first await, so the
                // toggle and endpoint fields lock immediately.
                isConnectionAttemptInProgress = true;
                OnPropertyChanged(nameof(BoardToggleEnabled));
                OnPropertyChanged(nameof(ConnectionEndpointEditorEnabled));
                IP_Connect_Value = "연결 중…";
                // Yields to the dispatcher for 100 ms so the connecting label and disabled editors
                // can be drawn before the connect call starts.
                await Task.Delay(100);
                try
                {
                    bool validConnect = await model.Connect_Board();

                    if (validConnect == false)
                    {
                        Connected = false;
                        return;
                    }
                    else
                    {
                        // A successful connect always starts in Use mode locally and sends
                        // USE_MODE so the device state matches what the screen shows.
                        Connected = true;
                        OperationMode = OperationModeUse;
                        Mode = false;
                        byte[] msg;
                        model.Make_Header(USE_MODE, out msg);
                        model.Send_MSG(msg);
                    }
                }
                catch
                {
                    // Exceptions from the connect are swallowed; the finally block still clears
                    // the in-progress state.
                    return;
                }
                finally
                {
                    isConnectionAttemptInProgress = false;
                    OnPropertyChanged(nameof(BoardToggleEnabled));
                    OnPropertyChanged(nameof(ConnectionEndpointEditorEnabled));
                    // The label goes back to "연결" only if the attempt did not connect and the
                    // label still reads the connecting text; a label changed to anything else
                    // during the attempt is kept.
                    if (!Connected && IP_Connect_Value == "연결 중…")
                        IP_Connect_Value = "연결";
                }
            }
            else if (IP_Connect_Value == "해제")
            {
                // Disconnect resets local state to defaults: Use mode, Left install, degree 0, and
                // the Normal preset values 20/200/200. Because the loaded flags are cleared only
                // afterwards by BeginConfigDataLoad, these setters still re-derive
                // SensitivityMode, passing through Custom and ending at Normal once all three
                // values match; Mode is already false, so OperationMode is not changed by that
                // derivation.
                OperationMode = OperationModeUse;
                Mode = false;
                Install_Postion = "Left";
                model.Disconnect_Board();
                Connected = false;
                INSTALL_DEGREE = 0;
                DETECT_OBJ_min = "20";
                DETECT_OBJ_max = "200";
                FRAME_VALUE = 200;
                LiveHz = 0.0;
                MAINTAIN_TIME = 0;
                IP_Connect_Value = "연결";
                Debug_Value = "";
                BeginConfigDataLoad();
                // Rebuilds the table for the reset degree and position, then clears the canvases
                // and the window's bar display.
                xy_table.Init_Sin_Cos_Table(INSTALL_DEGREE, Install_Postion);
                All_UI_RESET();
                mainWindow.Reset_bar();
                // Not awaited; the message box appears after this handler returns.
                ShowModalMessageBoxAsync("장치 연결을 해제했습니다.");
            }
            else
            {
                ShowModalMessageBoxAsync("연결 중입니다. 잠시만 기다려 주세요.");
            }
        }


        public ICommand IP_Config_Command { get; set; }
        /// <summary>
        /// The network dialog opens only while connected; after it closes, a false Select value
        /// sends the dialog's msg through model.Changed_Net_Info and tells the user to restart the
        /// device.
        /// </summary>
        private void IP_Configuration()
        {
            if (Connected == true)
            {
                IP_Config_Window tmp_config = new IP_Config_Window();
                tmp_config.Owner = Application.Current.MainWindow;
                tmp_config.ShowDialog();

                if (tmp_config.Select == false)
                {
                    model.Changed_Net_Info(tmp_config.msg);
                    ShowModalMessageBoxAsync("네트워크 설정을 적용하려면 장치를 재시작해 주세요.");
                }
            }
            else
                ShowModalMessageBoxAsync("장치와 네트워크 연결을 확인해 주세요.");
        }

        public ICommand Config_Mode_Command { get; set; }
        public ICommand Simple_Config_Mode_Command { get; set; }
        public ICommand Detail_Config_Mode_Command { get; set; }
        private void Simple_Config_Mode()
        {
            EnterConfigMode(OperationModeSimpleConfig);
        }

        private void Detail_Config_Mode()
        {
            EnterConfigMode(OperationModeDetailConfig);
        }

        /// <summary>
        /// Reads Mode before changing it, so switching between simple and detail while already in
        /// config mode only changes OperationMode; CONFIG_MODE is sent, and the automatic load
        /// armed, only on the transition from Use mode.
        /// </summary>
        private void EnterConfigMode(string nextOperationMode)
        {
            if (Connected)
            {
                bool wasConfigMode = Mode;
                OperationMode = nextOperationMode;
                Mode = true;
                if (!wasConfigMode)
                {
                    // The automatic load is requested before CONFIG_MODE is sent, so the request
                    // is already in place when the device answers.
                    model.RequestAutoLoadAfterConfigFrame();
                    byte[] msg;
                    model.Make_Header(CONFIG_MODE, out msg); // CONFIG 설정
                    model.Send_MSG(msg);
                }
                Heart_BIT = "Yellow"; // Config Mode에서는 심장박동, 노란색으로 표시
            }
            else
            {
                ShowModalMessageBoxAsync("먼저 장치에 연결해 주세요.");
            }
        }
        public ICommand Use_Mode_Command { get; set; }
        /// <summary>
        /// Sends USE_MODE on every call, even if already in Use mode, and cancels any automatic
        /// load still waiting from EnterConfigMode.
        /// </summary>
        private void Use_Mode()
        {
            if (Connected)
            {
                OperationMode = OperationModeUse;
                Mode = false;
                model.CancelAutoLoadAfterConfigFrame();
                byte[] msg;
                model.Make_Header(USE_MODE, out msg); // Use 모드 설정
                model.Send_MSG(msg);
                // 이전 좌표가 화면에 남아 보이지 않도록 화면 상태를 비운다.
                All_UI_RESET();
            }
            else
            {
                ShowModalMessageBoxAsync("먼저 장치에 연결해 주세요.");
            }
        }


        public ICommand Left_install_Comand { get; set; }
        private void Left_install()
        {
            // The position name and the command code are separate arguments: the Left, MiddleLeft
            // and BottomLeft positions send LEFT_INSTALL, and every other position sends
            // RIGHT_INSTALL.
            ChangeInstallPosition("Left", LEFT_INSTALL);
        }

        public ICommand Right_install_Command { get; set; }
        private void Right_install()
        {
            ChangeInstallPosition("Right", RIGHT_INSTALL);
        }

        public ICommand Center_install_Command { get; set; }
        private void Center_install()
        {
            ChangeInstallPosition("Center", RIGHT_INSTALL);
        }

        public ICommand MiddleLeft_install_Command { get; set; }
        private void MiddleLeft_install()
        {
            ChangeInstallPosition("MiddleLeft", LEFT_INSTALL);
        }

        public ICommand MiddleRight_install_Command { get; set; }
        private void MiddleRight_install()
        {
            ChangeInstallPosition("MiddleRight", RIGHT_INSTALL);
        }

        public ICommand BottomLeft_install_Command { get; set; }
        private void BottomLeft_install()
        {
            ChangeInstallPosition("BottomLeft", LEFT_INSTALL);
        }

        public ICommand BottomCenter_install_Command { get; set; }
        private void BottomCenter_install()
        {
            ChangeInstallPosition("BottomCenter", RIGHT_INSTALL);
        }

        public ICommand BottomRight_install_Command { get; set; }
        private void BottomRight_install()
        {
            ChangeInstallPosition("BottomRight", RIGHT_INSTALL);
        }

        /// <summary>
        /// Requires a connection and a config mode. The position is stored first because
        /// Init_Sin_Cos_Table reads Install_Postion together with the current INSTALL_DEGREE.
        /// </summary>
        private void ChangeInstallPosition(string installPosition, byte installCommand)
        {
            if (Connected)
            {
                if (Mode)
                {
                    Install_Postion = installPosition;
                    byte[] msg;
                    model.Make_Header(installCommand, out msg);
                    model.Send_MSG(msg);
                    xy_table.Init_Sin_Cos_Table(INSTALL_DEGREE, Install_Postion);
                    // 새 장착 기준에서는 이전 장착 기준의 placement 보조선이 옳지 않으므로 화면을 비운다.
                    All_UI_RESET();
                }
                else
                    ShowModalMessageBoxAsync("간단 설정 또는 세부 설정으로 전환해 주세요.");
            }
            else
                ShowModalMessageBoxAsync("먼저 장치에 연결해 주세요.");
        }

        /// <summary>
        /// Accepts -360 to 360 inclusive. The angle is split into an integer part and thousandths,
        /// both truncated toward zero: 12.3456 gives 12 and 345, and -7.25 gives -7 and -250.
        /// Converting to decimal first matters because the double 12.345 times 1000 would truncate
        /// to 344.
        /// </summary>
        public void Install_Degree_Save() // 보정 각도 저장
        {
            if (Connected)
            {
                if (Mode)
                {
                    if (INSTALL_DEGREE >= -360 && INSTALL_DEGREE <= 360)
                    {
                        byte[] msg;
                        model.Make_Header(DEGREE_SAVE, out msg);
                        decimal tmp_value = (decimal)INSTALL_DEGREE;
                        int tmp_int = (int)(tmp_value);
                        tmp_value = (tmp_value - tmp_int) * 1000;
                        int tmp_degree = (int)(tmp_value);
                        Data_Filter.Int_to_Byte(tmp_int, tmp_degree, msg, 4);
                        // The local coordinate table is rebuilt from the new angle before the
                        // message is sent, so drawing uses the angle the device is being told.
                        xy_table.Init_Sin_Cos_Table(INSTALL_DEGREE, Install_Postion);
                        model.Send_MSG(msg);
                    }
                    else
                        ShowModalMessageBoxAsync("-360°~360° 범위의 보정 각도를 입력해 주세요.");
                }
                else
                    ShowModalMessageBoxAsync("간단 설정 또는 세부 설정으로 전환해 주세요.");
            }
            else
                ShowModalMessageBoxAsync("먼저 장치에 연결해 주세요.");
        }

        public ICommand Background_Save_Command { get; set; }
        /// <summary>
        /// Sends a header-only message; the sensor keeps what it currently measures as background.
        /// </summary>
        public void Background_Save() // 현재 센서 측정 배경 저장
        {
            if (Connected)
            {
                if (Mode)
                {
                    byte[] msg;
                    model.Make_Header(BACKGROUND_SAVE, out msg);
                    model.Send_MSG(msg);
                }
                else
                    ShowModalMessageBoxAsync("간단 설정 또는 세부 설정으로 전환해 주세요.");
            }
            else
                ShowModalMessageBoxAsync("먼저 장치에 연결해 주세요.");
        }

        public ICommand Settings_Save_All_Command { get; set; }

        public ICommand Sensitivity_VeryStrong_Command { get; set; }
        public ICommand Sensitivity_Strong_Command { get; set; }
        public ICommand Sensitivity_Normal_Command { get; set; }
        public ICommand Sensitivity_Weak_Command { get; set; }
        public ICommand Sensitivity_VeryWeak_Command { get; set; }
        public ICommand Sensitivity_Custom_Command { get; set; }

        /// <summary>
        /// Unknown names return after doing nothing, except "Custom", which enters detail mode. A
        /// known preset is applied to the local fields even when disconnected or in Use mode; only
        /// the send is gated by SaveSensitivityPresetIfReady.
        /// </summary>
        private void SelectSensitivityMode(string mode)
        {
            int minValue, maxValue, frameValue;
            if (!TryGetSensitivityPreset(mode, out minValue, out maxValue, out frameValue))
            {
                if (mode == "Custom")
                    Detail_Config_Mode();
                return;
            }

            if (SensitivityMode == mode)
                RaiseSensitivitySelectionChanged();
            else
                SensitivityMode = mode;

            // Choosing a preset while in a config mode moves the screen to simple config; in Use
            // mode the operation mode is left alone.
            if (Mode)
                OperationMode = OperationModeSimpleConfig;

            ApplySensitivityPreset(minValue, maxValue, frameValue);
            SaveSensitivityPresetIfReady(minValue, maxValue, frameValue);
        }

        /// <summary>
        /// The guard flag is reset in finally so an exception in a setter cannot leave sensitivity
        /// derivation switched off; a single derivation then runs on the final values.
        /// </summary>
        private void ApplySensitivityPreset(int minValue, int maxValue, int frameValue)
        {
            isApplyingSensitivityPreset = true;
            try
            {
                DETECT_OBJ_min = minValue.ToString();
                DETECT_OBJ_max = maxValue.ToString();
                FRAME_VALUE = frameValue;
            }
            finally
            {
                isApplyingSensitivityPreset = false;
            }

            UpdateSensitivityModeFromCurrentValues();
        }

        /// <summary>
        /// Same connection and mode checks as EnsureReady, but the values were already applied
        /// locally before this is reached.
        /// </summary>
        private void SaveSensitivityPresetIfReady(int minValue, int maxValue, int frameValue)
        {
            if (Connected)
            {
                if (Mode)
                    SendSensitivityPreset(minValue, maxValue, frameValue);
                else
                    ShowModalMessageBoxAsync("간단 설정 또는 세부 설정으로 전환해 주세요.");
            }
            else
            {
                ShowModalMessageBoxAsync("먼저 장치에 연결해 주세요.");
            }
        }

        /// <summary>
        /// In detail mode the detection bounds are validated first and nothing is sent if they
        /// fail; otherwise detection, maintain time and frame are sent in that order. Simple mode
        /// sends only maintain time, because preset values are sent as soon as a preset is chosen.
        /// </summary>
        private void Settings_Save_All()
        {
            if (Connected)
            {
                if (Mode)
                {
                    if (IsDetailConfigModeSelected)
                    {
                        int minValue, maxValue;
                        if (!TryGetDetectObjectValues(out minValue, out maxValue))
                            return;

                        SendDetectObjectSave(minValue, maxValue);
                        SendMaintainTimeSave();
                        SendFrameSave();
                    }
                    else
                    {
                        SendMaintainTimeSave();
                    }
                }
                else
                {
                    ShowModalMessageBoxAsync("간단 설정 또는 세부 설정으로 전환해 주세요.");
                }
            }
            else
            {
                ShowModalMessageBoxAsync("먼저 장치에 연결해 주세요.");
            }
        }

        /// <summary>
        /// A preset sends the detection bounds and the frame value, but not maintain time.
        /// </summary>
        private void SendSensitivityPreset(int minValue, int maxValue, int frameValue)
        {
            SendDetectObjectSave(minValue, maxValue);
            SendFrameSave(frameValue);
        }

        /// <summary>
        /// Maps a preset name to detection min, detection max and frame value; the five sets differ
        /// pairwise, so a set of values matches at most one name. Unknown names yield zeros and
        /// false.
        /// </summary>
        private bool TryGetSensitivityPreset(string mode, out int minValue, out int maxValue, out int frameValue)
        {
            switch (mode)
            {
                case "VeryStrong":
                    minValue = 0;
                    maxValue = 255;
                    frameValue = 25;
                    return true;
                case "Strong":
                    minValue = 10;
                    maxValue = 255;
                    frameValue = 100;
                    return true;
                case "Normal":
                    minValue = 20;
                    maxValue = 200;
                    frameValue = 200;
                    return true;
                case "Weak":
                    minValue = 30;
                    maxValue = 150;
                    frameValue = 350;
                    return true;
                case "VeryWeak":
                    minValue = 40;
                    maxValue = 100;
                    frameValue = 500;
                    return true;
                default:
                    minValue = 0;
                    maxValue = 0;
                    frameValue = 0;
                    return false;
            }
        }

        /// <summary>
        /// Skipped while a preset is being applied or before both detection and frame values are
        /// loaded. When the current values match no preset and a config mode is active, the screen
        /// is switched to detail mode. Example: min changed to 15 with max 200 and frame 200 gives
        /// Custom and moves simple config to detail.
        /// </summary>
        private void UpdateSensitivityModeFromCurrentValues()
        {
            if (isApplyingSensitivityPreset)
                return;

            if (!DetectObjectConfigLoaded || !FrameConfigLoaded)
                return;

            string detectedMode = GetSensitivityModeFromCurrentValues();
            if (SensitivityMode != detectedMode)
                SensitivityMode = detectedMode;
            else
                RaiseSensitivitySelectionChanged();

            if (detectedMode == "Custom" && Mode && OperationMode != OperationModeDetailConfig)
                OperationMode = OperationModeDetailConfig;
        }

        private string GetSensitivityModeFromCurrentValues()
        {
            int minValue;
            int maxValue;
            // Detection bounds are text fields, so any value that does not parse as an integer
            // counts as Custom.
            if (!int.TryParse(DETECT_OBJ_min, out minValue) || !int.TryParse(DETECT_OBJ_max, out maxValue))
                return "Custom";

            if (IsSensitivityPresetMatch("VeryStrong", minValue, maxValue, FRAME_VALUE))
                return "VeryStrong";
            if (IsSensitivityPresetMatch("Strong", minValue, maxValue, FRAME_VALUE))
                return "Strong";
            if (IsSensitivityPresetMatch("Normal", minValue, maxValue, FRAME_VALUE))
                return "Normal";
            if (IsSensitivityPresetMatch("Weak", minValue, maxValue, FRAME_VALUE))
                return "Weak";
            if (IsSensitivityPresetMatch("VeryWeak", minValue, maxValue, FRAME_VALUE))
                return "VeryWeak";

            return "Custom";
        }

        /// <summary>
        /// Matches only when all three values equal the named preset; a name
        /// TryGetSensitivityPreset does not know never matches.
        /// </summary>
        private bool IsSensitivityPresetMatch(string mode, int minValue, int maxValue, int frameValue)
        {
            int presetMinValue;
            int presetMaxValue;
            int presetFrameValue;

            return TryGetSensitivityPreset(mode, out presetMinValue, out presetMaxValue, out presetFrameValue)
                && minValue == presetMinValue
                && maxValue == presetMaxValue
                && frameValue == presetFrameValue;
        }

        /// <summary>
        /// Both outputs start at zero so they are assigned on every failing path. Example: min
        /// "300" fails the 0 to 255 range check, and min 50 with max 40 fails the order check; each
        /// failure shows a message and returns false.
        /// </summary>
        private bool TryGetDetectObjectValues(out int minValue, out int maxValue)
        {
            minValue = 0;
            maxValue = 0;

            if (!int.TryParse(DETECT_OBJ_min, out minValue) || !int.TryParse(DETECT_OBJ_max, out maxValue))
            {
                ShowModalMessageBoxAsync("0~255의 정수를 입력해 주세요.");
                return false;
            }

            if (minValue < 0 || minValue > 255 || maxValue < 0 || maxValue > 255)
            {
                ShowModalMessageBoxAsync("0~255의 정수를 입력해 주세요.");
                return false;
            }

            if (minValue > maxValue)
            {
                ShowModalMessageBoxAsync("최솟값은 최댓값보다 클 수 없습니다.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// The two bounds occupy bytes 4 and 5; the cast keeps only the low eight bits, which is
        /// why Settings_Save_All validates the 0 to 255 range first and the presets stay inside it.
        /// </summary>
        private void SendDetectObjectSave(int minValue, int maxValue)
        {
            byte[] msg;
            model.Make_Header(DETECT_OBJ_SAVE, out msg);
            msg[4] = (byte)minValue;
            msg[5] = (byte)maxValue;
            model.Send_MSG(msg);
        }

        /// <summary>
        /// Maintain time is written from offset 4 with no range check in this method.
        /// </summary>
        private void SendMaintainTimeSave()
        {
            byte[] msg;
            model.Make_Header(MAINTAIN_TIME_SAVE, out msg);
            Data_Filter.Int_to_4Byte(MAINTAIN_TIME, msg, 4);
            model.Send_MSG(msg);
        }

        /// <summary>
        /// The parameterless overload sends the current FRAME_VALUE; the preset path passes the
        /// preset value directly.
        /// </summary>
        private void SendFrameSave()
        {
            SendFrameSave(FRAME_VALUE);
        }

        private void SendFrameSave(int frameValue)
        {
            byte[] msg;
            model.Make_Header(FRAME_SAVE, out msg);
            Data_Filter.Int_to_4Byte(frameValue, msg, 4);
            model.Send_MSG(msg);
        }
        public ICommand Config_Load_All_Command { get; set; }
        /// <summary>
        /// Asks the model to load the configuration immediately, only when connected and in a
        /// config mode.
        /// </summary>
        private void Config_Load_All()
        {
            ExecuteIfReady(() => model.RequestConfigDataLoadNow());
        }

        public ICommand Sensor_Reboot_Command { get; set; }
        /// <summary>
        /// Sends REBOOT only in a config mode and tells the user to reconnect if the link drops.
        /// </summary>
        public void Sensor_Reboot()
        {
            if (Connected)
            {
                if (Mode)
                {
                    byte[] msg;
                    model.Make_Header(REBOOT, out msg);
                    model.Send_MSG(msg);
                    ShowModalMessageBoxAsync("장치를 재시작합니다. 연결이 끊기면 다시 연결해 주세요.");
                }
                else
                    ShowModalMessageBoxAsync("간단 설정 또는 세부 설정으로 전환해 주세요.");
            }
            else
                ShowModalMessageBoxAsync("먼저 장치에 연결해 주세요.");
        }

        public ICommand Zone_Saved_Command { get; set; }
        /// <summary>
        /// The four zone save methods differ only in the model fields read and the zone index at
        /// byte 20 (0 to 3): left and top are written from offset 4, right and bottom from offset
        /// 12.
        /// </summary>
        public void Zone_Saved()
        {
            ExecuteIfReady(() =>
            {
                byte[] msg;
                model.Make_Header(ZONE_SAVE, out msg);
                Data_Filter.Int_to_Byte(model.Zone_Left, model.Zone_Top, msg, 4);
                Data_Filter.Int_to_Byte(model.Zone_Right, model.Zone_Bottom, msg, 12);
                msg[20] = 0; // 구역 값
                model.Send_MSG(msg);
            });
        }
        public ICommand Zone_Saved_Command_2 { get; set; }
        public void Zone_Saved_2()
        {
            ExecuteIfReady(() =>
            {
                byte[] msg;
                model.Make_Header(ZONE_SAVE, out msg);
                Data_Filter.Int_to_Byte(model.Zone_Left_2, model.Zone_Top_2, msg, 4);
                Data_Filter.Int_to_Byte(model.Zone_Right_2, model.Zone_Bottom_2, msg, 12);
                msg[20] = 1; // 구역 값
                model.Send_MSG(msg);
            });
        }
        public ICommand Zone_Saved_Command_3 { get; set; }
        public void Zone_Saved_3()
        {
            ExecuteIfReady(() =>
            {
                byte[] msg;
                model.Make_Header(ZONE_SAVE, out msg);
                Data_Filter.Int_to_Byte(model.Zone_Left_3, model.Zone_Top_3, msg, 4);
                Data_Filter.Int_to_Byte(model.Zone_Right_3, model.Zone_Bottom_3, msg, 12);
                msg[20] = 2; // 구역 값
                model.Send_MSG(msg);
            });
        }

        public ICommand Zone_Saved_Command_4 { get; set; }
        public void Zone_Saved_4()
        {
            ExecuteIfReady(() =>
            {
                byte[] msg;
                model.Make_Header(ZONE_SAVE, out msg);
                Data_Filter.Int_to_Byte(model.Zone_Left_4, model.Zone_Top_4, msg, 4);
                Data_Filter.Int_to_Byte(model.Zone_Right_4, model.Zone_Bottom_4, msg, 12);
                msg[20] = 3; // 구역 값
                model.Send_MSG(msg);
            });
        }

        /// <summary>
        /// Same checks and messages as the inline Connected and Mode tests in the other handlers,
        /// in the same order: connection first, then config mode.
        /// </summary>
        private bool EnsureReady()
        {
            if (!Connected)
            {
                ShowModalMessageBoxAsync("먼저 장치에 연결해 주세요.");
                return false;
            }
            if (!Mode)
            {
                ShowModalMessageBoxAsync("간단 설정 또는 세부 설정으로 전환해 주세요.");
                return false;
            }
            return true;
        }

        private void ExecuteIfReady(Action work)
        {
            if (EnsureReady()) work();
        }

        /// <summary>
        /// Callable from any thread. Off the UI thread it uses the synchronous Invoke, so the
        /// caller's point arrays have been read into the canvas before this returns; with no
        /// application dispatcher nothing is drawn.
        /// </summary>
        public void RenderLiveDots(Point[] points, int count, Point[] visibilityPoints, int visibilityCount, Point sensorOrigin)
        {
            Dispatcher dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
                return;

            if (dispatcher.CheckAccess())
            {
                RenderLiveDotsOnUi(points, count, visibilityPoints, visibilityCount, sensorOrigin);
                return;
            }

            dispatcher.Invoke(() => RenderLiveDotsOnUi(points, count, visibilityPoints, visibilityCount, sensorOrigin));
        }

        private void RenderLiveDotsOnUi(Point[] points, int count, Point[] visibilityPoints, int visibilityCount, Point sensorOrigin)
        {
            // The dot canvas is checked here, while RenderLiveVisibilityOnUi checks its own canvas
            // separately.
            if (points == null || mainWindow?.Live_Viewer_Dot == null)
                return;

            // Clamps count to the array length and to zero: count 500 with 300 points draws 300,
            // and a negative count draws none and collapses every pooled dot.
            int validCount = Math.Max(0, Math.Min(count, points.Length));
            // The visibility fan is updated on every frame, even when there are no dots to draw.
            RenderLiveVisibilityOnUi(visibilityPoints, visibilityCount, sensorOrigin);
            Canvas target = mainWindow.Live_Viewer_Dot;
            EnsureLiveDotPool(target, validCount);

            for (int Index = 0; Index < validCount; Index++)
            {
                Ellipse dot = liveDotPool[Index];
                Canvas.SetLeft(dot, points[Index].X - (LiveDotSize / 2.0));
                Canvas.SetTop(dot, points[Index].Y - (LiveDotSize / 2.0));
                // Visibility is written only when it differs, so unchanged dots do not cause extra
                // layout work.
                if (dot.Visibility != Visibility.Visible)
                    dot.Visibility = Visibility.Visible;
            }

            // Dots left over from a larger earlier frame are collapsed instead of being removed
            // from the canvas.
            for (int Index = validCount; Index < liveDotPool.Count; Index++)
            {
                if (liveDotPool[Index].Visibility != Visibility.Collapsed)
                    liveDotPool[Index].Visibility = Visibility.Collapsed;
            }
        }

        private void RenderLiveVisibilityOnUi(Point[] points, int count, Point sensorOrigin)
        {
            Canvas target = mainWindow?.Live_Viewer_Visibility;
            if (target == null)
                return;

            EnsureLiveVisibilityPaths(target);

            // New geometries are built every frame and swapped onto the two reused paths; a null
            // point array is treated as zero points.
            PathGeometry fillGeometry = new PathGeometry();
            PathGeometry boundaryGeometry = new PathGeometry();
            int validCount = points == null ? 0 : Math.Max(0, Math.Min(count, points.Length));
            AddLiveVisibilitySegment(fillGeometry, boundaryGeometry, points, 0, validCount, sensorOrigin);
            // AddLiveVisibilitySegment adds to both geometries together or to neither, so the fill
            // and boundary are shown or hidden as a pair.
            bool hasVisibility = fillGeometry.Figures.Count > 0;

            liveVisibilityFillPath.Data = hasVisibility ? fillGeometry : null;
            liveVisibilityBoundaryPath.Data = boundaryGeometry.Figures.Count > 0 ? boundaryGeometry : null;
            liveVisibilityFillPath.Visibility = hasVisibility ? Visibility.Visible : Visibility.Collapsed;
            liveVisibilityBoundaryPath.Visibility = boundaryGeometry.Figures.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The fill path is added to the canvas before the boundary path, so the outline is drawn
        /// on top of the fill.
        /// </summary>
        private void EnsureLiveVisibilityPaths(Canvas target)
        {
            if (liveVisibilityFillPath == null)
            {
                liveVisibilityFillPath = new Path
                {
                    Fill = LiveVisibilityFillBrush,
                    IsHitTestVisible = false,
                    SnapsToDevicePixels = false,
                };
            }

            if (liveVisibilityBoundaryPath == null)
            {
                liveVisibilityBoundaryPath = new Path
                {
                    Stroke = LiveVisibilityBoundaryBrush,
                    StrokeThickness = 1.25,
                    IsHitTestVisible = false,
                    SnapsToDevicePixels = false,
                };
            }

            if (liveVisibilityFillPath.Parent == null)
                target.Children.Add(liveVisibilityFillPath);

            if (liveVisibilityBoundaryPath.Parent == null)
                target.Children.Add(liveVisibilityBoundaryPath);
        }

        /// <summary>
        /// 센서 원점에서 연속 측정 점까지 삼각 부채꼴을 만든다.
        /// </summary>
        private static void AddLiveVisibilitySegment(
            PathGeometry fillGeometry,
            PathGeometry boundaryGeometry,
            Point[] points,
            int startIndex,
            int endIndex,
            Point sensorOrigin)
        {
            // A segment with fewer than two points adds nothing, so both paths are hidden for that
            // frame.
            if (endIndex - startIndex < 2)
                return;

            // The fill runs from the sensor origin through every point and closes back to the
            // origin; the boundary starts at the first point and is left open. Example with points
            // A, B, C: fill O-A-B-C-O, boundary A-B-C.
            PathFigure fillFigure = new PathFigure
            {
                StartPoint = sensorOrigin,
                IsClosed = true,
                IsFilled = true,
            };
            PathFigure boundaryFigure = new PathFigure
            {
                StartPoint = points[startIndex],
                IsClosed = false,
                IsFilled = false,
            };

            for (int Index = startIndex; Index < endIndex; Index++)
            {
                fillFigure.Segments.Add(new LineSegment(points[Index], true));
                if (Index > startIndex)
                    boundaryFigure.Segments.Add(new LineSegment(points[Index], true));
            }

            fillGeometry.Figures.Add(fillFigure);
            boundaryGeometry.Figures.Add(boundaryFigure);
        }

        /// <summary>
        /// Pooled dots that lost their parent, for example after All_UI_RESET cleared the canvas,
        /// are re-added before the pool grows; new dots are added to the canvas as they are
        /// created.
        /// </summary>
        private void EnsureLiveDotPool(Canvas target, int count)
        {
            for (int Index = 0; Index < liveDotPool.Count; Index++)
            {
                if (liveDotPool[Index].Parent == null)
                    target.Children.Add(liveDotPool[Index]);
            }

            while (liveDotPool.Count < count)
            {
                Ellipse dot = CreateViewerDot(LiveDotSize, LiveDotBrush, 0.92);
                liveDotPool.Add(dot);
                target.Children.Add(dot);
            }
        }

        /// <summary>
        /// Dots ignore hit testing, so they do not intercept mouse input meant for controls beneath
        /// them.
        /// </summary>
        private static Ellipse CreateViewerDot(double size, Brush fill, double opacity)
        {
            return new Ellipse
            {
                Width = size,
                Height = size,
                Fill = fill,
                Opacity = opacity,
                IsHitTestVisible = false,
                SnapsToDevicePixels = false,
            };
        }

        /// <summary>
        /// A frozen brush cannot be modified afterwards and can be shared across threads and every
        /// element that uses it.
        /// </summary>
        private static Brush CreateFrozenBrush(Color color)
        {
            SolidColorBrush brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Clears nine viewer canvases on the UI thread. The pooled dots and visibility paths
        /// remain in their fields and are re-added on the next render.
        /// </summary>
        public void All_UI_RESET()
        {
            RunOnUi(() =>
            {
                if (mainWindow == null)
                    return;
                mainWindow.Live_Viewer_Dot.Children.Clear();
                mainWindow.Live_Viewer_Visibility.Children.Clear();
                mainWindow.Live_Viewer_Background.Children.Clear();
                mainWindow.Live_Viewer_BackgroundOffset.Children.Clear();
                mainWindow.Live_Viewer_BackgroundClusters.Children.Clear();
                mainWindow.Live_Viewer_Zone.Children.Clear();
                mainWindow.Live_Viewer_Zone_2.Children.Clear();
                mainWindow.Live_Viewer_Zone_3.Children.Clear();
                mainWindow.Live_Viewer_Zone_4.Children.Clear();
            });
        }

        #region 
        /// <summary>
        /// Goes through the Heart_BIT setter, so duplicate colours are ignored and the status badge
        /// is refreshed.
        /// </summary>
        public void Set_Heart_BIT(string Color)
        {
            Heart_BIT = Color;
        }

        /// <summary>
        /// Async void and not awaited by any caller here; the one-millisecond delay lets the
        /// calling handler finish before the modal box opens.
        /// </summary>
        public async void ShowModalMessageBoxAsync(string message)
        {
            await Task.Delay(1);
            ThemedMessageBox.Show(message, "LZR 설정 콘솔");
        }

        /// <summary>
        /// Does nothing without a dispatcher or once dispatcher shutdown has started. On the UI
        /// thread the action runs immediately; from other threads it is queued with BeginInvoke and
        /// the caller does not wait.
        /// </summary>
        private static void RunOnUi(Action action)
        {
            Dispatcher dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted)
                return;

            if (dispatcher.CheckAccess())
                action();
            else
                dispatcher.BeginInvoke(action);
        }
        #endregion
    }
}
