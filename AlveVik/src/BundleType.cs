/*
 * Tells whether a game package is segmented or legacy; legacy is value 0.
 */
using System.Windows.Forms;
using System.Xml.Serialization;
using CefSharp;
using CefSharp.WinForms;

namespace AlveVik
{
    /// <summary>
    /// This specifies whether our package is a segmented or legacy package
    /// </summary>
    public enum BundleType
    {
        legacy,
        segmented
    }
}
