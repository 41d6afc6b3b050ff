/*
 * Works out window sizes and positions from screen work-area numbers: Fit shrinks a requested size
 * to the area, and Clamp moves a window of a given size to lie inside it. Both return their input
 * unchanged when the area has not been measured.
 */
namespace Renvivo.KhataGST.Desktop
{
    /// <summary>
    /// The arithmetic behind keeping the window on the screen it opens on.
    ///
    /// Kept free of WPF so that it can be tested - there is nothing here that is
    /// layout, only coordinates.
    /// </summary>
    public static class WindowFit
    {
        /// <summary>
        /// The size a window should open at: the one asked for, unless the chosen
        /// screen is smaller than that once a margin is left around it.
        ///
        /// The floor is what its content needs to stay usable; it is never shrunk
        /// below it.
        /// </summary>
        public static (double Width, double Height) Fit(
            double desiredWidth, double desiredHeight,
            double workWidth, double workHeight,
            double minWidth = 320, double minHeight = 300, double margin = 24)
        {
            if (!IsUsable(workWidth) || !IsUsable(workHeight))
                return (desiredWidth, desiredHeight);

            // Example: 1200x800 asked for on a 1024x700 area with margin 24 gives width min(1200,
            // max(320, 1000)) = 1000 and height min(800, max(300, 676)) = 676. On a 300-wide area
            // the floor wins, and the width stays 320.
            double width = System.Math.Min(desiredWidth, System.Math.Max(minWidth, workWidth - margin));
            double height = System.Math.Min(desiredHeight, System.Math.Max(minHeight, workHeight - margin));
            return (width, height);
        }

        /// <summary>
        /// Moves a window the smallest distance that leaves all of it inside the
        /// rectangle, without changing its size.
        ///
        /// When the window is larger than the rectangle, its top-left corner is kept
        /// inside it.
        /// </summary>
        public static (double Left, double Top) Clamp(
            double left, double top, double width, double height,
            double workLeft, double workTop, double workWidth, double workHeight)
        {
            if (!IsUsable(workWidth) || !IsUsable(workHeight))
                return (left, top);

            double newLeft = left;
            double newTop = top;

            // A window wider than the area gets maxLeft = workLeft, and the lower bounds are
            // applied last, so its top-left corner stays inside. For example, width 1200 on a
            // 1024-wide area starting at 0 ends up at left 0.
            double maxLeft = workLeft + System.Math.Max(0, workWidth - width);
            double maxTop = workTop + System.Math.Max(0, workHeight - height);

            if (newLeft > maxLeft) newLeft = maxLeft;
            if (newTop > maxTop) newTop = maxTop;
            if (newLeft < workLeft) newLeft = workLeft;
            if (newTop < workTop) newTop = workTop;

            return (newLeft, newTop);
        }

        // A monitor never reports less than this; anything lower is a window that has
        // not been measured yet, and clamping against it would pin it to the corner.
        private static bool IsUsable(double v) => !double.IsNaN(v) && !double.IsInfinity(v) && v > 1;
    }
}
