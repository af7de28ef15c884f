/*
 * Panel for an IItemsHost that stacks the host's visible item containers from top to bottom, each
 * as wide as the panel and as tall as its desired height. On initialization it finds its host and
 * measures again whenever the host's item container manager reports a change in the visible
 * containers. Hidden containers are arranged into an empty rectangle so they take up no space.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.ComponentModel;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Custom panel for use by inside an <see cref="IItemsHost"/>.
    /// </summary>
    [DesignTimeVisible(false)]
    public class ItemsControlPanel : Panel
    {
        #region Internal Properties
        /// <summary>
        /// Gets the <see cref="IItemsHost"/> that contains the panel.
        /// </summary>
        protected internal IItemsHost Host { get; set; }
        /// <summary>
        /// Gets whether or not the host is virtualizing its children.
        /// </summary>
        public bool IsVirtualizing
        {
            get
            {
                // It is false when no host has been found.
                return this.Host != null && this.Host.ItemContainerManager.IsVirtualizing;
            }
        }
        #endregion

        #region Protected Methods
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            // Host may be assigned beforehand; otherwise the nearest visual parent implementing
            // IItemsHost is used.
            if (Host == null)
                Host = this.GetVisualParent<IItemsHost>();
            if (Host != null)
            {
                var itemContainerManager = Host.ItemContainerManager;
                if (itemContainerManager != null)
                    itemContainerManager.VisibleContainersChanged += (a, b) => this.InvalidateMeasure();
            }
        }
        protected override Size MeasureOverride(Size availableSize)
        {
            double maxDesiredWidth = 0;
            double totalHeight = 0;
            // Host must be set before layout. The desired size is the widest container by the
            // summed heights: widths 80 and 100 with heights 20 and 25 give 100 by 45.
            foreach (FrameworkElement item in Host.ItemContainerManager.VisibleContainers)
            {
                item.Measure(availableSize);
                maxDesiredWidth = Math.Max(maxDesiredWidth, item.DesiredSize.Width);
                totalHeight += item.DesiredSize.Height;
            }
            return new Size(maxDesiredWidth, totalHeight);
        }
        protected override Size ArrangeOverride(Size finalSize)
        {
            // Y advances by each container's height, so containers of height 20 and 25 are placed
            // at 0 and 20.
            Rect finalRect = new Rect(0, 0, finalSize.Width, 0);
            foreach (FrameworkElement item in Host.ItemContainerManager.VisibleContainers)
            {
                finalRect.Height = item.DesiredSize.Height;
                item.Arrange(finalRect);
                finalRect.Y += finalRect.Height;
            }

            // Hidden containers are still arranged, but at zero size at the origin.
            finalRect.Height = 0;
            finalRect.Width = 0;
            foreach (FrameworkElement item in Host.ItemContainerManager.HiddenContainers)
            {
                item.Arrange(finalRect);
            }
            return finalSize;
        }
        #endregion
    }
}
