using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace BelraNor.Shell.Controls
{
    /// <summary>
    /// Adorner that supplies a dark semi-transparent overlay for blocking dialogs.
    /// </summary>
    public class DarkenAdorner : Adorner
    {
        /// <summary>
        /// Brush used to paint the overlay.
        /// </summary>
        public Brush DarkenBrush { get; set; }

        /// <summary>
        /// Constructor for DarkenAdorner(UIElement)
        /// </summary>
        /// <param name="adornedElement">The target element that will be decorated.</param>
        public DarkenAdorner(UIElement adornedElement) : base(adornedElement)
        {
            // Black at alpha 100 of 255 covers roughly 39% opacity, so the window stays visible
            // but dimmed behind the dialog.
            Brush brush = new SolidColorBrush(new Color() { R = 0, G = 0, B = 0, A = 100 });
            // A frozen brush can be shared across threads.
            brush.Freeze(); //make it a frozen/sealed object that cannot be modified to save on resources
            DarkenBrush = brush;
        }

        /// <summary>
        /// Custom implementation of OnRender. 
        /// </summary>
        /// <param name="drawingContext">Drawing context provided by base class Adorner implementation.</param>
        protected override void OnRender(DrawingContext drawingContext)
        {
            // The rectangle takes the adorned element's current RenderSize, so the overlay covers
            // its whole area; a null pen means no border is drawn around it.
            drawingContext.DrawRectangle(DarkenBrush, null, new Rect(0.0, 0.0, AdornedElement.RenderSize.Width, AdornedElement.RenderSize.Height));
        }
    }
}
