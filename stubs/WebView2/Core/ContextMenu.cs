// Stand-in for the WebView2 runtime, which does not run under Mono on Linux.
// Context-menu items and the element a menu was opened on. No menu is ever shown: a test
// reads the items a handler left and selects custom ones with SimulateSelected.
using System;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2ContextMenuItem
    {
        internal CoreWebView2ContextMenuItem(string name, string label, CoreWebView2ContextMenuItemKind kind)
        {
            Name = name;
            Label = label;
            Kind = kind;
        }

        /// <summary>
        /// The item's identifier: the name given to SimulateContextMenuRequested for a default
        /// item, and the label for an item made by CreateContextMenuItem.
        /// </summary>
        public string Name { get; private set; }

        public string Label { get; private set; }

        public CoreWebView2ContextMenuItemKind Kind { get; private set; }

        /// <summary>
        /// Raised with a null argument when the user picks the item.
        /// </summary>
        public event EventHandler<object> CustomItemSelected;

        /// <summary>
        /// Stand-in member: picks the item, raising CustomItemSelected on the calling thread.
        /// </summary>
        public void SimulateSelected()
        {
            EventHandler<object> handler = CustomItemSelected;
            if (handler != null)
            {
                handler(this, null);
            }
        }
    }

    public class CoreWebView2ContextMenuTarget
    {
        internal CoreWebView2ContextMenuTarget(CoreWebView2ContextMenuTargetKind kind, string sourceUri, string pageUri, string linkUri)
        {
            Kind = kind;
            SourceUri = sourceUri ?? "";
            PageUri = pageUri ?? "";
            LinkUri = linkUri ?? "";
        }

        public CoreWebView2ContextMenuTargetKind Kind { get; private set; }

        /// <summary>
        /// The source of the image, audio or video the menu was opened on, or "".
        /// </summary>
        public string SourceUri { get; private set; }

        public bool HasSourceUri
        {
            get { return SourceUri.Length > 0; }
        }

        public string PageUri { get; private set; }

        public string LinkUri { get; private set; }
    }
}
