/*
 * Shows a themed dialog listing the given names; double-clicking one stores it in SelectedLump and
 * closes, while Cancel closes with SelectedLump set to an empty string.
 */
using ControlzEx.Theming;
using MahApps.Metro.Controls;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace QualaRix {
    /// <summary>
    /// Логика взаимодействия для SelectWindow.xaml
    /// </summary>
    public partial class SelectWindow : MetroWindow {

        /// <summary>
        /// Stays null if the window is closed any other way, such as the title bar button, because
        /// neither handler then runs.
        /// </summary>
        public string SelectedLump { get; set; }
        public SelectWindow(string theme, List<string> lumpNames) {
            InitializeComponent();
            ThemeManager.Current.ChangeTheme(this, theme, false);
            foreach (var i in lumpNames) {
                ListBoxLump.Items.Add(i);
            }
        }
        private void ListBoxLump_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            // Without a selection the double-click is ignored and the window stays open.
            if (ListBoxLump.SelectedItem != null) {
                SelectedLump = (string)ListBoxLump.SelectedItem;
                this.Close();
            }
        }
        private void ButtonCancel_Click(object sender, RoutedEventArgs e) {
            SelectedLump = string.Empty;
            this.Close();
        }
    }
}
