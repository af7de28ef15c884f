using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Adorner that shows an element's <see cref="Validation.ErrorTemplateProperty">error template</see>
    /// while the element has validation errors. Unlike the framework's own error adorner it is
    /// clipped like the adorned element, so the error template of a cell scrolled under pinned
    /// columns or out of the viewport is cut off with the cell.
    /// </summary>
    [DesignTimeVisible(false)]
    public class ValidationErrorAdorner : Adorner
    {
        #region Private Fields

        /// <summary>
        /// Holds the element's error template, which the class registration takes over from
        /// <see cref="Validation.ErrorTemplateProperty"/> so the framework shows no adorner of its own.
        /// </summary>
        private static readonly DependencyProperty ClassErrorTemplateProperty =
            DependencyProperty.RegisterAttached("ClassErrorTemplate", typeof(ControlTemplate), typeof(ValidationErrorAdorner),
                new PropertyMetadata(null, (s, e) => Refresh(s as UIElement)));

        /// <summary>
        /// Bound to the element's own Validation.HasError, so the adorner follows it.
        /// </summary>
        private static readonly DependencyProperty HasErrorProperty =
            DependencyProperty.RegisterAttached("HasError", typeof(bool), typeof(ValidationErrorAdorner),
                new PropertyMetadata(false, (s, e) => Refresh(s as UIElement)));

        /// <summary>
        /// The adorner currently shown for the element.
        /// </summary>
        private static readonly DependencyProperty AdornerProperty =
            DependencyProperty.RegisterAttached("Adorner", typeof(ValidationErrorAdorner), typeof(ValidationErrorAdorner),
                new PropertyMetadata(null));

        /// <summary>
        /// Remembers per template whether it holds an AdornedElementPlaceholder.
        /// </summary>
        private static readonly ConditionalWeakTable<ControlTemplate, object> _PlaceholderTemplates = new ConditionalWeakTable<ControlTemplate, object>();

        private readonly Control _Child;
        #endregion

        #region Constructor

        /// <summary>
        /// Creates an adorner that shows the error template of the adorned element, with the
        /// element's validation errors as its data context.
        /// </summary>
        /// <param name="adornedElement">The element that has the validation errors.</param>
        public ValidationErrorAdorner(UIElement adornedElement)
            : base(adornedElement)
        {
            IsClipEnabled = true;
            _Child = new Control
            {
                Focusable = false,
                Template = (ControlTemplate)adornedElement.GetValue(ClassErrorTemplateProperty) ?? Validation.GetErrorTemplate(adornedElement),
                DataContext = Validation.GetErrors(adornedElement)
            };
            AddVisualChild(_Child);
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Makes every element of the type show its validation error template through a
        /// <see cref="ValidationErrorAdorner"/> instead of the framework's error adorner. Templates
        /// that contain an <see cref="AdornedElementPlaceholder"/> stay with the framework's adorner.
        /// </summary>
        /// <param name="type">A type derived from <see cref="FrameworkElement"/>.</param>
        public static void RegisterClassErrorAdorner(Type type)
        {
            // The template the element is given is kept aside and the effective value becomes
            // null, which keeps the framework from adding its own unclipped adorner.
            Validation.ErrorTemplateProperty.OverrideMetadata(type, new FrameworkPropertyMetadata(
                Validation.ErrorTemplateProperty.GetMetadata(type).DefaultValue,
                (s, e) => EnsureTracking(s as FrameworkElement),
                (d, baseValue) =>
                {
                    // A template built around an AdornedElementPlaceholder only works inside the
                    // framework's own adorner, so it is left to the framework.
                    var template = baseValue as ControlTemplate;
                    if (template != null && HasAdornedElementPlaceholder(template))
                    {
                        d.ClearValue(ClassErrorTemplateProperty);
                        return baseValue;
                    }
                    d.SetValue(ClassErrorTemplateProperty, baseValue);
                    return null;
                }));

            EventManager.RegisterClassHandler(type, FrameworkElement.LoadedEvent, new RoutedEventHandler((s, e) =>
            {
                var element = s as FrameworkElement;
                if (element == null || e.OriginalSource != element)
                    return;
                EnsureTracking(element);
                Refresh(element);
            }));

            EventManager.RegisterClassHandler(type, FrameworkElement.UnloadedEvent, new RoutedEventHandler((s, e) =>
            {
                var element = s as UIElement;
                if (element != null && e.OriginalSource == element)
                    RemoveAdorner(element);
            }));
        }
        #endregion

        #region Overrides

        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        protected override Visual GetVisualChild(int index)
        {
            if (index != 0)
                throw new ArgumentOutOfRangeException(nameof(index));
            return _Child;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            // The error template covers the adorned element exactly.
            var size = AdornedElement.RenderSize;
            _Child.Measure(size);
            return size;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _Child.Arrange(new Rect(AdornedElement.RenderSize));
            return finalSize;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Binds the private HasError property to the element's Validation.HasError once, and
        /// applies the class coercion to a default-valued error template.
        /// </summary>
        private static void EnsureTracking(FrameworkElement element)
        {
            if (element == null || BindingOperations.IsDataBound(element, HasErrorProperty))
                return;

            BindingOperations.SetBinding(element, HasErrorProperty, new Binding
            {
                Path = new PropertyPath(Validation.HasErrorProperty),
                RelativeSource = RelativeSource.Self,
                Mode = BindingMode.OneWay
            });
            element.CoerceValue(Validation.ErrorTemplateProperty);
        }

        /// <summary>
        /// Shows the adorner while the element has errors and a template, and removes it otherwise.
        /// </summary>
        private static void Refresh(UIElement element)
        {
            if (element == null)
                return;

            var template = (ControlTemplate)element.GetValue(ClassErrorTemplateProperty);
            var adorner = (ValidationErrorAdorner)element.GetValue(AdornerProperty);
            bool show = template != null && Validation.GetHasError(element);

            if (!show)
            {
                RemoveAdorner(element);
                return;
            }

            if (adorner != null)
            {
                adorner._Child.Template = template;
                return;
            }

            // Without an adorner layer, for example before the element is loaded, the Loaded
            // handler tries again.
            var layer = AdornerLayer.GetAdornerLayer(element);
            if (layer == null)
                return;

            adorner = new ValidationErrorAdorner(element);
            layer.Add(adorner);
            element.SetValue(AdornerProperty, adorner);
        }

        private static bool HasAdornedElementPlaceholder(ControlTemplate template)
        {
            return (bool)_PlaceholderTemplates.GetValue(template, t => ContainsPlaceholder(t.LoadContent()));
        }

        private static bool ContainsPlaceholder(object element)
        {
            if (element is AdornedElementPlaceholder)
                return true;
            var dependencyObject = element as DependencyObject;
            if (dependencyObject == null)
                return false;
            foreach (var child in LogicalTreeHelper.GetChildren(dependencyObject))
            {
                if (ContainsPlaceholder(child))
                    return true;
            }
            return false;
        }

        private static void RemoveAdorner(UIElement element)
        {
            var adorner = (ValidationErrorAdorner)element.GetValue(AdornerProperty);
            if (adorner == null)
                return;

            var layer = VisualTreeHelper.GetParent(adorner) as AdornerLayer;
            if (layer != null)
                layer.Remove(adorner);
            element.ClearValue(AdornerProperty);
        }
        #endregion
    }
}
