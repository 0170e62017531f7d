/*
 * Stand-in for the host application's notification service. The host shows each notification in
 * its own window; this one writes it to the console. The title, tag and display flags that the
 * plugin passes mean nothing on a console and are ignored.
 */
using System;

namespace STCM.Core.Resources.Services
{
    public class NotificationService
    {
        public enum AlertLevel
        {
            Info,
            Warning
        }

        public static NotificationService Notifications { get; } = new NotificationService();

        public void Raise(string message, AlertLevel level = AlertLevel.Info, string title = null, object tag = null, bool isSticky = false, bool showPopup = true)
        {
            Console.WriteLine($"[{level}] {message}");
        }
    }
}
