using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Media3D = System.Windows.Media.Media3D;

namespace DevComponents.WPF.Controls
{
    public static class VisualTreeExtensions
    {
        /// <summary>
        /// Performs a hit test on a framework element using its coordinate grid, finding all the specified descendent types
        /// </summary>
        /// <typeparam name="T">the type to return</typeparam>
        /// <param name="element">the element on which to perform the hit test</param>
        /// <param name="position">the position on the element's coordinate grid on which to perform the hit test</param>
        /// <param name="condition">an optional predicate that specifies which elements we are looking for</param>
        /// <returns>all matches</returns>
        public static IEnumerable<T> HitTestForAll<T>(this UIElement element, Point position, Predicate<T> condition = null) where T : UIElement
        {
            // A zero margin makes this overload test the exact bounds of each candidate.
            return HitTestForAll<T>(element, position, new Thickness(0), condition);
        }

       

        /// <summary>
        /// Performs a hit test on a framework element using its coordinate grid, finding all the specified descendent types
        /// </summary>
        /// <typeparam name="T">the type to return</typeparam>
        /// <param name="element">the element on which to perform the hit test</param>
        /// <param name="position">the position on the element's coordinate grid on which to perform the hit test</param>
        /// <param name="margin">the margin by which the bounds of each descendent are extended</param>
        /// <param name="condition">an optional predicate that specifies which elements we are looking for</param>
        /// <returns>all matches</returns>
        public static IEnumerable<T> HitTestForAll<T>(this UIElement element, Point position, Thickness margin, Predicate<T> condition = null) where T : UIElement
        {
            // The position is translated into each candidate's coordinates, so transformed or
            // nested descendants are tested correctly; results follow breadth-first order, not
            // z-order.
            return element.GetVisuals<T>(condition).Where(hit => hit.IsPointWithin(element.TranslatePoint(position, hit), margin));
        }

        /// <summary>
        /// Performs a hit test on a framework element using its coordinate grid, finding the first descendent of a specified type
        /// </summary>
        /// <typeparam name="T">the type to return</typeparam>
        /// <param name="element">the element on which to perform the hit test</param>
        /// <param name="position">the position on the element's coordinate grid on which to perform the hit test</param>
        /// <param name="condition">an optional predicate that specifies which elements we are looking for</param>
        /// <returns>the first match or default</returns>
        public static T HitTestForOne<T>(this UIElement element, Point position, Predicate<T> condition = null) where T : UIElement
        {
            // Because GetVisuals is lazy, the search stops at the first hit.
            return element.HitTestForAll(position, condition).FirstOrDefault();
        }

        public static T HitTestForOne<T>(this UIElement element, Point position, Thickness margin,  Predicate<T> condition = null) where T : UIElement
        {
            return element.HitTestForAll(position, margin, condition).FirstOrDefault();
        }

        public static DependencyObject GetVisualRoot(this DependencyObject descendent)
        {
            var last = descendent;
            var current = descendent;
            while ((current = VisualTreeHelper.GetParent(current)) != null) last = current;
            return last;
        }


        public static bool IsVisualDescendentOf(this UIElement element, UIElement visualParent)
        {
            if (element == null)
                return false;
            DependencyObject depObj = VisualTreeHelper.GetParent(element);
            while (depObj != null)
            {
                // Compared by reference; an element is not its own descendant, so passing the
                // element itself returns false.
                if (depObj == visualParent)
                    return true;
                depObj = VisualTreeHelper.GetParent(depObj);
            }
            return false;
        }

        /// <summary>
        /// Walks up the visual and, optionally, the logical tree, finding the first ancestor of a specified type
        /// </summary>
        /// <typeparam name="T">the type to return</typeparam>
        /// <param name="descendent">the element from which to start the search</param>
        /// <param name="condition">an optional predicate that specifies which ancestor we are looking for</param>
        /// <param name="includeLogicals">whether logical parents are used where no visual parent exists</param>
        /// <returns>the first match or default</returns>
        public static T GetVisualParent<T>(this DependencyObject descendent, Func<T, bool> condition = null, bool includeLogicals = true) where T : class
        {
            if (descendent == null) return null;
            var element = descendent.GetParent(includeLogicals);
            while (element != null)
            {
                // The starting object is never tested, only its ancestors.
                var match = element as T;
                if (match != null && (condition == null || condition(match))) return match;
                element = element.GetParent(includeLogicals);
            }
            return null;
        }

        private static DependencyObject GetParent(this DependencyObject element, bool includeLogical)
        {
            DependencyObject parent = null;
            if (element is Visual || element is Media3D.Visual3D) parent = VisualTreeHelper.GetParent(element);
            // The logical parent is used only when no visual parent exists, which lets the walk
            // leave popups and other separate visual trees.
            if (parent == null && includeLogical) parent = LogicalTreeHelper.GetParent(element);
            return parent;
        }

        public static T GetFirstDescendent<T>(this DependencyObject root, Predicate<T> condition = null) where T : class
        {
            return root.GetVisuals(condition).FirstOrDefault();
        }

        /// <summary>
        /// Performs a breadth-first visual tree crawl on the specified visual and returns all matching results
        /// </summary>
        /// <typeparam name="T">the type of result for which to look</typeparam>
        /// <param name="root">the starting point of the query</param>
        /// <param name="condition">an optional predicate that specifies which elements we are looking for</param>
        /// <returns>all matching items</returns>
        public static IEnumerable<T> GetVisuals<T>(this DependencyObject root, Predicate<T> condition = null) where T : class
        {
            //perform the initial visual query
            var currentChildren = GetVisualChildren(root).ToArray();

            //continue looping queries until all objects have been exhausted
            while (currentChildren.Length > 0)
            {
                //return all matches in this pass
                foreach (T hit in currentChildren.OfType<T>().Where(hit => condition == null || condition(hit))) 
                    yield return hit;

                //perform the next visual query
                currentChildren = GetVisualChildren(currentChildren).ToArray();
            }
        }

        /// <summary>
        /// Queries the visual tree to get all the visual children of the specified parent framework element.
        /// </summary>
        /// <param name="parent">the parent whose children are returned</param>
        /// <returns>the visual children of the parent</returns>
        static IEnumerable<DependencyObject> GetVisualChildren(DependencyObject parent)
        {
            // The root itself is never yielded, only its descendants.
            var count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++) yield return VisualTreeHelper.GetChild(parent, i);
        }

        /// <summary>
        /// Queries the visual tree to get all the visual children of the specified parent framework elements.
        /// </summary>
        /// <param name="parents">the parents whose children are returned</param>
        /// <returns>the visual children of all the parents</returns>
        static IEnumerable<DependencyObject> GetVisualChildren(IEnumerable<DependencyObject> parents)
        {
            var initial = Enumerable.Empty<DependencyObject>();
            // Concat chains stay lazy, but the caller materialises each level with ToArray before
            // descending to the next.
            return parents.Aggregate(initial, (current, parent) => current.Concat(GetVisualChildren(parent)));
        }
    }
}
