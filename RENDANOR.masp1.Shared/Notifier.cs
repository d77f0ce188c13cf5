using RENDANOR.masp1.Shared.Base;
using System;

namespace RENDANOR.masp1.Shared
{
    /// <summary>
    /// Publishes status texts to whoever subscribed StatusUpdated (the programs' logs).
    /// </summary>
    public class Notifier
    {
        public static event EventHandler<StatusEventArgs> StatusUpdated;

        public static void PublishMessage(string text, params object[] arguments)
        {
            // With no arguments the text is published unformatted, so any braces in it are kept.
            string message = arguments == null || arguments.Length == 0 ? text : string.Format(text, arguments);
            // The sender is null because the event is static. With no subscriber, nothing happens.
            StatusUpdated?.Invoke(null, new StatusEventArgs(message));
        }
    }
}
