/*
 * Event arguments that carry one piece of status text.
 */
using System;

namespace RENDANOR.masp1.Shared.Base
{
    public class StatusEventArgs : EventArgs
    {
        public string Text;

        public StatusEventArgs(string text)
        {
            Text = text;
        }
    }
}
