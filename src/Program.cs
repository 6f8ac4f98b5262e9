/*
 * Starts the WPF application on an STA thread with MainWindow, passing the command-line arguments.
 */
using System;
using System.Windows;

namespace Lannovo
    {
    static class Program
        {
        [STAThread]
        static void Main(string[] args)
            {
            new Application().Run(new MainWindow(args));
            }
        }
    }
