/*
 * Sets visual-style and text-rendering defaults, which must come before any window is created,
 * then runs Form1's message loop.
 */
using System;
using System.Windows.Forms;

namespace ButterScroll
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            ButterScrollUpdater.ApplicationConfiguration.Initialize();
            Application.Run(new Form1());
        }
    }
}
