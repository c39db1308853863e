/*
 * Extends a list view row with a settable SsrsExtension reference, so each row carries its full
 * add-on record beside its displayed text.
 */
using System.Windows.Forms;

namespace GalleVel.Extensions.Installer
{
    internal class SsrsExtensionListViewItem : ListViewItem
    {
        SsrsExtension _SsrsExtension;

        public SsrsExtension ssrsExtension
        {
            get { return _SsrsExtension; }
            set { _SsrsExtension = value; }
        }
    }
}
