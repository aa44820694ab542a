/*
 * Builds the main window entirely in code. InitializeComponent creates every named control into
 * the fields below and wires their event handlers. It lays the controls out on a two-row,
 * two-column root grid through Cell and Split, and binds them by property name to a new
 * MainViewModel set as DataContext; _contentLoaded makes any later call return at once. The
 * private structs carry points, lines, sample windows and rectangles for the calibration,
 * background-offset and auto-zone work, and Make_Zone_Info copies the four zones' bounds from
 * Mymodel on the UI thread. InitializeComponent ends with Reset_bar and EndZoneEdit(true), so both
 * run against the finished tree.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using GUI.ViewModel;
using System.Windows.Documents;
using System.Collections.Generic;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace GUI.View
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static, so every window instance shares these brushes; cone fill and stroke differ only
        /// in alpha, e.g. 0x16 is 22 of 255, about 9% opacity, against 0x5C, 92 of 255, about 36%.
        /// </summary>
        private static readonly Brush DetectionConeFillBrush = CreateFrozenBrush(Color.FromArgb(0x16, 0x25, 0xD0, 0xC7));
        private static readonly Brush DetectionConeStrokeBrush = CreateFrozenBrush(Color.FromArgb(0x5C, 0x25, 0xD0, 0xC7));
        private static readonly Brush BackgroundDotBrush = CreateFrozenBrush(Color.FromRgb(0xFF, 0x5C, 0x74));
        private static readonly Brush BackgroundOffsetDotBrush = CreateFrozenBrush(Color.FromRgb(0x57, 0xF2, 0x8E));
        /// <summary>
        /// The offset dots and the cluster outline use the same opaque colour, and the cluster fill
        /// repeats it at alpha 0x16 so a box stays see-through over its points.
        /// </summary>
        private static readonly Brush BackgroundOffsetClusterStrokeBrush = CreateFrozenBrush(Color.FromRgb(0x57, 0xF2, 0x8E));
        private static readonly Brush BackgroundOffsetClusterFillBrush = CreateFrozenBrush(Color.FromArgb(0x16, 0x57, 0xF2, 0x8E));

        // 화면 구성 요소.
        private bool _contentLoaded;

        /// <summary>
        /// Set as the window's Content: row 0 sizes to the status bar and window buttons, row 1
        /// takes the rest; column 0 is fixed at 440 for the settings, column 1 takes the remaining
        /// width for the viewer.
        /// </summary>
        internal Grid Main_WIndow;
        /// <summary>
        /// The four window buttons share row 0, column 1, right-aligned and 40 wide, each right
        /// margin 44 larger than the next button's, giving the order help, minimise, maximise,
        /// close; all but the help button draw their captions in Marlett.
        /// </summary>
        internal Button Onboarding_Help_Btn;
        internal Button Min_Btn;
        internal Button Max_Btn;
        internal Button Close_Btn;
        /// <summary>
        /// Split into six auto-height rows, one per group in the order connection, mode,
        /// sensitivity, object size, maintain time, install position; each group gets a header
        /// TextBlock spanning all its columns in row 0.
        /// </summary>
        internal Grid Config_Tab;
        internal Grid IP설정;
        /// <summary>
        /// Read-only and bound one way to Debug_Value, so typing can't write back; it spans all six
        /// columns of the connection group's row 3.
        /// </summary>
        internal TextBox Debug;
        /// <summary>
        /// The four address parts and the port fill row 1, columns 1 to 5, bound to IP_1 to IP_4
        /// and PORT and enabled by ConnectionEndpointEditorEnabled.
        /// </summary>
        internal TextBox IP_1_Text;
        internal TextBox IP_2_Text;
        internal TextBox IP_3_Text;
        internal TextBox IP_4_Text;
        internal TextBox IP_Port_Text;
        internal Button Board_Toggle_btn;
        internal Button IP_Connect_Btn;
        internal Button IP_Config_Btn;
        internal Button Sensor_Reboot_Btn;
        internal Grid 모드선택;
        internal Grid Mode_Bar_Grid;
        /// <summary>
        /// Three accent bars, 3 high, under the mode buttons; the storyboards keyed Use_Mode,
        /// Simple_Config_Mode and Detail_Config_Mode in Mode_Bar_Grid's resources fade one bar in
        /// and the other two out.
        /// </summary>
        internal Border Mode_Use_bar;
        internal Border Mode_SimpleConfig_bar;
        internal Border Mode_DetailConfig_bar;
        internal Button Use_Mode_Btn;
        internal Button Simple_Config_Mode_Btn;
        internal Button Detail_Config_Mode_Btn;
        internal Button Config_Load_All_Btn;
        internal Grid SensitivityPresetBar;
        /// <summary>
        /// Bound one way to a path built from the button's name, e.g. IsSensitivityNormalSelected,
        /// so the checked state comes only from the view model and a click runs the command without
        /// writing IsChecked back.
        /// </summary>
        internal ToggleButton Sensitivity_VeryStrong_Btn;
        internal ToggleButton Sensitivity_Strong_Btn;
        internal ToggleButton Sensitivity_Normal_Btn;
        internal ToggleButton Sensitivity_Weak_Btn;
        internal ToggleButton Sensitivity_VeryWeak_Btn;
        internal Grid 물체크기;
        internal TextBox Detect_Obj_Value_min;
        /// <summary>
        /// The canvas is DetectObjectThumbSize high, with a 4-high track and fill centred at
        /// (DetectObjectThumbSize - 4) / 2. Both thumbs share one DragDelta and one DragCompleted
        /// handler, and both text boxes share theirs, so the handlers must tell the sender apart.
        /// </summary>
        internal Grid DetectObj_RangeHost;
        internal Canvas DetectObj_RangeCanvas;
        internal Border DetectObj_RangeTrack;
        internal Border DetectObj_RangeFill;
        internal Thumb DetectObj_MinThumb;
        internal Thumb DetectObj_MaxThumb;
        internal TextBox Detect_Obj_Value_max;
        internal Grid 유지시간;
        internal TextBox Maintain_Time;
        internal TextBox Frame_Value;
        internal Button Settings_Save_All_Btn;
        internal Grid 설치위치;
        internal Grid 설치관련_로직;
        /// <summary>
        /// One bar per install button, 3 high at the bottom of the same cell of a 3x3 grid. The
        /// cells are 0, 1, 2, 3, 5, 6, 7, 8, so the centre cell stays empty; index 4 takes cell 5,
        /// row 5 / 3 = 1, column 5 % 3 = 2. The buttons keep a bottom margin of 7 so the bar shows
        /// below them.
        /// </summary>
        internal Border Install_bar;
        internal Border Install_Center_bar;
        internal Border Install_Right_bar;
        internal Border Install_MiddleLeft_bar;
        internal Border Install_MiddleRight_bar;
        internal Border Install_BottomLeft_bar;
        internal Border Install_BottomCenter_bar;
        internal Border Install_BottomRight_bar;
        internal Image Sensor_Position;
        internal Image Sensor_Position_Center;
        internal Image Sensor_Position_Right;
        internal Image Sensor_Position_MiddleLeft;
        internal Image Sensor_Position_MiddleRight;
        internal Image Sensor_Position_BottomLeft;
        internal Image Sensor_Position_BottomCenter;
        internal Image Sensor_Position_BottomRight;
        internal Button Left_install_Btn;
        internal Button Center_install_Btn;
        internal Button Right_install_Btn;
        internal Button MiddleLeft_install_Btn;
        internal Button MiddleRight_install_Btn;
        internal Button BottomLeft_install_Btn;
        internal Button BottomCenter_install_Btn;
        internal Button BottomRight_install_Btn;
        internal Button Viewer_LayerMenu_Btn;
        internal Grid Zoom_Control;
        /// <summary>
        /// Sits in a 36-high, seven-column strip at the top of the viewer cell, with a right margin
        /// of 90 that leaves room for the right-aligned layer menu button; auto-calibrate and the
        /// stepper take their visibility from separate view-model properties.
        /// </summary>
        internal Button Install_Degree_Auto_Calibrate_Btn;
        internal Button Install_Degree_Decrease_Btn;
        internal TextBox Install_Degree_Value;
        internal Button Install_Degree_Increase_Btn;
        /// <summary>
        /// Runs Background_Save_Command and has no click handler; like Config_Load_All_Btn it is
        /// enabled by ConfigControlsEnabled.
        /// </summary>
        internal Button Background_Save_Btn;
        /// <summary>
        /// Ranges from ZoomMin to ZoomMax, and each change goes to Zoom_Slider_ValueChanged.
        /// </summary>
        internal Slider Zoom_Slider;
        internal Grid 라이브뷰;
        /// <summary>
        /// Clips to its bounds so drawing outside the frame is cut off; its host cell has top and
        /// bottom margins of 40 and 150, leaving room for the toolbar strip above and the zone
        /// editor below.
        /// </summary>
        internal Grid Live_Data_Frame;
        /// <summary>
        /// The layer canvases sit over Live_View in Live_Data_Frame, in this order. Later layers
        /// draw on top, so zones cover the points and points cover the background.
        /// </summary>
        internal Canvas Live_View;
        internal Canvas Live_Viewer_Fov;
        internal Canvas Live_Viewer_Visibility;
        internal Canvas Live_Viewer_Background;
        internal Canvas Live_Viewer_BackgroundOffset;
        internal Canvas Live_Viewer_BackgroundClusters;
        internal Canvas Live_Viewer_Dot;
        internal Canvas Live_Viewer_Zone;
        internal Canvas Live_Viewer_Zone_2;
        internal Canvas Live_Viewer_Zone_3;
        internal Canvas Live_Viewer_Zone_4;
        /// <summary>
        /// Starts collapsed, top-right on white. Its four toggles carry the tags Live, Background,
        /// Fov and Zone and share one Checked and one Unchecked handler, so those handlers tell
        /// layers apart by Tag; IsChecked is set to true after the handlers are attached, so each
        /// Checked handler already runs during InitializeComponent.
        /// </summary>
        internal Border Viewer_LayerMenu;
        internal ToggleButton Viewer_Live_Layer_Toggle;
        internal ToggleButton Viewer_Background_Layer_Toggle;
        internal ToggleButton Viewer_Fov_Layer_Toggle;
        internal ToggleButton Viewer_Zone_Layer_Toggle;
        /// <summary>
        /// Five labels each along the top and bottom and three each along the left and right, added
        /// to Live_Data_Frame after the canvases so they draw above them, text centred in each box.
        /// </summary>
        internal TextBlock Grid_XTop0;
        internal TextBlock Grid_XTop1;
        internal TextBlock Grid_XTop2;
        internal TextBlock Grid_XTop3;
        internal TextBlock Grid_XTop4;
        internal TextBlock Grid_XBottom0;
        internal TextBlock Grid_XBottom1;
        internal TextBlock Grid_XBottom2;
        internal TextBlock Grid_XBottom3;
        internal TextBlock Grid_XBottom4;
        internal TextBlock Grid_YLeft0;
        internal TextBlock Grid_YLeft1;
        internal TextBlock Grid_YLeft2;
        internal TextBlock Grid_YRight0;
        internal TextBlock Grid_YRight1;
        internal TextBlock Grid_YRight2;
        /// <summary>
        /// Eight images, one per install position, added after the labels so they draw over them.
        /// </summary>
        internal Grid Live_Frame_Sensor_Layer;
        internal Image Live_Frame_Sensor_TopLeft;
        internal Image Live_Frame_Sensor_TopCenter;
        internal Image Live_Frame_Sensor_TopRight;
        internal Image Live_Frame_Sensor_MiddleLeft;
        internal Image Live_Frame_Sensor_MiddleRight;
        internal Image Live_Frame_Sensor_BottomLeft;
        internal Image Live_Frame_Sensor_BottomCenter;
        internal Image Live_Frame_Sensor_BottomRight;
        internal Grid 영역저장하기;
        internal Button Zone_Save_Btn_1;
        internal Button Zone_Save_Btn_2;
        internal Button Zone_Save_Btn_3;
        internal Button Zone_Save_Btn_4;
        /// <summary>
        /// The coordinate boxes start with the text 0 and have no binding here; each takes two
        /// columns of the zone editor's row 2.
        /// </summary>
        internal TextBox x1_Value;
        internal TextBox y1_Value;
        internal TextBox x2_Value;
        internal TextBox y2_Value;
        /// <summary>
        /// Each zone's save button has both a click handler and its Zone_Saved_Command, so a click
        /// runs both; the reset buttons have handlers only.
        /// </summary>
        internal Button Zone_Saved_Btn_1;
        internal Button Zone_Reset_Btn_1;
        internal Button Zone_Saved_Btn_2;
        internal Button Zone_Reset_Btn_2;
        internal Button Zone_Saved_Btn_3;
        internal Button Zone_Reset_Btn_3;
        internal Button Zone_Saved_Btn_4;
        internal Button Zone_Reset_Btn_4;
        /// <summary>
        /// Sits in the bottom strip's auto-width column, outside the zone editor grid, so hiding
        /// the editor through ZoneEditorVisibility leaves it showing; its own visibility follows
        /// ZoneAutoVisibility.
        /// </summary>
        internal Button Zone_Auto_Set_Btn;
        /// <summary>
        /// Starts at opacity 0 and ignores hit tests, so it neither shows nor blocks clicks until
        /// something changes it; it is centred 174 above the bottom of the viewer cell, with
        /// DebugToastTranslate as its render transform.
        /// </summary>
        internal Border DebugToast;
        internal TranslateTransform DebugToastTranslate;
        internal TextBlock DebugToastText;
        /// <summary>
        /// Spans both rows and both columns of the root grid and starts collapsed; the four shade
        /// borders use black at alpha 0xB0, 176 of 255, and the highlight has a 2-wide accent
        /// border.
        /// </summary>
        internal Grid OnboardingOverlay;
        internal Canvas OnboardingCanvas;
        internal Border OnboardingShadeTop;
        internal Border OnboardingShadeLeft;
        internal Border OnboardingShadeRight;
        internal Border OnboardingShadeBottom;
        internal Border OnboardingHighlight;
        internal Border OnboardingCard;
        internal TextBlock OnboardingProgressText;
        internal Button OnboardingSkip_Btn;
        internal TextBlock OnboardingTitleText;
        internal TextBlock OnboardingDescriptionText;
        internal Border OnboardingHintPanel;
        internal TextBlock OnboardingHintText;
        internal Button OnboardingPrevious_Btn;
        internal Button OnboardingNext_Btn;

        // 배경 보정 계산용 벡터 정보.
        private struct CalibrationPoint
        {
            public CalibrationPoint(int index, double x, double y)
            {
                Index = index;
                X = x;
                Y = y;
            }

            public int Index { get; }
            public double X { get; }
            public double Y { get; }
        }

        // 배경 보정 차감 효과를 보여줄 클러스터 점 정보.
        // SensorPoint 는 보정 뒤 남은 물리 원본 거리 위치입니다.
        // ScreenPoint 는 배경 보정을 적용하기 전 원본 거리에서 계산한 화면 위치입니다.
        private struct BackgroundOffsetPoint
        {
            public BackgroundOffsetPoint(int beamIndex, Point sensorPoint, Point screenPoint)
            {
                BeamIndex = beamIndex;
                SensorPoint = sensorPoint;
                ScreenPoint = screenPoint;
            }

            public int BeamIndex { get; }
            public Point SensorPoint { get; }
            public Point ScreenPoint { get; }
        }

        // 오프셋 클러스터를 선으로 볼지, circular-ish cluster로 볼지 분류한 결과.
        private struct BackgroundOffsetAxisRun
        {
            /// <summary>
            /// Points holds the list by reference, so later changes to that list show through the
            /// run.
            /// </summary>
            public BackgroundOffsetAxisRun(List<BackgroundOffsetPoint> points, BackgroundOffsetClusterAxis axis)
            {
                Points = points;
                Axis = axis;
            }

            public List<BackgroundOffsetPoint> Points { get; }
            public BackgroundOffsetClusterAxis Axis { get; }
        }

        // Canvas에 그릴 클러스터 Box 정보.
        private struct BackgroundOffsetClusterBox
        {
            public BackgroundOffsetClusterBox(Rect bounds, BackgroundOffsetClusterAxis axis)
            {
                Bounds = bounds;
                Axis = axis;
            }

            public Rect Bounds { get; }
            public BackgroundOffsetClusterAxis Axis { get; }
        }

        // 보정 장비 중심을 원점으로 둔 직선의 법선 형태.
        private struct CalibrationLine
        {
            /// <summary>
            /// Holds the line NormalX * x + NormalY * y + Offset = 0; the constructor stores the
            /// normal as given and does not scale it to unit length.
            /// </summary>
            public CalibrationLine(double normalX, double normalY, double offset, double angleDegree)
            {
                NormalX = normalX;
                NormalY = normalY;
                Offset = offset;
                AngleDegree = angleDegree;
            }

            public double NormalX { get; }
            public double NormalY { get; }
            public double Offset { get; }
            public double AngleDegree { get; }

            /// <summary>
            /// With a unit normal this is the point's distance from the line; e.g. normal (0, 1),
            /// offset -500 and point (120, 530) give |0 + 530 - 500| = 30.
            /// </summary>
            public double GetResidual(CalibrationPoint point)
            {
                return Math.Abs((NormalX * point.X) + (NormalY * point.Y) + Offset);
            }
        }

        // 자동 설치각 계산에서 평가하는 연속 샘플 구간.
        private struct AutoCalibrateWindow
        {
            public AutoCalibrateWindow(int startIndex, int endIndex, List<int> indices, List<double> distances)
            {
                StartIndex = startIndex;
                EndIndex = endIndex;
                Indices = indices;
                Distances = distances;
            }

            public int StartIndex { get; }
            public int EndIndex { get; }
            public List<int> Indices { get; }
            public List<double> Distances { get; }
            /// <summary>
            /// A default-constructed window has null Indices, and Count then reads 0 instead of
            /// throwing.
            /// </summary>
            public int Count => Indices?.Count ?? 0;
        }

        // 후보 각도 하나를 구간 평가한 요약 결과.
        private struct AutoCalibrateCandidate
        {
            public AutoCalibrateCandidate(double degree, int usedCount, double spread, bool useXSpread, AutoCalibrateWindow window)
            {
                Degree = degree;
                UsedCount = usedCount;
                Spread = spread;
                UseXSpread = useXSpread;
                Window = window;
            }

            public double Degree { get; }
            public int UsedCount { get; }
            public double Spread { get; }
            public bool UseXSpread { get; }
            public AutoCalibrateWindow Window { get; }
            /// <summary>
            /// A spread of double.MaxValue fails this check, and so do infinity and NaN, since
            /// neither compares below MaxValue.
            /// </summary>
            public bool IsValid => UsedCount >= AutoCalibrateMinPoints &&
                                   Spread < double.MaxValue;
        }

        // 하나의 사각 영역 설정 상태.
        private struct AutoZoneRect
        {
            public AutoZoneRect(int left, int top, int right, int bottom)
            {
                Left = left;
                Top = top;
                Right = right;
                Bottom = bottom;
            }

            public int Left { get; }
            public int Top { get; }
            public int Right { get; }
            public int Bottom { get; }
            /// <summary>
            /// Both tests are strict, so an empty rectangle is invalid; e.g. Left 100 and Right 100
            /// give zero width.
            /// </summary>
            public bool IsValid => Right > Left && Bottom > Top;
        }

        // 자동 Zone 세팅에서 평가하는 센서 위치 샘플.
        private struct AutoZonePoint
        {
            public AutoZonePoint(int index, double depth, double lateral)
            {
                Index = index;
                Depth = depth;
                Lateral = lateral;
            }

            public int Index { get; }
            public double Depth { get; }
            public double Lateral { get; }
        }

        /// <summary>
        /// Called from another thread, it queues itself on the dispatcher and returns before the
        /// copy happens, so the caller can't rely on the fields being updated yet.
        /// </summary>
        public void Make_Zone_Info()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new Action(Make_Zone_Info), Array.Empty<object>()); return;
            }

            // Copies all sixteen bounds, edge by edge across the four zones, from Mymodel into the
            // window's zone fields.
            zone_left = Mymodel.Zone_Left;
            zone_left_2 = Mymodel.Zone_Left_2;
            zone_left_3 = Mymodel.Zone_Left_3;
            zone_left_4 = Mymodel.Zone_Left_4;

            zone_top = Mymodel.Zone_Top;
            zone_top_2 = Mymodel.Zone_Top_2;
            zone_top_3 = Mymodel.Zone_Top_3;
            zone_top_4 = Mymodel.Zone_Top_4;

            zone_right = Mymodel.Zone_Right;
            zone_right_2 = Mymodel.Zone_Right_2;
            zone_right_3 = Mymodel.Zone_Right_3;
            zone_right_4 = Mymodel.Zone_Right_4;

            zone_bottom = Mymodel.Zone_Bottom;
            zone_bottom_2 = Mymodel.Zone_Bottom_2;
            zone_bottom_3 = Mymodel.Zone_Bottom_3;
            zone_bottom_4 = Mymodel.Zone_Bottom_4;

            return;
        }

        // 화면 구성 및 이벤트 연결.
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            DataContext = new MainViewModel();

            MouseLeftButtonDown += Window_MouseLeftButtonDown;
            MouseWheel += MainWindow_MouseWheel;

            Main_WIndow = new Grid();
            Content = Main_WIndow;

            // 상단 버튼
            Onboarding_Help_Btn = new Button();
            Onboarding_Help_Btn.Click += Onboarding_Help_Btn_Click;
            Min_Btn = new Button();
            Min_Btn.Click += Min_Btn_Click;
            Max_Btn = new Button();
            Max_Btn.Click += Max_Btn_Click;
            Close_Btn = new Button();
            Close_Btn.Click += Close_Btn_Click;
            Main_WIndow.Children.Add(Onboarding_Help_Btn);
            Main_WIndow.Children.Add(Min_Btn);
            Main_WIndow.Children.Add(Max_Btn);
            Main_WIndow.Children.Add(Close_Btn);

            Config_Tab = new Grid();
            Main_WIndow.Children.Add(Config_Tab);

            // IP 설정
            IP설정 = new Grid();
            Debug = new TextBox();
            IP_1_Text = new TextBox();
            IP_2_Text = new TextBox();
            IP_3_Text = new TextBox();
            IP_4_Text = new TextBox();
            IP_Port_Text = new TextBox();
            Board_Toggle_btn = new Button();
            IP_Connect_Btn = new Button();
            IP_Config_Btn = new Button();
            Sensor_Reboot_Btn = new Button();
            IP설정.Children.Add(Debug);
            IP설정.Children.Add(IP_1_Text);
            IP설정.Children.Add(IP_2_Text);
            IP설정.Children.Add(IP_3_Text);
            IP설정.Children.Add(IP_4_Text);
            IP설정.Children.Add(IP_Port_Text);
            IP설정.Children.Add(Board_Toggle_btn);
            IP설정.Children.Add(IP_Connect_Btn);
            IP설정.Children.Add(IP_Config_Btn);
            IP설정.Children.Add(Sensor_Reboot_Btn);
            Config_Tab.Children.Add(IP설정);

            // 모드 선택
            모드선택 = new Grid();
            Mode_Bar_Grid = new Grid();
            Mode_Use_bar = new Border();
            Mode_SimpleConfig_bar = new Border();
            Mode_DetailConfig_bar = new Border();
            Mode_Bar_Grid.Children.Add(Mode_Use_bar);
            Mode_Bar_Grid.Children.Add(Mode_SimpleConfig_bar);
            Mode_Bar_Grid.Children.Add(Mode_DetailConfig_bar);
            Use_Mode_Btn = new Button();
            Simple_Config_Mode_Btn = new Button();
            Detail_Config_Mode_Btn = new Button();
            Config_Load_All_Btn = new Button();
            모드선택.Children.Add(Mode_Bar_Grid);
            모드선택.Children.Add(Use_Mode_Btn);
            모드선택.Children.Add(Simple_Config_Mode_Btn);
            모드선택.Children.Add(Detail_Config_Mode_Btn);
            모드선택.Children.Add(Config_Load_All_Btn);
            Config_Tab.Children.Add(모드선택);

            // 감도 프리셋
            SensitivityPresetBar = new Grid();
            Sensitivity_VeryStrong_Btn = new ToggleButton();
            Sensitivity_Strong_Btn = new ToggleButton();
            Sensitivity_Normal_Btn = new ToggleButton();
            Sensitivity_Weak_Btn = new ToggleButton();
            Sensitivity_VeryWeak_Btn = new ToggleButton();
            SensitivityPresetBar.Children.Add(Sensitivity_VeryStrong_Btn);
            SensitivityPresetBar.Children.Add(Sensitivity_Strong_Btn);
            SensitivityPresetBar.Children.Add(Sensitivity_Normal_Btn);
            SensitivityPresetBar.Children.Add(Sensitivity_Weak_Btn);
            SensitivityPresetBar.Children.Add(Sensitivity_VeryWeak_Btn);
            Config_Tab.Children.Add(SensitivityPresetBar);

            // 물체 크기
            물체크기 = new Grid();
            물체크기.SizeChanged += DetectObjRange_SizeChanged;
            Detect_Obj_Value_min = new TextBox();
            Detect_Obj_Value_min.PreviewTextInput += DetectObjNumericOnly_PreviewTextInput;
            Detect_Obj_Value_min.TextChanged += DetectObjRangeText_TextChanged;
            Detect_Obj_Value_min.LostFocus += DetectObjRangeText_LostFocus;
            DetectObj_RangeHost = new Grid();
            DetectObj_RangeHost.MouseLeftButtonDown += DetectObjRange_MouseLeftButtonDown;
            DetectObj_RangeCanvas = new Canvas();
            DetectObj_RangeCanvas.SizeChanged += DetectObjRange_SizeChanged;
            DetectObj_RangeTrack = new Border();
            DetectObj_RangeFill = new Border();
            DetectObj_MinThumb = new Thumb();
            DetectObj_MinThumb.DragDelta += DetectObjRangeThumb_DragDelta;
            DetectObj_MinThumb.DragCompleted += DetectObjRangeThumb_DragCompleted;
            DetectObj_MaxThumb = new Thumb();
            DetectObj_MaxThumb.DragDelta += DetectObjRangeThumb_DragDelta;
            DetectObj_MaxThumb.DragCompleted += DetectObjRangeThumb_DragCompleted;
            DetectObj_RangeCanvas.Children.Add(DetectObj_RangeTrack);
            DetectObj_RangeCanvas.Children.Add(DetectObj_RangeFill);
            DetectObj_RangeCanvas.Children.Add(DetectObj_MinThumb);
            DetectObj_RangeCanvas.Children.Add(DetectObj_MaxThumb);
            DetectObj_RangeHost.Children.Add(DetectObj_RangeCanvas);
            Detect_Obj_Value_max = new TextBox();
            Detect_Obj_Value_max.PreviewTextInput += DetectObjNumericOnly_PreviewTextInput;
            Detect_Obj_Value_max.TextChanged += DetectObjRangeText_TextChanged;
            Detect_Obj_Value_max.LostFocus += DetectObjRangeText_LostFocus;
            물체크기.Children.Add(Detect_Obj_Value_min);
            물체크기.Children.Add(DetectObj_RangeHost);
            물체크기.Children.Add(Detect_Obj_Value_max);
            Config_Tab.Children.Add(물체크기);

            // 유지 시간
            유지시간 = new Grid();
            Maintain_Time = new TextBox();
            Frame_Value = new TextBox();
            Settings_Save_All_Btn = new Button();
            유지시간.Children.Add(Maintain_Time);
            유지시간.Children.Add(Frame_Value);
            유지시간.Children.Add(Settings_Save_All_Btn);
            Config_Tab.Children.Add(유지시간);

            // 설치 위치
            설치위치 = new Grid();
            설치관련_로직 = new Grid();
            Install_bar = new Border();
            Install_Center_bar = new Border();
            Install_Right_bar = new Border();
            Install_MiddleLeft_bar = new Border();
            Install_MiddleRight_bar = new Border();
            Install_BottomLeft_bar = new Border();
            Install_BottomCenter_bar = new Border();
            Install_BottomRight_bar = new Border();
            Sensor_Position = new Image();
            Sensor_Position_Center = new Image();
            Sensor_Position_Right = new Image();
            Sensor_Position_MiddleLeft = new Image();
            Sensor_Position_MiddleRight = new Image();
            Sensor_Position_BottomLeft = new Image();
            Sensor_Position_BottomCenter = new Image();
            Sensor_Position_BottomRight = new Image();
            Left_install_Btn = new Button();
            Left_install_Btn.Click += Left_install_Btn_Click;
            Center_install_Btn = new Button();
            Center_install_Btn.Click += Center_install_Btn_Click;
            Right_install_Btn = new Button();
            Right_install_Btn.Click += Right_install_Btn_Click;
            MiddleLeft_install_Btn = new Button();
            MiddleLeft_install_Btn.Click += MiddleLeft_install_Btn_Click;
            MiddleRight_install_Btn = new Button();
            MiddleRight_install_Btn.Click += MiddleRight_install_Btn_Click;
            BottomLeft_install_Btn = new Button();
            BottomLeft_install_Btn.Click += BottomLeft_install_Btn_Click;
            BottomCenter_install_Btn = new Button();
            BottomCenter_install_Btn.Click += BottomCenter_install_Btn_Click;
            BottomRight_install_Btn = new Button();
            BottomRight_install_Btn.Click += BottomRight_install_Btn_Click;
            설치관련_로직.Children.Add(Install_bar);
            설치관련_로직.Children.Add(Install_Center_bar);
            설치관련_로직.Children.Add(Install_Right_bar);
            설치관련_로직.Children.Add(Install_MiddleLeft_bar);
            설치관련_로직.Children.Add(Install_MiddleRight_bar);
            설치관련_로직.Children.Add(Install_BottomLeft_bar);
            설치관련_로직.Children.Add(Install_BottomCenter_bar);
            설치관련_로직.Children.Add(Install_BottomRight_bar);
            설치관련_로직.Children.Add(Sensor_Position);
            설치관련_로직.Children.Add(Sensor_Position_Center);
            설치관련_로직.Children.Add(Sensor_Position_Right);
            설치관련_로직.Children.Add(Sensor_Position_MiddleLeft);
            설치관련_로직.Children.Add(Sensor_Position_MiddleRight);
            설치관련_로직.Children.Add(Sensor_Position_BottomLeft);
            설치관련_로직.Children.Add(Sensor_Position_BottomCenter);
            설치관련_로직.Children.Add(Sensor_Position_BottomRight);
            설치관련_로직.Children.Add(Left_install_Btn);
            설치관련_로직.Children.Add(Center_install_Btn);
            설치관련_로직.Children.Add(Right_install_Btn);
            설치관련_로직.Children.Add(MiddleLeft_install_Btn);
            설치관련_로직.Children.Add(MiddleRight_install_Btn);
            설치관련_로직.Children.Add(BottomLeft_install_Btn);
            설치관련_로직.Children.Add(BottomCenter_install_Btn);
            설치관련_로직.Children.Add(BottomRight_install_Btn);
            설치위치.Children.Add(설치관련_로직);
            Config_Tab.Children.Add(설치위치);

            // 뷰어 레이어 메뉴 및 줌
            Viewer_LayerMenu_Btn = new Button();
            Viewer_LayerMenu_Btn.Click += Viewer_LayerMenu_Btn_Click;
            Main_WIndow.Children.Add(Viewer_LayerMenu_Btn);

            Zoom_Control = new Grid();
            Install_Degree_Auto_Calibrate_Btn = new Button();
            Install_Degree_Auto_Calibrate_Btn.Click += Install_Degree_Auto_Calibrate_Btn_Click;
            Install_Degree_Decrease_Btn = new Button();
            Install_Degree_Decrease_Btn.Click += Install_Degree_Decrease_Btn_Click;
            Install_Degree_Value = new TextBox();
            Install_Degree_Value.TextChanged += Install_Degree_Value_TextChanged;
            Install_Degree_Value.LostFocus += Install_Degree_Value_LostFocus;
            Install_Degree_Increase_Btn = new Button();
            Install_Degree_Increase_Btn.Click += Install_Degree_Increase_Btn_Click;
            Background_Save_Btn = new Button();
            Zoom_Slider = new Slider();
            Zoom_Slider.ValueChanged += Zoom_Slider_ValueChanged;
            Zoom_Control.Children.Add(Install_Degree_Auto_Calibrate_Btn);
            Zoom_Control.Children.Add(Install_Degree_Decrease_Btn);
            Zoom_Control.Children.Add(Install_Degree_Value);
            Zoom_Control.Children.Add(Install_Degree_Increase_Btn);
            Zoom_Control.Children.Add(Background_Save_Btn);
            Zoom_Control.Children.Add(Zoom_Slider);
            Main_WIndow.Children.Add(Zoom_Control);

            // 라이브 뷰
            라이브뷰 = new Grid();
            라이브뷰.SizeChanged += LiveViewerHost_SizeChanged;
            Live_Data_Frame = new Grid();
            Live_View = new Canvas();
            Live_Viewer_Fov = new Canvas();
            Live_Viewer_Visibility = new Canvas();
            Live_Viewer_Background = new Canvas();
            Live_Viewer_BackgroundOffset = new Canvas();
            Live_Viewer_BackgroundClusters = new Canvas();
            Live_Viewer_Dot = new Canvas();
            Live_Viewer_Zone = new Canvas();
            Live_Viewer_Zone_2 = new Canvas();
            Live_Viewer_Zone_3 = new Canvas();
            Live_Viewer_Zone_4 = new Canvas();
            // The layers sit over Live_View in the same cell, so they share its size and the grid
            // redraw, which clears Live_View, leaves them in place.
            Live_Data_Frame.Children.Add(Live_View);
            Live_Data_Frame.Children.Add(Live_Viewer_Fov);
            Live_Data_Frame.Children.Add(Live_Viewer_Visibility);
            Live_Data_Frame.Children.Add(Live_Viewer_Background);
            Live_Data_Frame.Children.Add(Live_Viewer_BackgroundOffset);
            Live_Data_Frame.Children.Add(Live_Viewer_BackgroundClusters);
            Live_Data_Frame.Children.Add(Live_Viewer_Dot);
            Live_Data_Frame.Children.Add(Live_Viewer_Zone);
            Live_Data_Frame.Children.Add(Live_Viewer_Zone_2);
            Live_Data_Frame.Children.Add(Live_Viewer_Zone_3);
            Live_Data_Frame.Children.Add(Live_Viewer_Zone_4);

            Viewer_LayerMenu = new Border();
            var layerMenuPanel = new StackPanel();
            Viewer_Live_Layer_Toggle = new ToggleButton();
            Viewer_Live_Layer_Toggle.Checked += ViewerLayerToggle_Checked;
            Viewer_Live_Layer_Toggle.Unchecked += ViewerLayerToggle_Unchecked;
            Viewer_Background_Layer_Toggle = new ToggleButton();
            Viewer_Background_Layer_Toggle.Checked += ViewerLayerToggle_Checked;
            Viewer_Background_Layer_Toggle.Unchecked += ViewerLayerToggle_Unchecked;
            Viewer_Fov_Layer_Toggle = new ToggleButton();
            Viewer_Fov_Layer_Toggle.Checked += ViewerLayerToggle_Checked;
            Viewer_Fov_Layer_Toggle.Unchecked += ViewerLayerToggle_Unchecked;
            Viewer_Zone_Layer_Toggle = new ToggleButton();
            Viewer_Zone_Layer_Toggle.Checked += ViewerLayerToggle_Checked;
            Viewer_Zone_Layer_Toggle.Unchecked += ViewerLayerToggle_Unchecked;
            layerMenuPanel.Children.Add(Viewer_Live_Layer_Toggle);
            layerMenuPanel.Children.Add(Viewer_Background_Layer_Toggle);
            layerMenuPanel.Children.Add(Viewer_Fov_Layer_Toggle);
            layerMenuPanel.Children.Add(Viewer_Zone_Layer_Toggle);
            Viewer_LayerMenu.Child = layerMenuPanel;
            Live_Data_Frame.Children.Add(Viewer_LayerMenu);

            Grid_XTop0 = new TextBlock();
            Grid_XTop1 = new TextBlock();
            Grid_XTop2 = new TextBlock();
            Grid_XTop3 = new TextBlock();
            Grid_XTop4 = new TextBlock();
            Grid_XBottom0 = new TextBlock();
            Grid_XBottom1 = new TextBlock();
            Grid_XBottom2 = new TextBlock();
            Grid_XBottom3 = new TextBlock();
            Grid_XBottom4 = new TextBlock();
            Grid_YLeft0 = new TextBlock();
            Grid_YLeft1 = new TextBlock();
            Grid_YLeft2 = new TextBlock();
            Grid_YRight0 = new TextBlock();
            Grid_YRight1 = new TextBlock();
            Grid_YRight2 = new TextBlock();
            Live_Data_Frame.Children.Add(Grid_XTop0);
            Live_Data_Frame.Children.Add(Grid_XTop1);
            Live_Data_Frame.Children.Add(Grid_XTop2);
            Live_Data_Frame.Children.Add(Grid_XTop3);
            Live_Data_Frame.Children.Add(Grid_XTop4);
            Live_Data_Frame.Children.Add(Grid_XBottom0);
            Live_Data_Frame.Children.Add(Grid_XBottom1);
            Live_Data_Frame.Children.Add(Grid_XBottom2);
            Live_Data_Frame.Children.Add(Grid_XBottom3);
            Live_Data_Frame.Children.Add(Grid_XBottom4);
            Live_Data_Frame.Children.Add(Grid_YLeft0);
            Live_Data_Frame.Children.Add(Grid_YLeft1);
            Live_Data_Frame.Children.Add(Grid_YLeft2);
            Live_Data_Frame.Children.Add(Grid_YRight0);
            Live_Data_Frame.Children.Add(Grid_YRight1);
            Live_Data_Frame.Children.Add(Grid_YRight2);

            Live_Frame_Sensor_Layer = new Grid();
            Live_Frame_Sensor_TopLeft = new Image();
            Live_Frame_Sensor_TopCenter = new Image();
            Live_Frame_Sensor_TopRight = new Image();
            Live_Frame_Sensor_MiddleLeft = new Image();
            Live_Frame_Sensor_MiddleRight = new Image();
            Live_Frame_Sensor_BottomLeft = new Image();
            Live_Frame_Sensor_BottomCenter = new Image();
            Live_Frame_Sensor_BottomRight = new Image();
            Live_Frame_Sensor_Layer.Children.Add(Live_Frame_Sensor_TopLeft);
            Live_Frame_Sensor_Layer.Children.Add(Live_Frame_Sensor_TopCenter);
            Live_Frame_Sensor_Layer.Children.Add(Live_Frame_Sensor_TopRight);
            Live_Frame_Sensor_Layer.Children.Add(Live_Frame_Sensor_MiddleLeft);
            Live_Frame_Sensor_Layer.Children.Add(Live_Frame_Sensor_MiddleRight);
            Live_Frame_Sensor_Layer.Children.Add(Live_Frame_Sensor_BottomLeft);
            Live_Frame_Sensor_Layer.Children.Add(Live_Frame_Sensor_BottomCenter);
            Live_Frame_Sensor_Layer.Children.Add(Live_Frame_Sensor_BottomRight);
            Live_Data_Frame.Children.Add(Live_Frame_Sensor_Layer);

            라이브뷰.Children.Add(Live_Data_Frame);
            Main_WIndow.Children.Add(라이브뷰);

            // 영역 저장
            영역저장하기 = new Grid();
            Zone_Save_Btn_1 = new Button();
            Zone_Save_Btn_1.Click += Zone_Save_Btn_1_Click;
            Zone_Save_Btn_2 = new Button();
            Zone_Save_Btn_2.Click += Zone_Save_Btn_2_Click;
            Zone_Save_Btn_3 = new Button();
            Zone_Save_Btn_3.Click += Zone_Save_Btn_3_Click;
            Zone_Save_Btn_4 = new Button();
            Zone_Save_Btn_4.Click += Zone_Save_Btn_4_Click;
            x1_Value = new TextBox();
            y1_Value = new TextBox();
            x2_Value = new TextBox();
            y2_Value = new TextBox();
            Zone_Saved_Btn_1 = new Button();
            Zone_Saved_Btn_1.Click += Zone_Saved_Btn_1_Click;
            Zone_Reset_Btn_1 = new Button();
            Zone_Reset_Btn_1.Click += Zone_Reset_Btn_1_Click;
            Zone_Saved_Btn_2 = new Button();
            Zone_Saved_Btn_2.Click += Zone_Saved_Btn_2_Click;
            Zone_Reset_Btn_2 = new Button();
            Zone_Reset_Btn_2.Click += Zone_Reset_Btn_2_Click;
            Zone_Saved_Btn_3 = new Button();
            Zone_Saved_Btn_3.Click += Zone_Saved_Btn_3_Click;
            Zone_Reset_Btn_3 = new Button();
            Zone_Reset_Btn_3.Click += Zone_Reset_Btn_3_Click;
            Zone_Saved_Btn_4 = new Button();
            Zone_Saved_Btn_4.Click += Zone_Saved_Btn_4_Click;
            Zone_Reset_Btn_4 = new Button();
            Zone_Reset_Btn_4.Click += Zone_Reset_Btn_4_Click;
            Zone_Auto_Set_Btn = new Button();
            Zone_Auto_Set_Btn.Click += Zone_Auto_Set_Btn_Click;
            var 영역편집 = new Grid();
            영역저장하기.Children.Add(영역편집);
            영역편집.Children.Add(Zone_Save_Btn_1);
            영역편집.Children.Add(Zone_Save_Btn_2);
            영역편집.Children.Add(Zone_Save_Btn_3);
            영역편집.Children.Add(Zone_Save_Btn_4);
            영역편집.Children.Add(x1_Value);
            영역편집.Children.Add(y1_Value);
            영역편집.Children.Add(x2_Value);
            영역편집.Children.Add(y2_Value);
            영역편집.Children.Add(Zone_Saved_Btn_1);
            영역편집.Children.Add(Zone_Reset_Btn_1);
            영역편집.Children.Add(Zone_Saved_Btn_2);
            영역편집.Children.Add(Zone_Reset_Btn_2);
            영역편집.Children.Add(Zone_Saved_Btn_3);
            영역편집.Children.Add(Zone_Reset_Btn_3);
            영역편집.Children.Add(Zone_Saved_Btn_4);
            영역편집.Children.Add(Zone_Reset_Btn_4);
            영역저장하기.Children.Add(Zone_Auto_Set_Btn);
            Main_WIndow.Children.Add(영역저장하기);

            // 디버그 토스트
            DebugToast = new Border();
            DebugToastTranslate = new TranslateTransform();
            DebugToast.RenderTransform = DebugToastTranslate;
            DebugToastText = new TextBlock();
            DebugToast.Child = DebugToastText;
            Main_WIndow.Children.Add(DebugToast);

            // 온보딩 오버레이
            OnboardingOverlay = new Grid();
            OnboardingOverlay.PreviewKeyDown += OnboardingOverlay_PreviewKeyDown;
            OnboardingOverlay.SizeChanged += OnboardingOverlay_SizeChanged;
            OnboardingCanvas = new Canvas();
            OnboardingShadeTop = new Border();
            OnboardingShadeLeft = new Border();
            OnboardingShadeRight = new Border();
            OnboardingShadeBottom = new Border();
            OnboardingHighlight = new Border();
            OnboardingCard = new Border();
            var onboardingCardPanel = new StackPanel();
            OnboardingProgressText = new TextBlock();
            OnboardingSkip_Btn = new Button();
            OnboardingSkip_Btn.Click += OnboardingSkip_Btn_Click;
            OnboardingTitleText = new TextBlock();
            OnboardingDescriptionText = new TextBlock();
            OnboardingHintPanel = new Border();
            OnboardingHintText = new TextBlock();
            OnboardingHintPanel.Child = OnboardingHintText;
            OnboardingPrevious_Btn = new Button();
            OnboardingPrevious_Btn.Click += OnboardingPrevious_Btn_Click;
            OnboardingNext_Btn = new Button();
            OnboardingNext_Btn.Click += OnboardingNext_Btn_Click;
            onboardingCardPanel.Children.Add(OnboardingProgressText);
            onboardingCardPanel.Children.Add(OnboardingSkip_Btn);
            onboardingCardPanel.Children.Add(OnboardingTitleText);
            onboardingCardPanel.Children.Add(OnboardingDescriptionText);
            onboardingCardPanel.Children.Add(OnboardingHintPanel);
            onboardingCardPanel.Children.Add(OnboardingPrevious_Btn);
            onboardingCardPanel.Children.Add(OnboardingNext_Btn);
            OnboardingCard.Child = onboardingCardPanel;
            OnboardingCanvas.Children.Add(OnboardingShadeTop);
            OnboardingCanvas.Children.Add(OnboardingShadeLeft);
            OnboardingCanvas.Children.Add(OnboardingShadeRight);
            OnboardingCanvas.Children.Add(OnboardingShadeBottom);
            OnboardingCanvas.Children.Add(OnboardingHighlight);
            OnboardingCanvas.Children.Add(OnboardingCard);
            OnboardingOverlay.Children.Add(OnboardingCanvas);
            Main_WIndow.Children.Add(OnboardingOverlay);

            // 배치, 명령과 바인딩
            var vm = (MainViewModel)DataContext;
            Brush accent = new SolidColorBrush(Color.FromRgb(0x25, 0xD0, 0xC7));
            Title = "LZR 설정 콘솔";
            Width = 1600;
            Height = 960;
            WindowStyle = WindowStyle.None;
            Main_WIndow.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Main_WIndow.RowDefinitions.Add(new RowDefinition());
            Main_WIndow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(440) });
            Main_WIndow.ColumnDefinitions.Add(new ColumnDefinition());

            // 상단: 장치 상태와 창 버튼
            var 상태표시 = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(8, 4, 8, 4) };
            var heartBitText = new TextBlock { Foreground = Brushes.White, Padding = new Thickness(8, 2, 8, 2) };
            Bind(heartBitText, TextBlock.TextProperty, nameof(MainViewModel.HeartBitStatusText));
            Bind(heartBitText, TextBlock.BackgroundProperty, nameof(MainViewModel.HeartBitStatusBrush));
            var frequencyText = new TextBlock { Margin = new Thickness(12, 2, 12, 2) };
            Bind(frequencyText, TextBlock.TextProperty, nameof(MainViewModel.HeaderFrequencyText));
            var versionText = new TextBlock { Margin = new Thickness(0, 2, 0, 2) };
            Bind(versionText, TextBlock.TextProperty, nameof(MainViewModel.BuildVersionText));
            상태표시.Children.Add(heartBitText);
            상태표시.Children.Add(frequencyText);
            상태표시.Children.Add(versionText);
            Main_WIndow.Children.Add(Cell(상태표시, 0, 0, 2));
            Button[] windowButtons = { Onboarding_Help_Btn, Min_Btn, Max_Btn, Close_Btn };
            string[] windowCaptions = { "안내", "0", "1", "r" };
            for (int i = 0; i < windowButtons.Length; i++)
            {
                Cell(windowButtons[i], 0, 1).Content = windowCaptions[i];
                windowButtons[i].Width = 40;
                windowButtons[i].HorizontalAlignment = HorizontalAlignment.Right;
                windowButtons[i].Margin = new Thickness(0, 4, 4 + 44 * (windowButtons.Length - 1 - i), 4);
                // 창 버튼 기호는 Marlett 글꼴로 그린다 (Max_Btn은 "1"과 "2"로 바뀐다).
                if (i > 0)
                    windowButtons[i].FontFamily = new FontFamily("Marlett");
            }

            // 왼쪽: 설정 묶음
            Cell(Config_Tab, 1, 0);
            Split(Config_Tab, 6, 1);
            Grid[] configGroups = { IP설정, 모드선택, SensitivityPresetBar, 물체크기, 유지시간, 설치위치 };
            string[] configHeaders = { "장치 연결 (센서 번호 · IP · 포트)", "동작 모드", "감지 감도", "물체 크기 (최소 ~ 최대)", "유지 시간(ms) · 프레임 값", "설치 위치" };
            int[] configRows = { 4, 3, 2, 2, 2, 2 };
            int[] configColumns = { 6, 4, 5, 3, 3, 1 };
            for (int i = 0; i < configGroups.Length; i++)
            {
                Cell(configGroups[i], i, 0).Margin = new Thickness(8, 6, 8, 6);
                Split(configGroups[i], configRows[i], configColumns[i]);
                configGroups[i].Children.Add(Cell(new TextBlock { Text = configHeaders[i], FontWeight = FontWeights.SemiBold }, 0, 0, configColumns[i]));
            }

            TextBox[] endpointBoxes = { IP_1_Text, IP_2_Text, IP_3_Text, IP_4_Text, IP_Port_Text };
            string[] endpointPaths = { "IP_1", "IP_2", "IP_3", "IP_4", "PORT" };
            for (int i = 0; i < endpointBoxes.Length; i++)
            {
                Cell(endpointBoxes[i], 1, i + 1);
                Bind(endpointBoxes[i], TextBox.TextProperty, endpointPaths[i]);
                Bind(endpointBoxes[i], IsEnabledProperty, nameof(MainViewModel.ConnectionEndpointEditorEnabled));
            }
            Cell(Board_Toggle_btn, 1, 0).Command = vm.Board_Toggle_Command;
            Board_Toggle_btn.ContentStringFormat = "센서 {0}";
            Bind(Board_Toggle_btn, ContentProperty, nameof(MainViewModel.Board_Toggle_Value));
            Bind(Board_Toggle_btn, IsEnabledProperty, nameof(MainViewModel.BoardToggleEnabled));
            Cell(IP_Connect_Btn, 2, 0, 2).Command = vm.IP_Connect_Command;
            Bind(IP_Connect_Btn, ContentProperty, nameof(MainViewModel.IP_Connect_Value));
            Cell(IP_Config_Btn, 2, 2, 2).Command = vm.IP_Config_Command;
            IP_Config_Btn.Content = "네트워크 설정";
            Cell(Sensor_Reboot_Btn, 2, 4, 2).Command = vm.Sensor_Reboot_Command;
            Sensor_Reboot_Btn.Content = "장치 재시작";
            Cell(Debug, 3, 0, 6).IsReadOnly = true;
            Bind(Debug, TextBox.TextProperty, nameof(MainViewModel.Debug_Value), BindingMode.OneWay);

            Button[] modeButtons = { Use_Mode_Btn, Simple_Config_Mode_Btn, Detail_Config_Mode_Btn, Config_Load_All_Btn };
            string[] modeCaptions = { "사용 모드", "간단 설정", "세부 설정", "전체 불러오기" };
            ICommand[] modeCommands = { vm.Use_Mode_Command, vm.Simple_Config_Mode_Command, vm.Detail_Config_Mode_Command, vm.Config_Load_All_Command };
            for (int i = 0; i < modeButtons.Length; i++)
            {
                Cell(modeButtons[i], 1, i).Content = modeCaptions[i];
                modeButtons[i].Command = modeCommands[i];
            }
            Bind(Config_Load_All_Btn, IsEnabledProperty, nameof(MainViewModel.ConfigControlsEnabled));
            Cell(Mode_Bar_Grid, 2, 0, 3);
            Split(Mode_Bar_Grid, 0, 3);
            Border[] modeBars = { Mode_Use_bar, Mode_SimpleConfig_bar, Mode_DetailConfig_bar };
            for (int i = 0; i < modeBars.Length; i++)
            {
                Cell(modeBars[i], 0, i).Height = 3;
                modeBars[i].Background = accent;
            }
            Mode_Bar_Grid.Resources["Use_Mode"] = OpacityStoryboard(Mode_Use_bar, Mode_SimpleConfig_bar, Mode_DetailConfig_bar);
            Mode_Bar_Grid.Resources["Simple_Config_Mode"] = OpacityStoryboard(Mode_SimpleConfig_bar, Mode_Use_bar, Mode_DetailConfig_bar);
            Mode_Bar_Grid.Resources["Detail_Config_Mode"] = OpacityStoryboard(Mode_DetailConfig_bar, Mode_Use_bar, Mode_SimpleConfig_bar);

            ToggleButton[] sensitivityButtons = { Sensitivity_VeryStrong_Btn, Sensitivity_Strong_Btn, Sensitivity_Normal_Btn, Sensitivity_Weak_Btn, Sensitivity_VeryWeak_Btn };
            string[] sensitivityNames = { "VeryStrong", "Strong", "Normal", "Weak", "VeryWeak" };
            string[] sensitivityCaptions = { "매우 강함", "강함", "보통", "약함", "매우 약함" };
            ICommand[] sensitivityCommands = { vm.Sensitivity_VeryStrong_Command, vm.Sensitivity_Strong_Command, vm.Sensitivity_Normal_Command, vm.Sensitivity_Weak_Command, vm.Sensitivity_VeryWeak_Command };
            for (int i = 0; i < sensitivityButtons.Length; i++)
            {
                Cell(sensitivityButtons[i], 1, i).Content = sensitivityCaptions[i];
                sensitivityButtons[i].Command = sensitivityCommands[i];
                Bind(sensitivityButtons[i], ToggleButton.IsCheckedProperty, "IsSensitivity" + sensitivityNames[i] + "Selected", BindingMode.OneWay);
            }

            Cell(Detect_Obj_Value_min, 1, 0);
            Cell(DetectObj_RangeHost, 1, 1);
            Cell(Detect_Obj_Value_max, 1, 2);
            Bind(Detect_Obj_Value_min, TextBox.TextProperty, nameof(MainViewModel.DETECT_OBJ_min));
            Bind(Detect_Obj_Value_max, TextBox.TextProperty, nameof(MainViewModel.DETECT_OBJ_max));
            foreach (FrameworkElement part in new FrameworkElement[] { Detect_Obj_Value_min, DetectObj_RangeHost, Detect_Obj_Value_max })
                Bind(part, IsEnabledProperty, nameof(MainViewModel.DetectObjectEditorEnabled));
            DetectObj_RangeCanvas.Height = DetectObjectThumbSize;
            DetectObj_RangeTrack.Height = DetectObj_RangeFill.Height = 4;
            Canvas.SetTop(DetectObj_RangeTrack, (DetectObjectThumbSize - 4) / 2);
            Canvas.SetTop(DetectObj_RangeFill, (DetectObjectThumbSize - 4) / 2);
            DetectObj_RangeTrack.Background = Brushes.LightGray;
            DetectObj_RangeFill.Background = accent;
            DetectObj_MinThumb.Width = DetectObj_MinThumb.Height = DetectObj_MaxThumb.Width = DetectObj_MaxThumb.Height = DetectObjectThumbSize;

            Cell(Maintain_Time, 1, 0);
            Cell(Frame_Value, 1, 1);
            Cell(Settings_Save_All_Btn, 1, 2).Content = "설정 저장";
            Settings_Save_All_Btn.Command = vm.Settings_Save_All_Command;
            Bind(Maintain_Time, TextBox.TextProperty, nameof(MainViewModel.MAINTAIN_TIME));
            Bind(Maintain_Time, IsEnabledProperty, nameof(MainViewModel.MaintainTimeEditorEnabled));
            Bind(Frame_Value, TextBox.TextProperty, nameof(MainViewModel.FRAME_VALUE));
            Bind(Frame_Value, IsEnabledProperty, nameof(MainViewModel.FrameEditorEnabled));
            Bind(Settings_Save_All_Btn, IsEnabledProperty, nameof(MainViewModel.SettingsSaveConfigLoaded));

            // 설치 위치: 3x3 칸 (가운데 칸 제외), 선택된 칸 아래에 막대
            Cell(설치관련_로직, 1, 0);
            Split(설치관련_로직, 3, 3);
            Button[] installButtons = { Left_install_Btn, Center_install_Btn, Right_install_Btn, MiddleLeft_install_Btn, MiddleRight_install_Btn, BottomLeft_install_Btn, BottomCenter_install_Btn, BottomRight_install_Btn };
            Border[] installBars = { Install_bar, Install_Center_bar, Install_Right_bar, Install_MiddleLeft_bar, Install_MiddleRight_bar, Install_BottomLeft_bar, Install_BottomCenter_bar, Install_BottomRight_bar };
            ICommand[] installCommands = { vm.Left_install_Comand, vm.Center_install_Command, vm.Right_install_Command, vm.MiddleLeft_install_Command, vm.MiddleRight_install_Command, vm.BottomLeft_install_Command, vm.BottomCenter_install_Command, vm.BottomRight_install_Command };
            string[] installCaptions = { "왼쪽 위", "가운데 위", "오른쪽 위", "왼쪽 가운데", "오른쪽 가운데", "왼쪽 아래", "가운데 아래", "오른쪽 아래" };
            int[] installCells = { 0, 1, 2, 3, 5, 6, 7, 8 };
            for (int i = 0; i < installButtons.Length; i++)
            {
                Cell(installButtons[i], installCells[i] / 3, installCells[i] % 3).Content = installCaptions[i];
                installButtons[i].Command = installCommands[i];
                installButtons[i].Margin = new Thickness(2, 2, 2, 7);
                Cell(installBars[i], installCells[i] / 3, installCells[i] % 3).Height = 3;
                installBars[i].VerticalAlignment = VerticalAlignment.Bottom;
                installBars[i].Background = accent;
            }
            설치관련_로직.Resources["Left_install"] = OpacityStoryboard(Install_bar, Install_Center_bar, Install_Right_bar, Install_MiddleLeft_bar, Install_MiddleRight_bar, Install_BottomLeft_bar, Install_BottomCenter_bar, Install_BottomRight_bar);

            // 오른쪽: 위에 설치 각도, 기준 배경, 줌, 표시 항목 (높이 40), 가운데 라이브 뷰, 아래 감지 영역 (높이 150)
            Cell(Viewer_LayerMenu_Btn, 1, 1).Content = "표시 항목";
            Viewer_LayerMenu_Btn.HorizontalAlignment = HorizontalAlignment.Right;
            Viewer_LayerMenu_Btn.VerticalAlignment = VerticalAlignment.Top;
            Cell(Zoom_Control, 1, 1).Margin = new Thickness(0, 0, 90, 0);
            Zoom_Control.VerticalAlignment = VerticalAlignment.Top;
            Zoom_Control.Height = 36;
            Split(Zoom_Control, 1, 7);
            Zoom_Control.Children.Add(Cell(new TextBlock { Text = "설치 각도", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) }, 0, 0));
            Cell(Install_Degree_Auto_Calibrate_Btn, 0, 1).Content = "자동 보정";
            Bind(Install_Degree_Auto_Calibrate_Btn, VisibilityProperty, nameof(MainViewModel.InstallDegreeAutoVisibility));
            Cell(Install_Degree_Decrease_Btn, 0, 2).Content = "−";
            Cell(Install_Degree_Value, 0, 3);
            Cell(Install_Degree_Increase_Btn, 0, 4).Content = "+";
            foreach (FrameworkElement part in new FrameworkElement[] { Install_Degree_Decrease_Btn, Install_Degree_Value, Install_Degree_Increase_Btn })
            {
                Bind(part, VisibilityProperty, nameof(MainViewModel.InstallDegreeStepperVisibility));
                Bind(part, IsEnabledProperty, nameof(MainViewModel.InstallDegreeEditorEnabled));
            }
            Bind(Install_Degree_Value, TextBox.TextProperty, nameof(MainViewModel.INSTALL_DEGREE));
            Cell(Background_Save_Btn, 0, 5).Content = "기준 배경 저장";
            Background_Save_Btn.Command = vm.Background_Save_Command;
            Bind(Background_Save_Btn, IsEnabledProperty, nameof(MainViewModel.ConfigControlsEnabled));
            Cell(Zoom_Slider, 0, 6).Minimum = ZoomMin;
            Zoom_Slider.Maximum = ZoomMax;
            Zoom_Slider.VerticalAlignment = VerticalAlignment.Center;

            // 라이브 뷰와 표시 항목 메뉴
            Cell(라이브뷰, 1, 1).Margin = new Thickness(0, 40, 0, 150);
            Live_Data_Frame.ClipToBounds = true;
            Live_View.Background = new SolidColorBrush(Color.FromRgb(0x05, 0x08, 0x0C));
            TextElement.SetForeground(Live_Data_Frame, Brushes.LightGray);
            // 영역 편집은 빈 곳을 눌러 시작하므로 영역 캔버스는 투명 배경으로 클릭을 받는다.
            foreach (Canvas zoneCanvas in new[] { Live_Viewer_Zone, Live_Viewer_Zone_2, Live_Viewer_Zone_3, Live_Viewer_Zone_4 })
                zoneCanvas.Background = Brushes.Transparent;
            ToggleButton[] layerToggles = { Viewer_Live_Layer_Toggle, Viewer_Background_Layer_Toggle, Viewer_Fov_Layer_Toggle, Viewer_Zone_Layer_Toggle };
            string[] layerTags = { "Live", "Background", "Fov", "Zone" };
            string[] layerCaptions = { "현재 감지점", "기준 배경점", "센서 감지 범위", "저장된 감지 영역" };
            for (int i = 0; i < layerToggles.Length; i++)
            {
                layerToggles[i].Tag = layerTags[i];
                layerToggles[i].Content = layerCaptions[i];
                layerToggles[i].Margin = new Thickness(4);
                layerToggles[i].IsChecked = true;
            }
            Viewer_LayerMenu.Visibility = Visibility.Collapsed;
            Viewer_LayerMenu.HorizontalAlignment = HorizontalAlignment.Right;
            Viewer_LayerMenu.VerticalAlignment = VerticalAlignment.Top;
            Viewer_LayerMenu.Background = Brushes.White;
            // The zone layers are raised to 3 (5 while edited); the menu stays above them.
            Panel.SetZIndex(Viewer_LayerMenu, 10);
            // UpdateGridLabelLayout places the distance labels as 48 x 13 boxes.
            foreach (TextBlock label in new[] { Grid_XTop0, Grid_XTop1, Grid_XTop2, Grid_XTop3, Grid_XTop4, Grid_XBottom0, Grid_XBottom1, Grid_XBottom2, Grid_XBottom3, Grid_XBottom4, Grid_YLeft0, Grid_YLeft1, Grid_YLeft2, Grid_YRight0, Grid_YRight1, Grid_YRight2 })
            {
                label.Width = 48;
                label.Height = 13;
                label.TextAlignment = TextAlignment.Center;
            }

            // 아래: 감지 영역 편집과 자동 생성
            Cell(영역저장하기, 1, 1).Height = 146;
            영역저장하기.VerticalAlignment = VerticalAlignment.Bottom;
            Split(영역저장하기, 1, 1);
            영역저장하기.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Split(영역편집, 4, 8);
            Bind(영역편집, VisibilityProperty, nameof(MainViewModel.ZoneEditorVisibility));
            Bind(영역편집, IsEnabledProperty, nameof(MainViewModel.ZoneEditorEnabled));
            영역편집.Children.Add(Cell(new TextBlock { Text = "감지 영역 (x1 · y1 · x2 · y2, mm)", FontWeight = FontWeights.SemiBold }, 0, 0, 8));
            Button[] zoneChips = { Zone_Save_Btn_1, Zone_Save_Btn_2, Zone_Save_Btn_3, Zone_Save_Btn_4 };
            Button[] zoneSavedButtons = { Zone_Saved_Btn_1, Zone_Saved_Btn_2, Zone_Saved_Btn_3, Zone_Saved_Btn_4 };
            Button[] zoneResetButtons = { Zone_Reset_Btn_1, Zone_Reset_Btn_2, Zone_Reset_Btn_3, Zone_Reset_Btn_4 };
            TextBox[] zoneValues = { x1_Value, y1_Value, x2_Value, y2_Value };
            ICommand[] zoneCommands = { vm.Zone_Saved_Command, vm.Zone_Saved_Command_2, vm.Zone_Saved_Command_3, vm.Zone_Saved_Command_4 };
            for (int i = 0; i < zoneChips.Length; i++)
            {
                Cell(zoneChips[i], 1, i * 2, 2).Content = (i + 1) + "번 영역";
                zoneChips[i].Foreground = Brushes.White;
                Cell(zoneValues[i], 2, i * 2, 2).Text = "0";
                Cell(zoneSavedButtons[i], 3, i * 2).Content = "저장";
                zoneSavedButtons[i].Command = zoneCommands[i];
                Cell(zoneResetButtons[i], 3, i * 2 + 1).Content = "초기화";
            }
            Cell(Zone_Auto_Set_Btn, 0, 1).Content = "영역 자동 생성";
            Bind(Zone_Auto_Set_Btn, VisibilityProperty, nameof(MainViewModel.ZoneAutoVisibility));

            // 알림과 안내
            Cell(DebugToast, 1, 1);
            DebugToast.HorizontalAlignment = HorizontalAlignment.Center;
            DebugToast.VerticalAlignment = VerticalAlignment.Bottom;
            DebugToast.Margin = new Thickness(0, 0, 0, 174);
            DebugToast.Padding = new Thickness(12, 6, 12, 6);
            DebugToast.Background = Brushes.White;
            DebugToast.Opacity = 0;
            DebugToast.IsHitTestVisible = false;
            Cell(OnboardingOverlay, 0, 0, 2);
            Grid.SetRowSpan(OnboardingOverlay, 2);
            OnboardingOverlay.Visibility = Visibility.Collapsed;
            Brush shade = new SolidColorBrush(Color.FromArgb(0xB0, 0, 0, 0));
            foreach (Border part in new[] { OnboardingShadeTop, OnboardingShadeLeft, OnboardingShadeRight, OnboardingShadeBottom })
                part.Background = shade;
            OnboardingHighlight.BorderBrush = accent;
            OnboardingHighlight.BorderThickness = new Thickness(2);
            OnboardingCard.Background = Brushes.White;
            OnboardingCard.Padding = new Thickness(16);
            OnboardingSkip_Btn.Content = "건너뛰기";
            OnboardingPrevious_Btn.Content = "이전";
            // The card's height is measured at its fixed width, so the step texts wrap.
            foreach (TextBlock text in new[] { OnboardingTitleText, OnboardingDescriptionText, OnboardingHintText })
                text.TextWrapping = TextWrapping.Wrap;

            Reset_bar();
            EndZoneEdit(true);
        }

        /// <summary>
        /// Returns the element so placement can chain into a property set. The span is always
        /// written, 1 by default, and any Control gets margin 2, overwriting an earlier margin,
        /// which is why callers set their own margins after Cell; panels, borders and text blocks
        /// keep theirs.
        /// </summary>
        private static T Cell<T>(T element, int row, int column, int columnSpan = 1) where T : UIElement
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            Grid.SetColumnSpan(element, columnSpan);
            if (element is Control control)
                control.Margin = new Thickness(2);
            return element;
        }

        /// <summary>
        /// Adds rows sized to their content and columns that share the width equally.
        /// </summary>
        private static void Split(Grid grid, int rows, int columns)
        {
            // Definitions are appended, not replaced, so a grid that gets more definitions
            // afterwards ends up with both; with rows 0 only columns are added, as for the mode
            // bar grid.
            for (int i = 0; i < rows; i++)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int i = 0; i < columns; i++)
                grid.ColumnDefinitions.Add(new ColumnDefinition());
        }

        /// <summary>
        /// The binding has no source, so it resolves against the inherited DataContext, the
        /// MainViewModel. With BindingMode.Default the property's metadata chooses the mode, e.g.
        /// two-way for TextBox.Text, updated on lost focus.
        /// </summary>
        private static void Bind(FrameworkElement element, DependencyProperty property, string path, BindingMode mode = BindingMode.Default)
        {
            element.SetBinding(property, new Binding(path) { Mode = mode });
        }

        /// <summary>
        /// Fades the shown bar in and the others of its group out.
        /// </summary>
        private static Storyboard OpacityStoryboard(UIElement shown, params UIElement[] hidden)
        {
            // Storyboard targets are set directly on the elements, so the storyboard only works
            // for these exact elements; the shown element goes last in the list and is matched by
            // reference.
            var storyboard = new Storyboard();
            var elements = new List<UIElement>(hidden) { shown };
            foreach (UIElement element in elements)
            {
                // With no From value each fade starts from the current opacity and takes 150 ms.
                // Under the default HoldEnd fill the end value keeps overriding later local
                // Opacity sets.
                var animation = new DoubleAnimation(element == shown ? 1.0 : 0.0, TimeSpan.FromMilliseconds(150));
                Storyboard.SetTarget(animation, element);
                Storyboard.SetTargetProperty(animation, new PropertyPath(UIElement.OpacityProperty));
                storyboard.Children.Add(animation);
            }
            return storyboard;
        }

    }
}
