/*
 * Shows modal WPF message boxes for exceptions, warnings, information and questions. Warning and
 * information texts are formatted with optional composite-format arguments.
 */
using System;
using System.Windows;

namespace RENDANOR.masp1.Shared
{
    /// <summary>
    /// WPF message boxes of both programs (net48 build only).
    /// </summary>
    public class MessageBoxTools
    {
        public static void ShowException(Exception exception)
        {
            // Only the exception's message is shown, not its type or stack trace.
            MessageBox.Show(exception.Message, "Exception", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static void ShowWarning(string title, string text, params object[] arguments)
        {
            MessageBox.Show(Format(text, arguments), title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public static void ShowInformation(string title, string text, params object[] arguments)
        {
            MessageBox.Show(Format(text, arguments), title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public static MessageBoxResult ShowQuestion(string title, string text, MessageBoxButton buttons)
        {
            return MessageBox.Show(text, title, buttons, MessageBoxImage.Question);
        }

        private static string Format(string text, object[] arguments)
        {
            // Without arguments the text is shown as is, so braces in it need no escaping. With
            // arguments, string.Format applies.
            return arguments.Length == 0 ? text : string.Format(text, arguments);
        }
    }
}
