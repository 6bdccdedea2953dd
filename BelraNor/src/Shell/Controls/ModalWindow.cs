/*
 * Shows a UI element as a dialog centered over an adorned element, in a darkening adorner. Show
 * adds the content as a visual child and attaches the adorner to the element's adorner layer.
 * Close detaches the adorner, clears the children and raises OnFormClose. Measuring lets the
 * content size itself within the constraint while the adorner takes the adorned element's size,
 * and arranging places the content in the middle.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace BelraNor.Shell.Controls
{
    /// <summary>
    /// A darkening adorner that can also show a dialog's content over the adorned element until
    /// it is closed.
    /// </summary>
    public class ModalWindow : DarkenAdorner
    {
        readonly VisualCollection children;
        UIElement content;

        public ModalWindow(UIElement adornedElement) : base(adornedElement)
        {
            children = new VisualCollection(this);
        }

        public event EventHandler OnFormClose;

        public void Show(UIElement content)
        {
            this.content = content;
            children.Add(content);
            // GetAdornerLayer gives null when no adorner layer is above the element, and Add would
            // then throw, so the element must already be in a visual tree that has one.
            AdornerLayer.GetAdornerLayer(AdornedElement).Add(this);
        }

        public void Close()
        {
            AdornerLayer.GetAdornerLayer(AdornedElement).Remove(this);
            children.Clear();
            if (OnFormClose != null)
            {
                OnFormClose(this, EventArgs.Empty);
            }
        }

        protected override int VisualChildrenCount { get { return children.Count; } }

        protected override Visual GetVisualChild(int index)
        {
            return children[index];
        }

        protected override Size MeasureOverride(Size constraint)
        {
            if (content != null)
            {
                content.Measure(constraint);
            }
            // The adorner always takes the adorned element's rendered size, so the darkening
            // covers the whole element whatever size the content has.
            return AdornedElement.RenderSize;
        }

        /// <summary>
        /// The content sits in the middle of the adorned element.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            if (content != null)
            {
                var size = content.DesiredSize;
                // For example, 200x100 content in an 800x600 area is placed at (300, 250). Content
                // larger than the area gets negative offsets and spills past the edges evenly.
                content.Arrange(new Rect(new Point((finalSize.Width - size.Width) / 2, (finalSize.Height - size.Height) / 2), size));
            }
            return finalSize;
        }
    }
}
