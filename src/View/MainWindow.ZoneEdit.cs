/*
 * Lets the user draw, resize, save and clear up to four rectangular zones over a live viewer, each
 * kept on its own canvas with its own Rectangle and brush. BeginZoneEdit makes one zone active,
 * lifts its canvas, loads its model values into the x1/y1/x2/y2 boxes and hooks the mouse
 * handlers. Dragging on that canvas builds a screen rectangle, converts it to zone units for the
 * install position, stores it in the per-zone fields and mirrors it into the boxes. The zone's
 * Saved handler reads the boxes back into the model and redraws, and its Reset handler zeroes the
 * zone and clears its canvas; both finish with EndZoneEdit, which unhooks the handlers, removes
 * the handles and restores the buttons. The shared state activeZoneIndex, activeZoneCanvas,
 * activeZoneDragMode, prePosition and activeZoneScreenRect only has meaning between BeginZoneEdit
 * and EndZoneEdit, and an index of 0 with a null canvas means no edit is open.
 */
using GUI.Model;
using GUI.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace GUI.View
{
    public partial class MainWindow
    {
        /// <summary>
        /// Commits the zone 2 edit: the boxes, filled by LoadZoneValuesToInputs and kept in step
        /// while dragging, go to the model, the rectangle is redrawn in the DodgerBlue that
        /// GetZoneBrush also gives zone 2, and EndZoneEdit closes the edit. The zone 3 and 4
        /// handlers below take the same steps.
        /// </summary>
        private void Zone_Saved_Btn_2_Click(object sender, RoutedEventArgs e)
        {
            // All four boxes are read before the model is touched, so a box that is empty or not
            // an integer leaves the zone as it was and the edit open.
            if (!TryReadZoneInputValues(out AutoZoneRect zone))
                return;
            // Zone_Maker below takes its coordinates from Mymodel rather than from the boxes, so
            // the model is set before it is called.
            SetZoneModelValue(2, zone);
            // Arguments run left, right, top, bottom, the same order GetZoneValues returns them
            // in.
            Zone_Maker(Mymodel.Zone_Left_2, Mymodel.Zone_Right_2, Mymodel.Zone_Top_2, Mymodel.Zone_Bottom_2, Live_Viewer_Zone_2, rect2, Brushes.DodgerBlue);
            // textbox 초기화
            x1_Value.Text = "0";
            // The boxes are cleared only after TryReadZoneInputValues has read them and the model
            // has been set.
            x2_Value.Text = "0";
            y1_Value.Text = "0";
            y2_Value.Text = "0";

            // EndZoneEdit at the end of this handler sets every Save, Saved and Reset button to
            // Visible again.
            Zone_Save_Btn_2.Visibility = Visibility.Hidden;
            Zone_Saved_Btn_2.Visibility = Visibility.Visible;
            Zone_Reset_Btn_2.Visibility = Visibility.Visible;

            Zone_Save_Btn_1.Visibility = Visibility.Hidden;
            Zone_Save_Btn_3.Visibility = Visibility.Hidden;
            Zone_Save_Btn_4.Visibility = Visibility.Hidden;
            // Make_Zone_Info runs after the model has been set for zone 2.
            Make_Zone_Info();
            // 3 is the resting level EndZoneEdit gives all four canvases; only an open edit lifts
            // one to 5.
            Panel.SetZIndex(Live_Viewer_Zone_2, 3);
            EndZoneEdit();
        }
        /// <summary>
        /// Empties zone 2: its four model coordinates become 0, the zone summary and the view model
        /// are updated, and its canvas is cleared. An all-zero zone fails the right &gt; left test
        /// in RedrawZoneForEdit, so opening it again shows an empty canvas until a new rectangle is
        /// dragged.
        /// </summary>
        private void Zone_Reset_Btn_2_Click(object sender, RoutedEventArgs e)
        {
            ShowModalMessageBoxAsync("2번 영역을 비웠습니다.");
            Zone_Save_Btn_2.Visibility = Visibility.Hidden;
            Zone_Saved_Btn_2.Visibility = Visibility.Visible;
            Zone_Reset_Btn_2.Visibility = Visibility.Visible;

            Zone_Save_Btn_1.Visibility = Visibility.Hidden;
            Zone_Save_Btn_3.Visibility = Visibility.Hidden;
            Zone_Save_Btn_4.Visibility = Visibility.Hidden;
            // Zeroing comes before Make_Zone_Info and SendZoneResetToSensor, so both run on the
            // emptied zone.
            Mymodel.Zone_Left_2 = 0;
            Mymodel.Zone_Top_2 = 0;
            Mymodel.Zone_Right_2 = 0;
            Mymodel.Zone_Bottom_2 = 0;
            Panel.SetZIndex(Live_Viewer_Zone_2, 3);
            Make_Zone_Info();
            SendZoneResetToSensor(2);
            // Clearing removes rect2 and any handles from the canvas; rect2 itself is still held
            // and Make_Zone adds it back on the next drag.
            Live_Viewer_Zone_2.Children.Clear();
            EndZoneEdit();
        }
        /// <summary>
        /// Opens zone 3 for editing; nothing happens when the DataContext is not a MainViewModel or
        /// its zone editor is off.
        /// </summary>
        private void Zone_Save_Btn_3_Click(object sender, RoutedEventArgs e)
        {
            BeginZoneEdit(3);
        }
        /// <summary>
        /// Same steps as the zone 2 Saved handler, with zone 3's fields, canvas, rect3 and
        /// LightSkyBlue.
        /// </summary>
        private void Zone_Saved_Btn_3_Click(object sender, RoutedEventArgs e)
        {
            if (!TryReadZoneInputValues(out AutoZoneRect zone))
                return;
            SetZoneModelValue(3, zone);
            Zone_Maker(Mymodel.Zone_Left_3, Mymodel.Zone_Right_3, Mymodel.Zone_Top_3, Mymodel.Zone_Bottom_3, Live_Viewer_Zone_3, rect3, Brushes.LightSkyBlue);

            // textbox 초기화
            x1_Value.Text = "0";
            x2_Value.Text = "0";
            y1_Value.Text = "0";
            y2_Value.Text = "0";

            Zone_Save_Btn_3.Visibility = Visibility.Hidden;
            Zone_Saved_Btn_3.Visibility = Visibility.Visible;
            Zone_Reset_Btn_3.Visibility = Visibility.Visible;

            Zone_Save_Btn_1.Visibility = Visibility.Hidden;
            Zone_Save_Btn_2.Visibility = Visibility.Hidden;
            Zone_Save_Btn_4.Visibility = Visibility.Hidden;
            Make_Zone_Info();
            Panel.SetZIndex(Live_Viewer_Zone_3, 3);
            EndZoneEdit();
        }
        /// <summary>
        /// Same steps as the zone 2 Reset handler, applied to zone 3.
        /// </summary>
        private void Zone_Reset_Btn_3_Click(object sender, RoutedEventArgs e)
        {
            ShowModalMessageBoxAsync("3번 영역을 비웠습니다.");
            Zone_Save_Btn_3.Visibility = Visibility.Hidden;
            Zone_Saved_Btn_3.Visibility = Visibility.Visible;
            Zone_Reset_Btn_3.Visibility = Visibility.Visible;

            Zone_Save_Btn_1.Visibility = Visibility.Hidden;
            Zone_Save_Btn_2.Visibility = Visibility.Hidden;
            Zone_Save_Btn_4.Visibility = Visibility.Hidden;
            Mymodel.Zone_Left_3 = 0;
            Mymodel.Zone_Top_3 = 0;
            Mymodel.Zone_Right_3 = 0;
            Mymodel.Zone_Bottom_3 = 0;
            Panel.SetZIndex(Live_Viewer_Zone_3, 3);
            Make_Zone_Info();
            SendZoneResetToSensor(3);
            Live_Viewer_Zone_3.Children.Clear();
            EndZoneEdit();
        }
        /// <summary>
        /// Opens zone 4 for editing under the same conditions as zone 3.
        /// </summary>
        private void Zone_Save_Btn_4_Click(object sender, RoutedEventArgs e)
        {
            BeginZoneEdit(4);
        }
        /// <summary>
        /// Same steps as the zone 2 Saved handler, with zone 4's fields, canvas, rect4 and
        /// PaleTurquoise.
        /// </summary>
        private void Zone_Saved_Btn_4_Click(object sender, RoutedEventArgs e)
        {
            if (!TryReadZoneInputValues(out AutoZoneRect zone))
                return;
            SetZoneModelValue(4, zone);
            Zone_Maker(Mymodel.Zone_Left_4, Mymodel.Zone_Right_4, Mymodel.Zone_Top_4, Mymodel.Zone_Bottom_4, Live_Viewer_Zone_4, rect4, Brushes.PaleTurquoise);

            // textbox 초기화
            x1_Value.Text = "0";
            x2_Value.Text = "0";
            y1_Value.Text = "0";
            y2_Value.Text = "0";


            Zone_Save_Btn_4.Visibility = Visibility.Hidden;
            Zone_Saved_Btn_4.Visibility = Visibility.Visible;
            Zone_Reset_Btn_4.Visibility = Visibility.Visible;

            Zone_Save_Btn_1.Visibility = Visibility.Hidden;
            Zone_Save_Btn_2.Visibility = Visibility.Hidden;
            Zone_Save_Btn_3.Visibility = Visibility.Hidden;
            Make_Zone_Info();
            Panel.SetZIndex(Live_Viewer_Zone_4, 3);
            EndZoneEdit();
        }
        /// <summary>
        /// Same steps as the zone 2 Reset handler, applied to zone 4.
        /// </summary>
        private void Zone_Reset_Btn_4_Click(object sender, RoutedEventArgs e)
        {
            ShowModalMessageBoxAsync("4번 영역을 비웠습니다.");
            Zone_Save_Btn_4.Visibility = Visibility.Hidden;
            Zone_Saved_Btn_4.Visibility = Visibility.Visible;
            Zone_Reset_Btn_4.Visibility = Visibility.Visible;

            Zone_Save_Btn_1.Visibility = Visibility.Hidden;
            Zone_Save_Btn_2.Visibility = Visibility.Hidden;
            Zone_Save_Btn_3.Visibility = Visibility.Hidden;
            Mymodel.Zone_Left_4 = 0;
            Mymodel.Zone_Top_4 = 0;
            Mymodel.Zone_Right_4 = 0;
            Mymodel.Zone_Bottom_4 = 0;

            Panel.SetZIndex(Live_Viewer_Zone_4, 3);
            Make_Zone_Info();
            SendZoneResetToSensor(4);
            Live_Viewer_Zone_4.Children.Clear();
            EndZoneEdit();
        }

        /// <summary>
        /// Routes a zone index to the matching per-zone method of the view model, which the Reset
        /// handlers call once the model zone is zeroed.
        /// </summary>
        private void SendZoneResetToSensor(int zoneIndex)
        {
            MainViewModel vm = DataContext as MainViewModel;
            // Without a MainViewModel as DataContext nothing is sent, though the caller has
            // already zeroed the model.
            if (vm == null)
            {
                return;
            }

            // An index outside 1 to 4 matches no case and sends nothing.
            switch (zoneIndex)
            {
                case 1:
                    vm.Zone_Saved();
                    break;
                case 2:
                    vm.Zone_Saved_2();
                    break;
                case 3:
                    vm.Zone_Saved_3();
                    break;
                case 4:
                    vm.Zone_Saved_4();
                    break;
            }
        }

        /// <summary>
        /// Puts one zone into edit mode. The steps run in order: close any earlier edit, record the
        /// active zone, set the buttons and boxes, hook the mouse, then draw.
        /// </summary>
        private void BeginZoneEdit(int zoneIndex)
        {
            MainViewModel vm = DataContext as MainViewModel;
            if (vm == null || !vm.ZoneEditorEnabled)
            {
                return;
            }

            // The viewer size is refreshed first, since the drag code clamps every point against
            // previousWidth and previousHeight.
            RefreshLiveViewerSize();
            // Closing the earlier edit detaches its handlers and removes its handles, so switching
            // zones never leaves two canvases hooked or a handler attached twice; false skips the
            // button restore because SetZoneEditButtons sets them just after.
            EndZoneEdit(false);

            // These are set before any drawing, because Make_Zone adds resize handles only to the
            // active canvas while the index is above 0.
            activeZoneIndex = zoneIndex;
            activeZoneCanvas = GetZoneCanvas(zoneIndex);
            activeZoneCanvas.Cursor = Cursors.Cross;

            SetZoneEditButtons(zoneIndex);
            LoadZoneValuesToInputs(zoneIndex);
            AttachZoneEditHandlers(activeZoneCanvas);
            // 5 puts the edited canvas above the other three, which sit at 3, so it is on top for
            // mouse input.
            Panel.SetZIndex(activeZoneCanvas, 5);
            RedrawZoneForEdit(zoneIndex);
        }

        /// <summary>
        /// Leaves edit mode for whichever zone was active, or none, so it can be called at any
        /// time. BeginZoneEdit passes false because it sets the buttons itself right after.
        /// </summary>
        private void EndZoneEdit(bool restoreButtons = true)
        {
            // Handlers are removed from all four canvases, so the caller need not know which one
            // was active; removing a handler that was never attached does nothing.
            DetachZoneEditHandlers();
            RemoveZoneHandles(Live_Viewer_Zone);
            RemoveZoneHandles(Live_Viewer_Zone_2);
            RemoveZoneHandles(Live_Viewer_Zone_3);
            RemoveZoneHandles(Live_Viewer_Zone_4);

            Live_Viewer_Zone.Cursor = null;
            Live_Viewer_Zone_2.Cursor = null;
            Live_Viewer_Zone_3.Cursor = null;
            Live_Viewer_Zone_4.Cursor = null;

            Panel.SetZIndex(Live_Viewer_Zone, 3);
            Panel.SetZIndex(Live_Viewer_Zone_2, 3);
            Panel.SetZIndex(Live_Viewer_Zone_3, 3);
            Panel.SetZIndex(Live_Viewer_Zone_4, 3);

            // With a null canvas the mouse-down handler returns at once, and with index 0
            // Make_Zone adds no handles.
            activeZoneCanvas = null;
            activeZoneIndex = 0;
            activeZoneDragMode = ZoneDragMode.None;

            if (restoreButtons)
            {
                Zone_Save_Btn_1.Visibility = Visibility.Visible;
                Zone_Save_Btn_2.Visibility = Visibility.Visible;
                Zone_Save_Btn_3.Visibility = Visibility.Visible;
                Zone_Save_Btn_4.Visibility = Visibility.Visible;
                // 0 matches no chip, so all four Save buttons are drawn inactive.
                SetZoneButtonSelection(0);

                Zone_Saved_Btn_1.Visibility = Visibility.Visible;
                Zone_Saved_Btn_2.Visibility = Visibility.Visible;
                Zone_Saved_Btn_3.Visibility = Visibility.Visible;
                Zone_Saved_Btn_4.Visibility = Visibility.Visible;
                Zone_Reset_Btn_1.Visibility = Visibility.Visible;
                Zone_Reset_Btn_2.Visibility = Visibility.Visible;
                Zone_Reset_Btn_3.Visibility = Visibility.Visible;
                Zone_Reset_Btn_4.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Each call adds another subscription; BeginZoneEdit calls EndZoneEdit(false) first, so
        /// each handler is attached only once.
        /// </summary>
        private void AttachZoneEditHandlers(Canvas canvas)
        {
            canvas.MouseLeftButtonDown += ZoneCanvas_MouseLeftButtonDown;
            canvas.MouseMove += ZoneCanvas_MouseMove;
            canvas.MouseLeftButtonUp += ZoneCanvas_MouseLeftButtonUp;
        }

        private void DetachZoneEditHandlers()
        {
            Live_Viewer_Zone.MouseLeftButtonDown -= ZoneCanvas_MouseLeftButtonDown;
            Live_Viewer_Zone.MouseMove -= ZoneCanvas_MouseMove;
            Live_Viewer_Zone.MouseLeftButtonUp -= ZoneCanvas_MouseLeftButtonUp;

            Live_Viewer_Zone_2.MouseLeftButtonDown -= ZoneCanvas_MouseLeftButtonDown;
            Live_Viewer_Zone_2.MouseMove -= ZoneCanvas_MouseMove;
            Live_Viewer_Zone_2.MouseLeftButtonUp -= ZoneCanvas_MouseLeftButtonUp;

            Live_Viewer_Zone_3.MouseLeftButtonDown -= ZoneCanvas_MouseLeftButtonDown;
            Live_Viewer_Zone_3.MouseMove -= ZoneCanvas_MouseMove;
            Live_Viewer_Zone_3.MouseLeftButtonUp -= ZoneCanvas_MouseLeftButtonUp;

            Live_Viewer_Zone_4.MouseLeftButtonDown -= ZoneCanvas_MouseLeftButtonDown;
            Live_Viewer_Zone_4.MouseMove -= ZoneCanvas_MouseMove;
            Live_Viewer_Zone_4.MouseLeftButtonUp -= ZoneCanvas_MouseLeftButtonUp;
        }

        /// <summary>
        /// Edit-mode button layout: every Save chip is hidden, and only the given zone's Saved and
        /// Reset buttons stay visible.
        /// </summary>
        private void SetZoneEditButtons(int zoneIndex)
        {
            Zone_Save_Btn_1.Visibility = Visibility.Hidden;
            Zone_Save_Btn_2.Visibility = Visibility.Hidden;
            Zone_Save_Btn_3.Visibility = Visibility.Hidden;
            Zone_Save_Btn_4.Visibility = Visibility.Hidden;
            Zone_Saved_Btn_1.Visibility = zoneIndex == 1 ? Visibility.Visible : Visibility.Hidden;
            Zone_Saved_Btn_2.Visibility = zoneIndex == 2 ? Visibility.Visible : Visibility.Hidden;
            Zone_Saved_Btn_3.Visibility = zoneIndex == 3 ? Visibility.Visible : Visibility.Hidden;
            Zone_Saved_Btn_4.Visibility = zoneIndex == 4 ? Visibility.Visible : Visibility.Hidden;
            Zone_Reset_Btn_1.Visibility = zoneIndex == 1 ? Visibility.Visible : Visibility.Hidden;
            Zone_Reset_Btn_2.Visibility = zoneIndex == 2 ? Visibility.Visible : Visibility.Hidden;
            Zone_Reset_Btn_3.Visibility = zoneIndex == 3 ? Visibility.Visible : Visibility.Hidden;
            Zone_Reset_Btn_4.Visibility = zoneIndex == 4 ? Visibility.Visible : Visibility.Hidden;
            SetZoneButtonSelection(zoneIndex);
        }

        private void SetZoneButtonSelection(int zoneIndex)
        {
            SetZoneChipState(Zone_Save_Btn_1, zoneIndex == 1);
            SetZoneChipState(Zone_Save_Btn_2, zoneIndex == 2);
            SetZoneChipState(Zone_Save_Btn_3, zoneIndex == 3);
            SetZoneChipState(Zone_Save_Btn_4, zoneIndex == 4);
        }

        /// <summary>
        /// Marks a Save chip as selected with a 2-unit border, full opacity and one background, or
        /// as idle with a 1-unit border, 0.86 opacity and the other; a null button is skipped.
        /// </summary>
        private static void SetZoneChipState(Button button, bool isActive)
        {
            if (button == null)
            {
                return;
            }

            // A new BrushConverter parses the hex colour string on every call.
            button.Background = (Brush)new BrushConverter().ConvertFromString(isActive ? "#102B2D" : "#070B10");
            button.BorderThickness = isActive ? new Thickness(2) : new Thickness(1);
            button.Opacity = isActive ? 1.0 : 0.86;
        }

        /// <summary>
        /// Maps zones 1 to 4 to their canvases; any other index falls back to zone 1's canvas.
        /// </summary>
        private Canvas GetZoneCanvas(int zoneIndex)
        {
            switch (zoneIndex)
            {
                case 1:
                    return Live_Viewer_Zone;
                case 2:
                    return Live_Viewer_Zone_2;
                case 3:
                    return Live_Viewer_Zone_3;
                case 4:
                    return Live_Viewer_Zone_4;
                default:
                    return Live_Viewer_Zone;
            }
        }

        /// <summary>
        /// Same mapping for the drawn rectangles, again falling back to zone 1.
        /// </summary>
        private Rectangle GetZoneRectangle(int zoneIndex)
        {
            switch (zoneIndex)
            {
                case 1:
                    return rect;
                case 2:
                    return rect2;
                case 3:
                    return rect3;
                case 4:
                    return rect4;
                default:
                    return rect;
            }
        }

        /// <summary>
        /// These are the brushes the Saved handlers pass to Zone_Maker, so a zone keeps its colour
        /// while being edited.
        /// </summary>
        private Brush GetZoneBrush(int zoneIndex)
        {
            switch (zoneIndex)
            {
                case 1:
                    return Brushes.Blue;
                case 2:
                    return Brushes.DodgerBlue;
                case 3:
                    return Brushes.LightSkyBlue;
                case 4:
                    return Brushes.PaleTurquoise;
                default:
                    return Brushes.Blue;
            }
        }

        /// <summary>
        /// Copies the stored model coordinates of a zone into the four boxes when its edit starts.
        /// </summary>
        private void LoadZoneValuesToInputs(int zoneIndex)
        {
            int left;
            int right;
            int top;
            int bottom;
            GetZoneValues(zoneIndex, out left, out right, out top, out bottom);
            SetZoneInputValues(left, top, right, bottom);
        }

        /// <summary>
        /// Reads a zone's model coordinates; note the out order is left, right, top, bottom, while
        /// SetZoneInputValues takes left, top, right, bottom. Any index but 1 to 4 gives all zeros.
        /// </summary>
        private void GetZoneValues(int zoneIndex, out int left, out int right, out int top, out int bottom)
        {
            switch (zoneIndex)
            {
                case 1:
                    left = Mymodel.Zone_Left;
                    right = Mymodel.Zone_Right;
                    top = Mymodel.Zone_Top;
                    bottom = Mymodel.Zone_Bottom;
                    break;
                case 2:
                    left = Mymodel.Zone_Left_2;
                    right = Mymodel.Zone_Right_2;
                    top = Mymodel.Zone_Top_2;
                    bottom = Mymodel.Zone_Bottom_2;
                    break;
                case 3:
                    left = Mymodel.Zone_Left_3;
                    right = Mymodel.Zone_Right_3;
                    top = Mymodel.Zone_Top_3;
                    bottom = Mymodel.Zone_Bottom_3;
                    break;
                case 4:
                    left = Mymodel.Zone_Left_4;
                    right = Mymodel.Zone_Right_4;
                    top = Mymodel.Zone_Top_4;
                    bottom = Mymodel.Zone_Bottom_4;
                    break;
                default:
                    left = 0;
                    right = 0;
                    top = 0;
                    bottom = 0;
                    break;
            }
        }

        /// <summary>
        /// x1 is left, y1 top, x2 right and y2 bottom; TryReadZoneInputValues reads them back in
        /// that order.
        /// </summary>
        private void SetZoneInputValues(int left, int top, int right, int bottom)
        {
            x1_Value.Text = left.ToString();
            y1_Value.Text = top.ToString();
            x2_Value.Text = right.ToString();
            y2_Value.Text = bottom.ToString();
        }

        /// <summary>
        /// Reads the four coordinate boxes, in the order SetZoneInputValues fills them, into a
        /// rectangle for SetZoneModelValue. When one is empty or not an integer, the user is told
        /// and false is returned.
        /// </summary>
        private bool TryReadZoneInputValues(out AutoZoneRect zone)
        {
            // These start at 0 because && stops at the first failed parse, leaving later out
            // values unassigned; left needs no start value since the first TryParse always runs.
            int top = 0, right = 0, bottom = 0;
            // Parsing stops at the first box that fails, so only one message is shown.
            bool parsed = int.TryParse(x1_Value.Text, out int left) && int.TryParse(y1_Value.Text, out top) &&
                int.TryParse(x2_Value.Text, out right) && int.TryParse(y2_Value.Text, out bottom);
            // The rectangle is built even on failure to satisfy the out parameter. With x1 "12"
            // and y1 "abc" it holds left 12 and zeros elsewhere, and callers discard it when false
            // comes back.
            zone = new AutoZoneRect(left, top, right, bottom);
            if (parsed)
                return true;

            ShowModalMessageBoxAsync("영역 좌표는 정수로 입력해 주세요.");
            return false;
        }

        /// <summary>
        /// Draws a zone from its model values on its own canvas, in its own rectangle and brush.
        /// </summary>
        internal void RedrawZoneForEdit(int zoneIndex)
        {
            int left;
            int right;
            int top;
            int bottom;
            GetZoneValues(zoneIndex, out left, out right, out top, out bottom);
            Canvas canvas = GetZoneCanvas(zoneIndex);

            // A zone with no width or height, such as a reset zone of all zeros (0 <= 0), is shown
            // as an empty canvas instead of being drawn.
            if (right <= left || bottom <= top)
            {
                canvas.Children.Clear();
                return;
            }

            Zone_Maker(left, right, top, bottom, canvas, GetZoneRectangle(zoneIndex), GetZoneBrush(zoneIndex));
        }

        /// <summary>
        /// Starts a drag on the active canvas and picks the mode by what was pressed: one of the
        /// two handles resizes, anything else draws a new rectangle.
        /// </summary>
        private void ZoneCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (activeZoneCanvas == null)
            {
                return;
            }

            // The press point is clamped so a draw can never start outside the viewer.
            prePosition = ClampZonePoint(e.GetPosition(activeZoneCanvas));
            // The zone's current screen rectangle is read before the mode is chosen; the resize
            // modes keep its opposite corner fixed from it.
            activeZoneScreenRect = GetCurrentZoneScreenRect(GetZoneRectangle(activeZoneIndex));

            // The rectangle is not hit-testable, so only the handle ellipses carry a matching Tag
            // here.
            FrameworkElement source = e.OriginalSource as FrameworkElement;
            string tag = source == null ? null : source.Tag as string;

            if (tag == "ZoneTopLeftHandle")
            {
                activeZoneDragMode = ZoneDragMode.ResizeTopLeft;
            }
            else if (tag == "ZoneBottomRightHandle")
            {
                activeZoneDragMode = ZoneDragMode.ResizeBottomRight;
            }
            else
            {
                activeZoneDragMode = ZoneDragMode.Draw;
                // A new draw starts as a zero-size rectangle at the press point, and the canvas is
                // cleared, so the old rectangle and handles disappear until the drag grows large
                // enough to be applied.
                activeZoneScreenRect = new Rect(prePosition, prePosition);
                activeZoneCanvas.Children.Clear();
            }

            // Capture keeps move and button-up events coming to this canvas even when the pointer
            // leaves it.
            activeZoneCanvas.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// Updates the zone while a drag is in progress; moves with no drag, no active canvas or
        /// the left button released are ignored.
        /// </summary>
        private void ZoneCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (activeZoneCanvas == null || activeZoneDragMode == ZoneDragMode.None || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            Point currentPosition = ClampZonePoint(e.GetPosition(activeZoneCanvas));
            // In Draw mode the rectangle spans the press point and the current point in any
            // direction: a press at (100,80) and pointer at (40,120) give left 40, top 80, width
            // 60, height 40.
            Rect screenRect = MakeZoneScreenRect(prePosition, currentPosition);

            if (activeZoneDragMode == ZoneDragMode.ResizeTopLeft)
            {
                double right = activeZoneScreenRect.Right;
                double bottom = activeZoneScreenRect.Bottom;
                // The bottom-right corner stays where it was at mouse-down, and the new top-left
                // is held at least ZoneMinScreenSize short of it and never below 0, so the
                // rectangle cannot flip or vanish.
                double left = Clamp(currentPosition.X, 0, right - ZoneMinScreenSize);
                double top = Clamp(currentPosition.Y, 0, bottom - ZoneMinScreenSize);
                screenRect = new Rect(left, top, right - left, bottom - top);
            }
            else if (activeZoneDragMode == ZoneDragMode.ResizeBottomRight)
            {
                double left = activeZoneScreenRect.Left;
                double top = activeZoneScreenRect.Top;
                // The top-left stays fixed; the new bottom-right is held ZoneMinScreenSize beyond
                // it and no further than the viewer's size.
                double right = Clamp(currentPosition.X, left + ZoneMinScreenSize, previousWidth);
                double bottom = Clamp(currentPosition.Y, top + ZoneMinScreenSize, previousHeight);
                screenRect = new Rect(left, top, right - left, bottom - top);
            }

            ApplyActiveZoneScreenRect(screenRect);
        }

        /// <summary>
        /// Ends the drag and releases capture. The zone values keep whatever the last applied move
        /// set.
        /// </summary>
        private void ZoneCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (activeZoneCanvas != null && activeZoneCanvas.IsMouseCaptured)
            {
                activeZoneCanvas.ReleaseMouseCapture();
            }

            activeZoneDragMode = ZoneDragMode.None;
            e.Handled = true;
        }

        /// <summary>
        /// Holds a point inside the viewer; Math.Max keeps the upper bound from going below 0 when
        /// the size is not positive.
        /// </summary>
        private Point ClampZonePoint(Point point)
        {
            return new Point(Clamp(point.X, 0, Math.Max(0, previousWidth)), Clamp(point.Y, 0, Math.Max(0, previousHeight)));
        }

        /// <summary>
        /// Builds a normalised Rect from two points in any order, so width and height are never
        /// negative.
        /// </summary>
        private static Rect MakeZoneScreenRect(Point first, Point second)
        {
            double left = Math.Min(first.X, second.X);
            double top = Math.Min(first.Y, second.Y);
            double width = Math.Abs(second.X - first.X);
            double height = Math.Abs(second.Y - first.Y);
            return new Rect(left, top, width, height);
        }

        /// <summary>
        /// Make_Zone positions the rectangle through its Margin, so the Margin's left and top give
        /// its screen position.
        /// </summary>
        private static Rect GetCurrentZoneScreenRect(Rectangle zoneRect)
        {
            return new Rect(zoneRect.Margin.Left, zoneRect.Margin.Top, Math.Max(0, zoneRect.Width), Math.Max(0, zoneRect.Height));
        }

        /// <summary>
        /// Takes a screen rectangle from a drag and makes it the active zone: converts it to zone
        /// units, stores them, mirrors them into the boxes and redraws with handles.
        /// </summary>
        private void ApplyActiveZoneScreenRect(Rect screenRect)
        {
            // Rectangles smaller than ZoneMinScreenSize in either direction are ignored, so a
            // click without a drag leaves the stored values as they were.
            if (activeZoneCanvas == null || screenRect.Width < ZoneMinScreenSize || screenRect.Height < ZoneMinScreenSize)
            {
                return;
            }

            int zoneLeft;
            int zoneRight;
            int zoneTop;
            int zoneBottom;
            CalculateZoneValues(screenRect.Left, screenRect.Top, screenRect.Width, screenRect.Height, out zoneLeft, out zoneRight, out zoneTop, out zoneBottom);

            // Only the per-zone fields change here; Mymodel is left as is until the zone's Saved
            // handler runs.
            SetActiveZoneValues(zoneLeft, zoneRight, zoneTop, zoneBottom);
            // Writing the boxes is what lets the Saved handler commit a dragged rectangle, since
            // it reads only the boxes.
            SetZoneInputValues(zoneLeft, zoneTop, zoneRight, zoneBottom);
            Make_Zone(screenRect.Left, screenRect.Top, screenRect.Width, screenRect.Height, activeZoneCanvas, GetZoneRectangle(activeZoneIndex), GetZoneBrush(activeZoneIndex));
        }

        /// <summary>
        /// Stores zone units for the active zone in its fields; with no active zone (index 0)
        /// nothing is stored. Argument order is left, right, top, bottom.
        /// </summary>
        private void SetActiveZoneValues(int left, int right, int top, int bottom)
        {
            switch (activeZoneIndex)
            {
                case 1:
                    zone_left = left;
                    zone_right = right;
                    zone_top = top;
                    zone_bottom = bottom;
                    break;
                case 2:
                    zone_left_2 = left;
                    zone_right_2 = right;
                    zone_top_2 = top;
                    zone_bottom_2 = bottom;
                    break;
                case 3:
                    zone_left_3 = left;
                    zone_right_3 = right;
                    zone_top_3 = top;
                    zone_bottom_3 = bottom;
                    break;
                case 4:
                    zone_left_4 = left;
                    zone_right_4 = right;
                    zone_top_4 = top;
                    zone_bottom_4 = bottom;
                    break;
            }
        }

        /// <summary>
        /// Converts a screen rectangle to zone units for the current install position, dividing by
        /// Mymodel.ScaleFactor and rounding with Convert.ToInt32 (to nearest, ties to even). A
        /// ScaleFactor of 0 makes the division infinite and Convert.ToInt32 throws.
        /// </summary>
        private void CalculateZoneValues(double left, double top, double width, double height, out int zoneLeft, out int zoneRight, out int zoneTop, out int zoneBottom)
        {
            double yOffset = InstallPositionHelper.GetYOffset(Install_Postion, previousHeight);

            // Y is mirrored about yOffset, so the screen bottom edge becomes zoneTop: with yOffset
            // 400, top 100, height 50 and scale 2, zoneTop is (400-150)/2 = 125 and zoneBottom is
            // (400-100)/2 = 150.
            if (InstallPositionHelper.UsesBottomTransform(Install_Postion))
            {
                double xOffset = InstallPositionHelper.GetXOffset(Install_Postion, previousWidth);
                zoneLeft = Convert.ToInt32((left - xOffset) / Mymodel.ScaleFactor);
                zoneRight = Convert.ToInt32((left + width - xOffset) / Mymodel.ScaleFactor);
                zoneTop = Convert.ToInt32((yOffset - (top + height)) / Mymodel.ScaleFactor);
                zoneBottom = Convert.ToInt32((yOffset - top) / Mymodel.ScaleFactor);
            }
            else if (InstallPositionHelper.UsesLeftOrigin(Install_Postion))
            {
                // X is taken as is and Y is shifted by yOffset, with no mirroring.
                zoneLeft = Convert.ToInt32(left / Mymodel.ScaleFactor);
                zoneRight = Convert.ToInt32((left + width) / Mymodel.ScaleFactor);
                zoneTop = Convert.ToInt32((top - yOffset) / Mymodel.ScaleFactor);
                zoneBottom = Convert.ToInt32((top + height - yOffset) / Mymodel.ScaleFactor);
            }
            else if (InstallPositionHelper.IsTopRight(Install_Postion))
            {
                // Axes swap: the screen's vertical extent gives zone left/right, and the
                // horizontal extent, mirrored from previousWidth, gives zone top/bottom.
                zoneLeft = Convert.ToInt32((top - yOffset) / Mymodel.ScaleFactor);
                zoneRight = Convert.ToInt32((top + height - yOffset) / Mymodel.ScaleFactor);
                zoneTop = Convert.ToInt32((previousWidth - (left + width)) / Mymodel.ScaleFactor);
                zoneBottom = Convert.ToInt32((previousWidth - left) / Mymodel.ScaleFactor);
            }
            else if (InstallPositionHelper.UsesRightBottomTransform(Install_Postion))
            {
                // Both axes are mirrored, X about xOffset and Y about yOffset, so the screen's
                // right and bottom edges give zoneLeft and zoneTop.
                double xOffset = InstallPositionHelper.GetXOffset(Install_Postion, previousWidth);
                zoneLeft = Convert.ToInt32((xOffset - (left + width)) / Mymodel.ScaleFactor);
                zoneRight = Convert.ToInt32((xOffset - left) / Mymodel.ScaleFactor);
                zoneTop = Convert.ToInt32((yOffset - (top + height)) / Mymodel.ScaleFactor);
                zoneBottom = Convert.ToInt32((yOffset - top) / Mymodel.ScaleFactor);
            }
            else
            {
                // Axes swap, with X mirrored about the viewer's centre: for previousWidth 800,
                // left 300, width 50 and scale 1, zoneTop is 400-350 = 50 and zoneBottom is
                // 400-300 = 100; a rectangle right of centre gives negative values.
                zoneLeft = Convert.ToInt32(top / Mymodel.ScaleFactor);
                zoneRight = Convert.ToInt32((top + height) / Mymodel.ScaleFactor);
                zoneTop = Convert.ToInt32((previousWidth / 2 - (left + width)) / Mymodel.ScaleFactor);
                zoneBottom = Convert.ToInt32((previousWidth / 2 - left) / Mymodel.ScaleFactor);
            }
        }

        /// <summary>
        /// Draws a zone rectangle on a canvas, replacing whatever the canvas held. The third and
        /// fourth arguments are used as width and height, as ApplyActiveZoneScreenRect passes them.
        /// </summary>
        public void Make_Zone(Double x1, Double y1, Double x2, Double y2, Canvas canvas, Rectangle rect, Brush color)
        {
            rect.Stroke = Brushes.Transparent;
            rect.StrokeThickness = 0;
            rect.Opacity = 0.25;
            rect.Fill = color;
            // With hit testing off, presses over the rectangle reach the canvas and start a new
            // draw, while presses on the handles still reach them.
            rect.IsHitTestVisible = false;
            rect.Margin = new Thickness(x1, y1, 0, 0);
            rect.Width = x2;
            rect.Height = y2;

            // Clearing first means at most one rectangle and one pair of handles are ever on the
            // canvas.
            canvas.Children.Clear();
            canvas.Children.Add(rect);
            // Handles appear only on the canvas being edited, so saved zones on other canvases are
            // drawn without them.
            if (canvas == activeZoneCanvas && activeZoneIndex > 0)
            {
                AddZoneResizeHandles(canvas, x1, y1, x2, y2, color);
            }
        }

        /// <summary>
        /// Adds the two handles the mouse-down handler looks for, at the top-left and bottom-right
        /// corners; both sit on the same diagonal, hence the one cursor.
        /// </summary>
        private void AddZoneResizeHandles(Canvas canvas, double left, double top, double width, double height, Brush color)
        {
            AddZoneResizeHandle(canvas, left, top, "ZoneTopLeftHandle", Cursors.SizeNWSE, color);
            AddZoneResizeHandle(canvas, left + width, top + height, "ZoneBottomRightHandle", Cursors.SizeNWSE, color);
        }

        /// <summary>
        /// Adds one white ellipse, outlined in the zone's brush, whose Tag tells the mouse-down
        /// handler which corner is being dragged.
        /// </summary>
        private void AddZoneResizeHandle(Canvas canvas, double centerX, double centerY, string tag, Cursor cursor, Brush color)
        {
            Ellipse handle = new Ellipse();
            handle.Width = ZoneHandleSize;
            handle.Height = ZoneHandleSize;
            handle.Fill = Brushes.White;
            handle.Stroke = color;
            handle.StrokeThickness = 2;
            handle.Opacity = 0.95;
            handle.Tag = tag;
            handle.Cursor = cursor;
            // The ellipse's top-left is set 6 units up and left of the given corner point.
            Canvas.SetLeft(handle, centerX - 6);
            Canvas.SetTop(handle, centerY - 6);
            // 10 keeps the handle above the zone rectangle inside the canvas.
            Panel.SetZIndex(handle, 10);
            canvas.Children.Add(handle);
        }

        /// <summary>
        /// Removes only the handle ellipses, found by Tag, and leaves the zone rectangle and
        /// anything else in place.
        /// </summary>
        private static void RemoveZoneHandles(Canvas canvas)
        {
            // Walking backwards keeps RemoveAt from shifting elements not yet visited.
            for (int i = canvas.Children.Count - 1; i >= 0; i--)
            {
                FrameworkElement element = canvas.Children[i] as FrameworkElement;
                string tag = element == null ? null : element.Tag as string;
                if (tag == "ZoneTopLeftHandle" || tag == "ZoneBottomRightHandle")
                {
                    canvas.Children.RemoveAt(i);
                }
            }
        }
    }
}
