/*
 * Runs an OutputAgentContext on the STA main thread until that context ends its message loop.
 */
using System;
using System.Windows.Forms;

namespace SyleRen.OutputDeviceAgent
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.Run(new OutputAgentContext());
        }
    }
}
