/*
 * Forwards info and error messages to delegates that the host assigns; when no delegate is set, a
 * call does nothing.
 */
using System;

namespace Elysium.ApplicationBase.Model
{
    public class Notifier
    {
        public void NotifyInfo(string message, string caption)
        {
            if (NotifyInfoAction != null)
            {
                NotifyInfoAction(message, caption);
            }
        }

        public void NotifyError(string message, string caption)
        {
            if (NotifyErrorAction != null)
            {
                NotifyErrorAction(message, caption);
            }
            else if (NotifyInfoAction != null)
            {
                // With no error delegate, errors fall back to the info delegate.
                NotifyInfoAction(message, caption);
            }
        }

        public Action<string, string> NotifyInfoAction { get; set; }

        public Action<string, string> NotifyErrorAction { get; set; }
    }
}
