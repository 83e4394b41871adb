/*
 * Records where a form sits and whether it is maximized, as an immutable value with field-by-field
 * equality, JSON round-tripping and methods to reapply it. From captures the normal-state
 * rectangle even when the form is maximized or minimized. ApplyTo and ApplyToBeforeFormLoad first
 * check whether the saved rectangle overlaps any screen's working area. If it does, the rectangle
 * is clamped fully onto a screen; otherwise the form is centered on the target or primary screen.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace EldaRia
{
    // https://stackoverflow.com/a/7434788

    // Immutable
    public class WindowStatus : IEquatable<WindowStatus>
    {
        public WindowStatus(bool isMaximized, Point location, Size size)
        {
            this.IsMaximized = isMaximized;
            this.Location = location;
            this.Size = size;
        }

        public bool IsMaximized { get; }
        public Point Location { get; }
        public Size Size { get; }

        public Rectangle Bounds => new Rectangle(this.Location, this.Size);

        /// <summary>
        /// Zero or negative sides count as invalid, which also makes IsVisibleOnScreen false.
        /// </summary>
        private bool IsValidSize => (this.Size.Width > 0) && (this.Size.Height > 0);

        public bool IsVisibleOnScreen
        {
            get
            {
                if (!this.IsValidSize)
                {
                    return false;
                }
                // A partial overlap with any screen's working area is enough here, because
                // ClampToScreen later pulls the window fully inside.
                return GetScreenContaining(this.Bounds) != null;
            }
        }

        /// <summary>
        /// Both overloads return the first screen in Screen.AllScreens that matches, or null when
        /// none does.
        /// </summary>
        private static Screen GetScreenContaining(Rectangle bounds)
        {
            return Screen.AllScreens.FirstOrDefault(screen => screen.WorkingArea.IntersectsWith(bounds));
        }

        private static Screen GetScreenContaining(Point pt)
        {
            return Screen.AllScreens.FirstOrDefault(screen => screen.WorkingArea.Contains(pt));
        }

        public bool Equals(WindowStatus other)
        {
            if (other is null)
            {
                return false;
            }

            return (this.IsMaximized == other.IsMaximized)
                && (this.Location == other.Location)
                && (this.Size == other.Size);
        }

        public override bool Equals(object obj) => (obj is WindowStatus ws) && this.Equals(ws);
        /// <summary>
        /// XOR of the three field hashes gives equal instances equal hashes.
        /// </summary>
        public override int GetHashCode() => this.IsMaximized.GetHashCode()
            ^ this.Location.GetHashCode()
            ^ this.Size.GetHashCode();

        public static bool operator ==(WindowStatus ws1, WindowStatus ws2)
        {
            // Covers two nulls and the same instance. A null left side with a non-null right side
            // is unequal, and a non-null left side defers to Equals, which returns false for null.
            if (Object.ReferenceEquals(ws1, ws2))
            {
                return true;
            }
            if (ws1 is null)
            {
                return false;
            }

            return ws1.Equals(ws2);
        }
        public static bool operator !=(WindowStatus ws1, WindowStatus ws2) => !(ws1 == ws2);

        public static WindowStatus From(Form form)
        {
            if (form == null)
            {
                throw new ArgumentNullException("form");
            }

            // https://stackoverflow.com/questions/484338/winforms-how-to-get-right-correct-windowplacement-for-window/484357#484357

            var windowState = form.WindowState;
            if (windowState == FormWindowState.Normal)
            {
                return new WindowStatus(false, form.Location, form.Size);
            }
            else
            {
                // If the window is maximized or minimized, store the normal window size
                // to restore later:
                var rb = form.RestoreBounds;
                // A minimized form is stored as not maximized, so it is later restored in the
                // normal state.
                return new WindowStatus(windowState == FormWindowState.Maximized, rb.Location, rb.Size);
            }
        }

        public void ApplyTo(Form form, Screen targetScreen = null)
        {
            if (form == null)
            {
                throw new ArgumentNullException("form");
            }

            // https://stackoverflow.com/questions/10588217/do-i-want-the-form-load-event-or-form-shown-event-for-this-window-state-setting

            if (this.IsVisibleOnScreen)
            {
                // With no target screen, ClampToScreen picks the screen containing the saved
                // top-left corner; if no screen contains it, the window is centered on the primary
                // screen.
                var bounds = ClampToScreen(this.Location, this.Size, targetScreen);
                form.Bounds = bounds;
                form.WindowState = this.IsMaximized ? FormWindowState.Maximized : FormWindowState.Normal;
            }
            else
            {
                // An off-screen status changes only the state, and the form keeps its current
                // bounds.
                form.WindowState = FormWindowState.Normal;
            }
        }

        public void ApplyToBeforeFormLoad(Form form, Screen targetScreen = null)
        {
            if (form == null)
            {
                throw new ArgumentNullException("form");
            }

            // A manual start position keeps the bounds set here from being replaced by the form's
            // default placement when it is shown.
            form.StartPosition = FormStartPosition.Manual;

            if (this.IsVisibleOnScreen)
            {
                // This should be called after Form.StartPosition is set to Manual
                // (or Form.CenterScreen/WindowsDefaultLocation) and Form.Size is set.
                // Here we let the Form.Size to be initial as it was at the time of Form.Load.
                this.ApplyTo(form, targetScreen);
            }
            else
            {
                var size = this.IsValidSize ? this.Size : form.Size;
                // With no visible location, the saved size, or the form's own size if the saved
                // one is invalid, is centered on the target screen, or on the primary screen when
                // no target is given.
                var bounds = ClampToScreen(null, size, (targetScreen ?? Screen.PrimaryScreen));
                form.Bounds = bounds;
                form.WindowState = FormWindowState.Normal;
            }
        }

        // Call this when the window state is normal before showing the Form
        public static void SetInitialBounds(Form form, Size size)
        {
            if (form == null)
            {
                throw new ArgumentNullException("form");
            }

            form.StartPosition = FormStartPosition.Manual;
            form.WindowState = FormWindowState.Normal;
            // The size is capped to the primary screen's working area and centered on it.
            var bounds = ClampToScreen(null, size, Screen.PrimaryScreen);
            form.Bounds = bounds;
        }

        /// <summary>
        /// Picks the explicit screen first, then the screen overlapping parent's bounds, then the
        /// screen containing location, and throws ArgumentNullException when none of these is
        /// given. The size is capped to the working area. A null location centers the window;
        /// otherwise the location is clamped so the whole window lies inside.
        /// </summary>
        private static Rectangle ClampToScreen(Point? location, Size size, Screen screen = null, Control parent = null)
        {
            Screen screen2;
            if (screen != null)
            {
                screen2 = screen;
            }
            else
            {
                if (screen == null && parent != null)
                {
                    screen2 = GetScreenContaining(parent.Bounds) ?? Screen.PrimaryScreen;
                }
                else if (screen == null && location != null)
                {
                    screen2 = GetScreenContaining(location.Value);
                    if (screen2 == null)
                    {
                        screen2 = Screen.PrimaryScreen;
                        location = null; // location is not visible, make sure nothing visible is overridden.
                    }
                }
                else
                {
                    throw new ArgumentNullException("screen");
                }
            }

            var r = screen2.WorkingArea;
            var targetSize = new Size(Math.Min(size.Width, r.Width), Math.Min(size.Height, r.Height));
            Point target;
            if (location == null)
            {
                // On a 1920×1040 working area at the origin, an 800×600 window is placed at (560,
                // 220).
                target = new Point(r.Left + (r.Width - targetSize.Width) / 2, r.Top + (r.Height - targetSize.Height) / 2);
            }
            else
            {
                // Ensure that the window is visible:
                var loc = location.Value;
                Point bottomRight = new Point(r.Right - targetSize.Width, r.Bottom - targetSize.Height);
                // In the same area, location (1500, -20) gives a bottom-right limit of (1120, 440)
                // and a target of (1120, 0).
                target = new Point(Math.Max(r.Left, Math.Min(loc.X, bottomRight.X)), Math.Max(r.Top, Math.Min(loc.Y, bottomRight.Y)));
            }
            return new Rectangle(target, targetSize);
        }

        public JObject ToJSON()
        {
            return new JObject(
                JsonHelper.JProperty("isMaximized", IsMaximized),
                JsonHelper.JProperty("x", Location.X),
                JsonHelper.JProperty("y", Location.Y),
                JsonHelper.JProperty("width", Size.Width),
                JsonHelper.JProperty("height", Size.Height)
            );
        }

        public static WindowStatus Parse(JObject obj)
        {
            if (obj is null)
            {
                throw new ArgumentNullException(nameof(obj));
            }
            // Reads the same five keys that ToJSON writes. The size is not checked here, so an
            // invalid size shows up only through IsVisibleOnScreen when the status is applied.
            bool isMaximized = JsonHelper.ToBoolean(obj, "isMaximized");
            int x = JsonHelper.ToInt32(obj, "x");
            int y = JsonHelper.ToInt32(obj, "y");
            int width = JsonHelper.ToInt32(obj, "width");
            int height = JsonHelper.ToInt32(obj, "height");
            return new WindowStatus(isMaximized, new Point(x, y), new Size(width, height));
        }
    }
}
