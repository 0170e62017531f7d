/*
 * Shows the plugin's main view alone in its own 1200 by 800 window, titled after the view.
 */
using System;
using System.Windows;
using MECM_Tools_V4_Plugin.Views;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        new Application().Run(new Window
        {
            Title = nameof(MainTabView),
            Width = 1200,
            Height = 800,
            Content = new MainTabView()
        });
    }
}
