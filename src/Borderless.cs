/*
 * Finds the largest visible window owned by a given process and turns it into a borderless window
 * that covers the monitor it is on. Apply walks all top-level windows through a callback, which
 * keeps the best handle and its area in locals captured by the anonymous delegate. It then
 * rewrites the window style and resizes only when the style or the bounds differ. Every exception
 * is swallowed, so a caller can run it repeatedly on a timer.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TelteMex
{
    internal static class Borderless
    {
        [DllImport("user32.dll")]
        private static extern bool EnumWindows(Callback callback, IntPtr state);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr handle, out uint process);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr handle);

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr handle, int index);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr handle, int index, int value);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr handle, out Rect rect);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr handle, IntPtr after,
            int x, int y, int w, int h, uint flags);

        /// <summary>
        /// This is the signature EnumWindows calls for each window; returning true keeps the
        /// enumeration going.
        /// </summary>
        private delegate bool Callback(IntPtr handle, IntPtr state);

        [StructLayout(LayoutKind.Sequential)]
        private struct Rect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// If the process has no visible window with a readable rectangle, best stays zero and
        /// nothing is changed.
        /// </summary>
        public static void Apply(int pid)
        {
            try
            {
                IntPtr best = IntPtr.Zero;
                long area = 0;
                EnumWindows(delegate(IntPtr handle, IntPtr state)
                {
                    uint process;
                    GetWindowThreadProcessId(handle, out process);
                    Rect rect;
                    if ((int)process == pid && IsWindowVisible(handle)
                        && GetWindowRect(handle, out rect))
                    {
                        // The area is computed in long so a huge rectangle cannot overflow int;
                        // for example, 1920x1080 gives 2073600. Only a strictly larger area
                        // replaces the current best, so on a tie the first window enumerated wins.
                        long value = (long)(rect.Right - rect.Left) * (rect.Bottom - rect.Top);
                        if (value > area) { area = value; best = handle; }
                    }
                    return true;
                }, IntPtr.Zero);
                if (best == IntPtr.Zero) return;
                // Index -16 is the window style. The mask clears the caption, sizing frame,
                // minimize box and maximize box bits, and sets the popup bit.
                int current = GetWindowLong(best, -16);
                int next = current & ~(int)(0x00C00000 | 0x00040000 | 0x00020000 | 0x00010000) | unchecked((int)0x80000000);
                // The monitor is resolved before the style change, from the window's current
                // position.
                Rectangle bounds = Screen.FromHandle(best).Bounds;
                if (current != next) SetWindowLong(best, -16, next);
                Rect placement;
                // When the style was already right and the rectangle already equals the monitor
                // bounds, no move happens. Repeated calls on a finished window therefore only read
                // state. The flags keep the z-order, force the frame to be recalculated so the new
                // style takes effect, and show the window.
                if (current != next || !GetWindowRect(best, out placement)
                    || placement.Left != bounds.Left || placement.Top != bounds.Top
                    || placement.Right - placement.Left != bounds.Width
                    || placement.Bottom - placement.Top != bounds.Height)
                {
                    SetWindowPos(best, IntPtr.Zero, bounds.Left, bounds.Top,
                        bounds.Width, bounds.Height, 0x0004 | 0x0020 | 0x0040 | 0x0200);
                }
            }
            catch { }
        }
    }
}
