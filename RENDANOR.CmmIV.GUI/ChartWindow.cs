/*
 * Opens a window that polls the module for 200 current samples every 500 ms and draws them as a
 * polyline scaled to fill the canvas, with the minimum, maximum and last value shown above it. The
 * constructor connects CmmCommandsExtended at once. Loaded draws the first frame and starts the
 * timer, and Closed stops the timer before closing the connection. Any read error stops polling
 * and shows its message in place of the values.
 */
using ControlzEx.Theming;
using MahApps.Metro.Controls;
using RENDANOR.CmmIV.Shared.Base;
using RENDANOR.CmmIV.Shared.Commands;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace RENDANOR.CmmIV.GUI
{
    /// <summary>
    /// Shows the module's current as a line, read through CmmCommandsExtended while the window is open.
    /// </summary>
    public class ChartWindow : MetroWindow
    {
        /// <summary>
        /// Number of samples requested on each refresh; it also sets the horizontal spacing of the
        /// points.
        /// </summary>
        private const int Samples = 200;
        private readonly CmmCommandsExtended Commands = new CmmCommandsExtended();
        /// <summary>
        /// DispatcherTimer ticks run on the UI thread, so Refresh can update the visuals directly,
        /// but each tick's synchronous read holds that thread until the answer arrives or the
        /// command timeout runs out.
        /// </summary>
        private readonly DispatcherTimer Timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        private readonly Canvas Canvas = new Canvas { ClipToBounds = true };
        private readonly Polyline Line = new Polyline { StrokeThickness = 1.5 };
        private readonly TextBlock Status = new TextBlock { Margin = new Thickness(4) };

        public ChartWindow(string theme, string remoteIp, int commandPort)
        {
            Title = "Chart";
            Width = 800;
            Height = 400;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ThemeManager.Current.ChangeTheme(this, theme);
            // Any theme whose name starts with "Light" gets a dark blue line; every other theme
            // gets light blue.
            Line.Stroke = theme.StartsWith("Light") ? Brushes.DarkBlue : Brushes.LightSkyBlue;
            Status.Foreground = Foreground;
            Canvas.Children.Add(Line);
            var panel = new DockPanel();
            DockPanel.SetDock(Status, Dock.Top);
            panel.Children.Add(Status);
            panel.Children.Add(Canvas);
            Content = panel;

            // Connecting here means a failed connection throws out of the constructor, so the
            // window is never created.
            Commands.Connect(remoteIp, commandPort);
            Timer.Tick += (sender, e) => Refresh();
            // The first refresh waits for Loaded because the canvas has no size before layout, and
            // Refresh returns early while ActualWidth is 0.
            Loaded += (sender, e) => { Refresh(); Timer.Start(); };
            Closed += (sender, e) => { Timer.Stop(); Commands.Close(); };
        }

        private void Refresh()
        {
            try
            {
                Commands.ReadCurrent(Samples, TriggerSource.Immediate, out double[] values);
                // At least two samples are needed because the x step divides by Length - 1; a
                // single sample would divide by zero.
                if (values.Length < 2 || Canvas.ActualWidth <= 0)
                {
                    return;
                }
                double minimum = values.Min(), maximum = values.Max();
                // A flat signal would give a span of 0; using 1 instead avoids the division by
                // zero and draws the line along the bottom edge.
                double span = maximum > minimum ? maximum - minimum : 1.0;
                // Canvas y grows downwards, so the value is subtracted from the height: the
                // maximum lands at the top and the minimum at the bottom. For values 1, 2, 3 on a
                // 300 px high canvas, 2 maps to y = 300 - 0.5 * 300 = 150. With 200 samples and a
                // 400 px width, index 199 maps to x = 400.
                Line.Points = new PointCollection(values.Select((value, index) => new Point(
                    index * Canvas.ActualWidth / (values.Length - 1),
                    Canvas.ActualHeight - (value - minimum) / span * Canvas.ActualHeight)));
                Status.Text = string.Format("min {0}   max {1}   last {2}", Shared.UnitFormatter.Format(minimum, "A"), Shared.UnitFormatter.Format(maximum, "A"), Shared.UnitFormatter.Format(values.Last(), "A"));
            }
            catch (Exception exception)
            {
                // Stopping the timer keeps a broken connection from being retried every 500 ms;
                // polling stays stopped for the rest of this window's life.
                Timer.Stop();
                Status.Text = exception.Message;
            }
        }
    }
}
