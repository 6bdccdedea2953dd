/*
 * Shows a half-transparent watermark over a control as an adorner. A single ContentPresenter is
 * its only visual child. That child is sized to the control's rendered size, offset by the
 * control's margin plus padding, and centred for non-ComboBox items controls. Its visibility
 * follows the adorned element's IsVisible through a binding.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace BelraNor.Shell.Controls
{
    internal class WatermarkAdorner : Adorner
    {
        private readonly ContentPresenter contentPresenter;

        public WatermarkAdorner(UIElement adornedElement, object watermark)
            : base(adornedElement)
        {
            // Hit testing is off so clicks fall through to the control underneath.
            this.IsHitTestVisible = false;

            contentPresenter = new ContentPresenter();
            contentPresenter.Content = watermark;
            contentPresenter.Opacity = 0.5;
            // The offset is margin plus padding on each side, so a left margin of 2 and a left
            // padding of 3 start the watermark 5 units in.
            contentPresenter.Margin = new Thickness(Control.Margin.Left + Control.Padding.Left, Control.Margin.Top + Control.Padding.Top, 0, 0);

            // ComboBox derives from ItemsControl, so it is excluded here and keeps the top-left
            // placement.
            if (Control is ItemsControl && !(Control is ComboBox))
            {
                contentPresenter.VerticalAlignment = VerticalAlignment.Center;
                contentPresenter.HorizontalAlignment = HorizontalAlignment.Center;
            }

            Binding binding = new Binding("IsVisible");
            binding.Source = adornedElement;
            binding.Converter = new BooleanToVisibilityConverter();
            // The binding hides the watermark whenever the adorned control is not visible.
            this.SetBinding(VisibilityProperty, binding);
        }

        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        /// <summary>
        /// The cast requires the adorned element to be a Control; any other UIElement throws an
        /// InvalidCastException here.
        /// </summary>
        private Control Control
        {
            get { return (Control)AdornedElement; }
        }

        /// <summary>
        /// The index is ignored because the adorner has exactly one child.
        /// </summary>
        protected override Visual GetVisualChild(int index)
        {
            return contentPresenter;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            // The presenter is measured against the control's rendered size, not against the
            // constraint passed in.
            contentPresenter.Measure(Control.RenderSize);
            return Control.RenderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            contentPresenter.Arrange(new Rect(finalSize));
            return finalSize;
        }
    }
}
