/*
 * Entry point; STAThread gives WPF its required apartment, and Run shows MainWindow.
 */
using System;
using System.Windows;

namespace Zenronor
{
    public static class Startup
    {
        [STAThread]
        public static void Main()
        {
            new Application().Run(new MainWindow());
        }
    }
}
