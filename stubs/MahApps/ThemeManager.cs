// Stand-in for ControlzEx's ThemeManager: ChangeTheme("Dark.Cobalt") gives an element a plain dark or light look
// with the accent colour as border brush.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ControlzEx.Theming
{
    public class ThemeManager
    {
        public static ThemeManager Current { get; } = new ThemeManager();

        public void ChangeTheme(FrameworkElement element, string theme, bool highContrast = false)
        {
            string[] parts = (theme ?? string.Empty).Split('.');
            bool dark = parts[0] == "Dark";
            Brush background = new SolidColorBrush(dark ? Color.FromRgb(0x25, 0x25, 0x25) : Colors.White);
            Brush foreground = new SolidColorBrush(dark ? Colors.White : Colors.Black);
            object accent = null;
            try
            {
                accent = parts.Length > 1 ? ColorConverter.ConvertFromString(parts[1]) : null;
            }
            catch (System.FormatException)
            {
                // an accent that WPF has no colour name for (Cobalt, Emerald, ...) keeps the border
            }
            if (element is Control control)
            {
                control.Background = background;
                control.Foreground = foreground;
                if (accent is Color color)
                {
                    control.BorderBrush = new SolidColorBrush(color);
                }
            }
            else if (element is Panel panel)
            {
                panel.Background = background;
            }
        }
    }
}
