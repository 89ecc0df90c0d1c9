/*
 * Entry point that runs the message loop on a new ME1797 instance until it closes.
 */
using System;
using System.Windows.Forms;

namespace ME1797
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // Visual styles must be enabled before any control is created, so this precedes Run.
            Application.EnableVisualStyles();
            Application.Run(new ME1797());
        }
    }
}
