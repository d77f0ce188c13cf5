/*
 * Shows an info window styled with the given theme and a logo variant that matches it; clicking
 * the logo or the status label opens a web address through the shell.
 */
using ControlzEx.Theming;
using MahApps.Metro.Controls;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace RENDANOR.CmmIV.GUI
{
    /// <summary>
    /// Interaktionslogik für InfoWindow.xaml
    /// </summary>
    public partial class InfoWindow : MetroWindow
    {
        public InfoWindow(string theme)
        {
            InitializeComponent();
            ThemeManager.Current.ChangeTheme(this, theme);
            string resourcePath = "pack://application:,,,/Resources/";
            // Themes whose name contains "light" in any letter case get logo-master.png, all
            // others get the light logo; e.g. "Light.Blue" lowercases to "light.blue" and selects
            // logo-master.png.
            string imageFilename = theme.ToLower().Contains("light") ? "logo-master.png" : "logo-master-light.png";
            ImageLogo.Source = new BitmapImage(new Uri(resourcePath + imageFilename));
        }

        private void ImageLogo_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Process.Start("www.vendor.example");
        }

        private void LabelStatus_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Process.Start("www.vendor.example");
        }
    }
}
