using System;
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Provides drop handling capbilities for AdvGrid.
    /// </summary>
    public class AdvGridDropHandler : DropHandler
    {
        #region Private Variables

        /// <summary>
        /// Cached result of the last hit test, keyed by mouse position, so CanDrop, DoScroll,
        /// UpdateAdorner and DoDrop share one calculation per position.
        /// </summary>
        private DropData _CurrentDropData;
        private AutoScrollHelper _AutoScrollHelper;
        private bool _IsScrolling =false;

        #endregion
        #region Internal Properties

        /// <summary>
        /// The datagrid of which the drop paramaters are based.
        /// </summary>
        protected AdvGrid Grid { get { return (AdvGrid)DropTarget; } }

        #endregion
        #region Drop Handler Overrides

        /// <summary>
        /// Provides override to perform grid specific cleanup tasks after drag operation has completed.
        /// </summary>
        protected override void OnDragComplete()
        {
            // Only stops an active timer; the helper itself is kept and reused by the next drag.
            if (_AutoScrollHelper != null && _AutoScrollHelper.IsScrolling)
                _AutoScrollHelper.Stop();
            base.OnDragComplete();
        }

        /// <summary>
        /// Overriden.  Indicates if the drop data can be dropped.
        /// </summary>
        /// <param name="mousePosition"></param>
        /// <returns></returns>
        protected internal override bool CanDrop(Point mousePosition)
        {
            var host = Grid.ItemsHost;

            // Tests to see if the mouse lies outside the vertical boundaries of the ItemsHost element.
            if (host != null)
            {
                // The position arrives in grid coordinates and must be moved into the items host's
                // space before comparing with its height, so drops over headers or below the rows
                // are refused.
                var pt = Grid.TranslatePoint(mousePosition, host);
                if (pt.Y < 0 || pt.Y > host.ActualHeight)
                    return false;
            }

            var items = Grid.Items;

            // If the drop data is a list, verify that the data type of each non-null item within the list
            // matches what the destination collection is expecting.
            if (Data.GetType().IsEnumerable())
            {
                // Every non-null element must fit the destination element type; one mismatch
                // rejects the whole drop, and an empty list is accepted.
                foreach (var x in (IEnumerable)Data)
                {
                    if (x != null && !CanDestinationAcceptData(items, x))
                        return false;
                }
            }

            // Otherwise, verify that the destination collection can accept the type of the data.
            else
            {
                if (!CanDestinationAcceptData(items, Data))
                    return false;
            }

            // When there are no rows to test against, type compatibility alone decides.
            return true;
        }

        /// <summary>
        /// Overriden.  Handles the actual drop.
        /// </summary>
        /// <param name="mousePosition"></param>
        protected override void DoDrop(Point mousePosition)
        {
            // A drop back onto the grid the drag started from is a reorder, so items are moved
            // instead of inserted again.
            var dragMove = DropTarget == ActiveDragHandler.DragSource;
            IList<object> list;
            var dataIsList = Data.GetType().IsEnumerable();

            if (dataIsList)
            {
                // The enumerable data is copied into a list of objects, whatever its element type.
                list = ((IEnumerable)Data).Cast<object>().ToList();

                // We don't want to bother with the code in this method if there is no data.
                if (list.Count == 0)
                    return;
            }
            else
            {
                list = new List<object> { Data };
            }

            
            var dropData = GetDropData(mousePosition);            
            var items = Grid.Items;
            int insertAt = 0;

            if (dropData.ReferenceRow != null)
            {
                // Without a reference row insertAt stays 0, so drops on an empty grid go to the
                // start.
                insertAt = items.IndexOf(dropData.ReferenceRow.Item);

                if (dragMove)
                {
                    // Only the first dragged item's old position is used to adjust the target for
                    // the whole group.
                    var previousIndex = items.IndexOf(list[0]);

                    // Example: moving index 2 to before row 5 gives 4, because removing index 2
                    // shifts row 5 down to 4; moving index 6 to after row 3 gives 4.
                    if (previousIndex < insertAt && dropData.InsertMode == InsertionAdornerMode.InsertBefore)
                        --insertAt;
                    else if (previousIndex > insertAt && dropData.InsertMode == InsertionAdornerMode.InsertAfter)
                        ++insertAt;
                }
                else if (dropData.InsertMode == InsertionAdornerMode.InsertAfter)
                    ++insertAt;
            }

            if (dragMove)
            {
                // If moving an item to a later position, we need to take into account that after the item is removed, all subsequent
                // items will shift back one.
                var shift = items.IndexOf(list[0]) > insertAt;

                foreach (object o in list)
                {
                    // Moving toward the front needs insertAt to grow so the items keep their
                    // order; moving toward the back places each one at the same index, which the
                    // earlier items vacated.
                    items.Move(o, insertAt);

                    if (shift)
                        ++insertAt;
                }
            }
            else
            {
                // When moving item from another data source, we simply insert in the drop data collection.
                foreach (object o in list)
                    items.Insert(insertAt++, o);
            }
        }

        /// <summary>
        /// Overridden. Handles DataGrid drag and drop scrolling.
        /// </summary>
        /// <param name="mousePosition"></param>
        /// <returns></returns>
        protected override bool DoScroll(Point mousePosition)
        {
            var scrollHost = Grid.ScrollViewer;

            if (scrollHost == null)
                return false;

            // Created lazily on first scroll and bound to the ScrollViewer of that moment; a later
            // template change is not picked up.
            if (_AutoScrollHelper == null)
                _AutoScrollHelper = new AutoScrollHelper(Grid.ScrollViewer, Orientation.Vertical);

            var dropData = GetDropData(mousePosition);
            // The reference row's height is used as the edge buffer, so scrolling starts within
            // one row of the edge; with no row the buffer is 0.
            double height = dropData.ReferenceRow != null ? dropData.ReferenceRow.StackingHeight : 0d;
            var pt = Grid.TranslatePoint(mousePosition, Grid.ScrollViewer);
            _IsScrolling = _AutoScrollHelper.DoScroll(pt, height );

            return _IsScrolling;
        }

        /// <summary>
        /// Override to provide custom drag adorner.
        /// </summary>
        /// <returns></returns>
        protected override IDragDropAdorner CreateAdorner()
        {
            var adorner = base.CreateAdorner();

            // A null base adorner means no custom adorner was supplied, so the default horizontal
            // insertion line is used.
            if (adorner == null)
                adorner = new InsertionAdorner(DropTarget, Orientation.Vertical);

            return adorner;
        }

        /// <summary>
        /// Overridden.  Updates the drawing position of the drop adorner objet.
        /// </summary>
        /// <param name="mousePosition"></param>
        protected override void UpdateAdorner(Point mousePosition)
        {
            var dropData = GetDropData(mousePosition);

            if (dropData.ReferenceRow == null)
            {
                RemoveAdorner();
                return;
            }

            // The marker hides when its position leaves the items host, such as a row scrolled
            // partly out of view.
            var pt = Grid.TranslatePoint(dropData.AdornerPosition, Grid.ItemsHost);

            // Verify that the drop indicator is actually within the visual bounds of the grid.  If not,
            // remove the adorner.
            if (pt.Y > Grid.ItemsHost.ActualHeight)
            {
                RemoveAdorner();
                return;
            }

            if (pt.Y < 0)
            {
                RemoveAdorner();
                return;
            }

            SetAdornerDimensions(dropData);
        }
        #endregion
        #region DropData Retrieval

        /// <summary>
        /// Gets the current drop data.
        /// </summary>
        /// <param name="mousePosition">Current mouse position.</param>
        /// <returns>Drop data.</returns>
        protected DropData GetDropData(Point mousePosition)
        {
            // Make sure we're not calculating multiple times for the same position.
            if (_CurrentDropData != null && _CurrentDropData.MousePosition == mousePosition && !_IsScrolling)
                return _CurrentDropData;

            // The cache only matches on an exact point, so any mouse move recalculates.
            _CurrentDropData = CalculateDropData(mousePosition);
            return _CurrentDropData;
        }
        #endregion
        #region Private Methods

        /// <summary>
        /// Determines if a destination collection can accept the type of the data.
        /// </summary>
        /// <param name="destinationCollection">Destination collection of the drag operation.</param>
        /// <param name="data">Source data.</param>
        /// <returns>Indicates if the data can be accepted by the destination collection.</returns>
        private static bool CanDestinationAcceptData(ItemsCollection destinationCollection, object data)
        {
            // The test looks at the type of the underlying source collection, not the view; a
            // source that is not a list refuses every drop.
            var destinationType = destinationCollection.SourceCollection.GetType();

            // Only want to work with lists
            if (!destinationType.IsList())
                return false;

            // Get the type contained in the destination list
            var destinationContained = destinationType.GetCollectionMemberType();
            
            // If the drop data instance is the same type as the destination list (or is dervied from it), 
            // we can drop the data.
            return destinationContained.IsInstanceOfType(data);
        }

        /// <summary>
        /// Calculates the drop data for the given mouse position.
        /// </summary>
        /// <param name="mousePosition"></param>
        /// <returns></returns>
        private DropData CalculateDropData(Point mousePosition)
        {
            var grid = Grid;
            // The hit test may land on padding or empty space below the rows and return null.
            var dropData = new DropData { MousePosition = mousePosition, ReferenceRow = grid.HitTestForOne<AdvGridRow>(mousePosition) };

            // If the mouse is past the last row, or the reference row is the last row in the list, set drop position
            // to after the last row.  This is done because the drop position would then depende upon the height of
            // the row, if were not done this way.
            if (dropData.ReferenceRow == null && grid.Items.Count > 0)
            {
                dropData.IsPastLastRow = true;
                // Pointing at the last row makes drops below all rows append at the end, since the
                // lower-half rule below then always picks InsertAfter.
                dropData.ReferenceRow = (AdvGridRow)grid.ContainerFromIndex(grid.Items.Count - 1, false);
            }

            // Calculate the horizontal and vertical position to place the indicator.
            var pt = new Point(0, 0);
            if (dropData.ReferenceRow != null)
            {
                pt = dropData.ReferenceRow.TranslatePoint(new Point(), grid);

                // If the mouse is within the top half of the row, drop position is before the row.
                if (mousePosition.Y < pt.Y + dropData.ReferenceRow.StackingHeight / 2)
                {
                    dropData.InsertMode = InsertionAdornerMode.InsertBefore;
                }
                // Otherwise, it will be dropped after the row.
                else
                {
                    dropData.InsertMode = InsertionAdornerMode.InsertAfter;
                    pt.Y += dropData.ReferenceRow.StackingHeight;
                }
            }

            // With no rows at all the marker position stays at the grid origin.
            dropData.AdornerPosition = pt;
            return dropData;
        }

        /// <summary>
        /// Sets the dimensions of the insertion point icon.
        /// </summary>
        private void SetAdornerDimensions(DropData dropData)
        {
            // A custom adorner from the base class only gets positioned; mode, width and line caps
            // apply to InsertionAdorner alone.
            var adorner = DropAdorner as InsertionAdorner;

            // If the adorner is not an InsertionAdorner, set simply position and leave it at that.
            // Note:  This happens most often when a custom adorner is created for this purpose.
            if (adorner == null)
            {
                if (DropAdorner != null)
                    DropAdorner.SetPosition(dropData.AdornerPosition);
                return;
            }

            adorner.Mode = dropData.InsertMode;
            adorner.LineCapPosition = InsertionAdornerLineCapPosition.Both;
            // Uses the visible viewport width so the line spans what can be seen, not the full
            // scrolled width; the row width is used only when there is no ScrollViewer.
            var adornerWidth = dropData.ReferenceRow.ParentGrid.ScrollViewer != null ? dropData.ReferenceRow.ParentGrid.ScrollViewer.ViewportWidth : dropData.ReferenceRow.Width;
            // The row header is outside the viewport width, so its width is added for the line to
            // cover it too.
            if (dropData.ReferenceRow.ParentGrid.ShowRowHeaders)
                adornerWidth += dropData.ReferenceRow.ParentGrid.RowHeaderWidth;

            adorner.Width = adornerWidth;
            adorner.SetPosition(dropData.AdornerPosition);
        }
        #endregion
        #region Nested Classes

        /// <summary>
        /// Drop-related information from a specific mouse location.
        /// </summary>
        protected class DropData
        {
            public Point MousePosition;
            public Point AdornerPosition;
            public InsertionAdornerMode InsertMode;
            public AdvGridRow ReferenceRow;
            public bool IsPastLastRow;
        }
        #endregion
    }
}
