/*
 * Centers a WPF window over a Windows Forms form by making the form's handle the window's native
 * owner; it does nothing if either argument is null.
 */
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;

namespace Elysium.ApplicationBase.View
{
    public static class ViewHelper
    {
        public static void SetStartupPositionToCenterOwner(Window window, Form form)
        {
            if (window == null || form == null)
            {
                return;
            }

            var helper = new WindowInteropHelper(window);
            helper.Owner = form.Handle;

            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
    }
}
