using System;
using System.Windows;
using GUI.View;

namespace GUI
{
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            new App().Run(new MainWindow());
        }
    }
}
