/*
 * Static helpers that show modal message boxes for errors, warnings, information and yes/no
 * questions, formatting the text with the given arguments.
 */
using System;
using System.Windows;

namespace RENDANOR.CmmIV.GUI
{
    class Message
    {
        public static void ShowException(Exception exception, bool appDomainException = false)
        {
            MessageBox.Show(exception.Message, appDomainException ? "AppDomainException" : "Exception", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static void ShowWarning(string title, string text, params object[] arguments)
        {
            // The text is a composite format string, so literal braces must be doubled or
            // string.Format throws; e.g. "Value {0} too high" with 7 shows "Value 7 too high".
            MessageBox.Show(string.Format(text, arguments), title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public static void ShowInformation(string title, string text, params object[] arguments)
        {
            MessageBox.Show(string.Format(text, arguments), title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public static MessageBoxResult ShowQuestion(string title, string text, params object[] arguments)
        {
            return MessageBox.Show(string.Format(text, arguments), title, MessageBoxButton.YesNo, MessageBoxImage.Information);
        }
    }
}
