using System;
using System.Globalization;
using System.Windows;
using Simple.FileFunctions;

namespace Simple.Workflow.UI
{
    /// <summary>
    /// Restores a window's size and position from the shared setting registry.
    /// </summary>
    public static class WindowPlacement
    {
        private const string Section = "WorkflowWindows";
        private const double MinimumVisible = 80;

        /// <summary>
        /// Restores the window's placement when its source is initialized and saves it whenever the window closes.
        /// </summary>
        /// <remarks>
        /// Call it from the constructor: <c>SourceInitialized</c> fires after it for both
        /// designer-created windows and programmatic dialogs, and always before the first
        /// paint, so the window never appears at a default size and jumps.
        /// </remarks>
        public static void Attach(Window window, string key,
                                  System.Windows.Controls.ColumnDefinition splitterColumn = null)
        {
            if (window == null || string.IsNullOrWhiteSpace(key))
                return;

            // Restore runs before the first paint and Save on every close; each handler holds the
            // window and column for the window's lifetime.
            window.SourceInitialized += (s, e) => Restore(window, key, splitterColumn);
            window.Closing += (s, e) => Save(window, key, splitterColumn);
        }

        private static void Restore(Window window, string key,
                                    System.Windows.Controls.ColumnDefinition splitterColumn)
        {
            try
            {
                // The splitter first: its width belongs to the window as much as its size does.
                RestoreSplitter(key, splitterColumn);

                var saved = Read(key);
                if (string.IsNullOrEmpty(saved))
                {
                    // Nothing saved yet: let a dialog center on the window that owns it.
                    window.WindowStartupLocation = window.Owner != null
                        ? WindowStartupLocation.CenterOwner
                        : WindowStartupLocation.CenterScreen;
                    return;
                }

                // The stored value is "left,top,width,height,state" in invariant-culture numbers;
                // any shorter or unparsable value is ignored and defaults apply.
                var parts = saved.Split(',');
                if (parts.Length < 5)
                    return;

                double left, top, width, height;
                int state;

                if (!TryParse(parts[0], out left) || !TryParse(parts[1], out top)
                    || !TryParse(parts[2], out width) || !TryParse(parts[3], out height)
                    || !int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out state))
                    return;

                if (width <= 0 || height <= 0)
                    return;

                // A saved size below the window's current minimum is raised to it.
                width = Math.Max(width, Sane(window.MinWidth));
                height = Math.Max(height, Sane(window.MinHeight));

                // Reachability is tested after the minimums are applied, so it uses the size the
                // window will actually take.
                if (!IsReachable(left, top, width, height))
                {
                    // Saved on a monitor that is no longer attached - size only, and start
                    // wherever Windows decides a new window belongs.
                    window.Width = width;
                    window.Height = height;
                    window.WindowStartupLocation = window.Owner != null
                        ? WindowStartupLocation.CenterOwner
                        : WindowStartupLocation.CenterScreen;
                    return;
                }

                window.WindowStartupLocation = WindowStartupLocation.Manual;
                window.Left = left;
                window.Top = top;
                window.Width = width;
                window.Height = height;

                // The saved flag is "1" for a maximized window.
                if (state == 1)
                    window.WindowState = WindowState.Maximized;
            }
            catch (Exception)
            {
                // A missing registry value must never stop the window opening.
            }
        }

        private static void Save(Window window, string key,
                                 System.Windows.Controls.ColumnDefinition splitterColumn)
        {
            try
            {
                // RestoreBounds is the restored size behind a maximized window, so the
                // window comes back to its own size rather than filling the monitor.
                bool maximized = window.WindowState == WindowState.Maximized;
                // Behind a normal window RestoreBounds is its current bounds; it can be empty
                // before the window has been shown.
                var bounds = window.RestoreBounds;

                if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
                {
                    // With no usable restore bounds, only a normal window's own Left, Top, Width
                    // and Height are trusted.
                    if (window.WindowState != WindowState.Normal)
                        return;

                    bounds = new Rect(window.Left, window.Top, window.Width, window.Height);
                }

                if (double.IsNaN(bounds.Width) || double.IsNaN(bounds.Height) || bounds.Width <= 0 || bounds.Height <= 0)
                    return;

                Write(key, string.Join(",", new[]
                {
                    Format(bounds.Left),
                    Format(bounds.Top),
                    Format(bounds.Width),
                    Format(bounds.Height),
                    maximized ? "1" : "0"
                }));

                // The splitter is saved only after the window bounds have been written
                // successfully.
                SaveSplitter(key, splitterColumn);
            }
            catch (Exception)
            {
                // Losing a size on the way out must never turn into a shutdown crash.
            }
        }

        #region Splitters

        // The splitter's width is the line between a window's two panes, set by dragging -
        // and, like the window, it belongs between sessions. It is kept in pixels.

        private static void RestoreSplitter(string key, System.Windows.Controls.ColumnDefinition column)
        {
            if (column == null)
                return;

            double width;
            if (!TryParse(Read(key + ".Splitter"), out width))
                return;

            if (width <= 0)
                return;

            width = Math.Max(width, Sane(column.MinWidth));

            double max = Sane(column.MaxWidth);
            // An unset MaxWidth is infinite, so the clamp applies only to a real finite maximum.
            if (max > 0 && !double.IsInfinity(max))
                width = Math.Min(width, max);

            column.Width = new GridLength(width, GridUnitType.Pixel);
        }

        private static void SaveSplitter(string key, System.Windows.Controls.ColumnDefinition column)
        {
            if (column == null)
                return;

            // ActualWidth, not Width: Width may still read "*" or Auto when the window closes.
            if (column.ActualWidth <= 0)
                return;

            Write(key + ".Splitter", Format(column.ActualWidth));
        }
        #endregion

        /// <summary>
        /// True when enough of the window would land on a monitor the OS still knows about.
        /// </summary>
        /// <remarks>
        /// Compared against the virtual screen rather than the primary monitor, so a
        /// window genuinely used on a second display is restored there and not dragged back.
        /// </remarks>
        private static bool IsReachable(double left, double top, double width, double height)
        {
            var screen = new Rect(
                SystemParameters.VirtualScreenLeft,
                SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth,
                SystemParameters.VirtualScreenHeight);

            var window = new Rect(left, top, width, height);

            window.Intersect(screen);

            if (window.IsEmpty)
                return false;

            // At least 80 pixels of width must be visible, and 80 of height, or the whole height
            // when the window is shorter than that.
            return window.Width >= MinimumVisible
                && window.Height >= Math.Min(MinimumVisible, height);
        }

        private static double Sane(double value)
        {
            // MinWidth defaults to 0, but a window may legitimately leave it NaN.
            return (double.IsNaN(value) || double.IsInfinity(value)) ? 0 : value;
        }

        private static bool TryParse(string text, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Values are rounded to whole pixels, so 812.6 is stored as "813".
        /// </summary>
        private static string Format(double value) => Math.Round(value).ToString(CultureInfo.InvariantCulture);

        #region Registry

        // The application's own settings section in the shared registry tree.

        private static string Read(string name)
        {
            try
            {
                // Read failures return an empty string, which Restore treats as nothing saved.
                return Reg32.GetVBSetting(name, Section, string.Empty);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static void Write(string name, string value)
        {
            try
            {
                Reg32.SetVBSetting(name, Section, value);
            }
            catch (Exception)
            {
                // Persistence is a convenience, not a contract.
            }
        }
        #endregion
    }
}
