using System.Collections.Generic;
using System.Windows.Forms;

namespace AlveVik
{
    internal static class ExtensionUtilities
    {
        public static void HackyMisalignedWebViewFix(this Form form)
        {
            // Fix the official FB news feed webview extending past the right side of the border
            // This works until you resize / maximize the window
            System.Drawing.Size realSize = form.Size;
            form.Size = new System.Drawing.Size(realSize.Width + 1, realSize.Height + 1);
            form.Size = realSize;
        }

        public static T GetValue<T>(this IDictionary<string, object> dictionary, string key) where T : class
        {
            object value;
            if (!dictionary.TryGetValue(key, out value))
            {
                return null;
            }
            return value as T;
        }
    }
}
