/*
 * Names the side panels that can be shown, None meaning none.
 */
using System.Collections.Concurrent;
using System.Windows.Forms;

namespace AlveVik
{
    public enum FeaturePanels
    {
        None,
        Chat,
        Recommendations,
        GoLive
    }
}
