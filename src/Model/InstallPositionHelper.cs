/*
 * Maps eight install-position strings to placement data: which origin or transform applies, a
 * rotation angle, and X/Y offsets scaled from a given width and height. Every method is stateless
 * and compares its input to the constants with ordinal equality, so any other string, including
 * null, yields false or 0.
 */
namespace GUI.Model
{
    public static class InstallPositionHelper
    {
        /// <summary>
        /// The three top positions hold "Left", "Center" and "Right", so callers must pass those
        /// exact strings.
        /// </summary>
        public const string TopLeft = "Left";
        public const string TopCenter = "Center";
        public const string TopRight = "Right";
        public const string MiddleLeft = "MiddleLeft";
        public const string MiddleRight = "MiddleRight";
        public const string BottomLeft = "BottomLeft";
        public const string BottomCenter = "BottomCenter";
        public const string BottomRight = "BottomRight";

        /// <summary>
        /// True only for TopLeft and MiddleLeft; BottomLeft is excluded here although
        /// UsesLeftOrigin includes it.
        /// </summary>
        public static bool UsesLeftAngle(string position)
        {
            return position == TopLeft || position == MiddleLeft;
        }

        /// <summary>
        /// Returns quarter turns, e.g. "BottomCenter" gives 270; TopLeft, MiddleLeft and unmatched
        /// strings give 0.
        /// </summary>
        public static double GetAngleOffset(string position)
        {
            if (position == MiddleRight || position == BottomRight)
                return 180.0;
            if (position == TopCenter || position == TopRight)
                return 90.0;
            if (position == BottomLeft || position == BottomCenter)
                return 270.0;
            return 0.0;
        }

        public static bool IsTopLeft(string position) { return position == TopLeft; }
        public static bool IsTopCenter(string position) { return position == TopCenter; }
        public static bool IsTopRight(string position) { return position == TopRight; }
        public static bool IsMiddleLeft(string position) { return position == MiddleLeft; }
        public static bool IsMiddleRight(string position) { return position == MiddleRight; }
        public static bool IsBottomLeft(string position) { return position == BottomLeft; }
        public static bool IsBottomCenter(string position) { return position == BottomCenter; }
        public static bool IsBottomRight(string position) { return position == BottomRight; }

        public static bool UsesLeftOrigin(string position)
        {
            return position == TopLeft || position == MiddleLeft || position == BottomLeft;
        }

        /// <summary>
        /// Matches exactly the positions GetAngleOffset turns by 180.
        /// </summary>
        public static bool UsesRightBottomTransform(string position)
        {
            return position == MiddleRight || position == BottomRight;
        }

        /// <summary>
        /// Matches exactly the positions GetAngleOffset turns by 270.
        /// </summary>
        public static bool UsesBottomTransform(string position)
        {
            return position == BottomLeft || position == BottomCenter;
        }

        /// <summary>
        /// Right column gives full width, top and bottom centers half: width 200 with "Center"
        /// gives 100.
        /// </summary>
        public static double GetXOffset(string position, double width)
        {
            if (position == TopRight || position == MiddleRight || position == BottomRight)
                return width;
            if (position == TopCenter || position == BottomCenter)
                return width / 2.0;
            return 0.0;
        }

        /// <summary>
        /// Bottom row gives full height, middle sides half: height 80 with "MiddleLeft" gives 40.
        /// </summary>
        public static double GetYOffset(string position, double height)
        {
            if (position == BottomLeft || position == BottomCenter || position == BottomRight)
                return height;
            if (position == MiddleLeft || position == MiddleRight)
                return height / 2.0;
            return 0.0;
        }
    }
}
