using System;

namespace ButterScroll
{
    /// <summary>
    /// The Windows mouse settings a profile sets: wheel scroll lines and pointer speed.
    /// </summary>
    public static class WinSystem
    {
        private const uint SPI_GETWHEELSCROLLLINES = 0x0068;
        private const uint SPI_SETWHEELSCROLLLINES = 0x0069;
        private const uint SPI_GETMOUSESPEED = 0x0070;
        private const uint SPI_SETMOUSESPEED = 0x0071;
        // Written to the user profile and broadcast, so other apps see the change at once.
        private const uint SPIF_UPDATEINIFILE_SENDCHANGE = 0x01 | 0x02;

        /// <summary>Windows' own defaults stand in when the value cannot be read.</summary>
        public static int GetWheelScrollLines()
        {
            int lines = 0;
            return NativeMethods.SystemParametersInfo(SPI_GETWHEELSCROLLLINES, 0, ref lines, 0) ? lines : 3;
        }

        public static int GetMouseSpeed()
        {
            int speed = 0;
            return NativeMethods.SystemParametersInfo(SPI_GETMOUSESPEED, 0, ref speed, 0) ? speed : 10;
        }

        public static bool SetWheelScrollLines(int lines)
        {
            return NativeMethods.SystemParametersInfo(SPI_SETWHEELSCROLLLINES, (uint)Math.Max(1, Math.Min(100, lines)), IntPtr.Zero, SPIF_UPDATEINIFILE_SENDCHANGE);
        }

        public static bool SetMouseSpeed(int speed)
        {
            return NativeMethods.SystemParametersInfo(SPI_SETMOUSESPEED, 0, (IntPtr)Math.Max(1, Math.Min(20, speed)), SPIF_UPDATEINIFILE_SENDCHANGE);
        }
    }
}
