using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace FendaNo.Helper
{
    public class DragAdorner : System.Windows.Documents.Adorner
    {
        private readonly VisualBrush _visualBrush;
        private readonly UIElement _child;
        private readonly TranslateTransform _translateTransform;
        private Point _targetLocation;
        private readonly DispatcherTimer _animationTimer;

        public DragAdorner(UIElement adornedElement, UIElement adornVisual)
            : base(adornedElement)
        {
            _visualBrush = new VisualBrush(adornVisual);

            // Sized from the visual's ActualWidth and ActualHeight, so the element must already be
            // laid out; before that they are zero and the preview is empty.
            Rectangle rect = new Rectangle
            {
                Width = ((FrameworkElement)adornVisual).ActualWidth,
                Height = ((FrameworkElement)adornVisual).ActualHeight,
                Fill = _visualBrush,
                Opacity = 0.85,
                RadiusX = 8,
                RadiusY = 8,
                IsHitTestVisible = false, // Pass mouse events underneath
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = System.Windows.Media.Colors.Black,
                    Direction = 320,
                    ShadowDepth = 5,
                    BlurRadius = 10,
                    Opacity = 0.5
                }
            };
            _child = rect;

            // Initialize magnetic trailing position
            _translateTransform = new TranslateTransform();
            // Motion comes from this transform rather than re-arranging, so moving the preview
            // costs no layout pass.
            _child.RenderTransform = _translateTransform;

            // A 10 ms interval gives roughly a hundred easing steps a second; the timer stops when
            // the adorner is unloaded and starts again when it is loaded.
            _animationTimer = new DispatcherTimer
            {
                Interval = System.TimeSpan.FromMilliseconds(10)
            };
            _animationTimer.Tick += AnimationTimer_Tick;
            _animationTimer.Start();
            Loaded += (s, e) => _animationTimer.Start();
            Unloaded += (s, e) => _animationTimer.Stop();

            IsHitTestVisible = false;
            AddVisualChild(_child);
        }

        public void SetPosition(Point point)
        {
            // Only records the goal; the timer moves the preview toward it.
            _targetLocation = point;
        }

        private void AnimationTimer_Tick(object sender, System.EventArgs e)
        {
            // Calculate how far behind the cursor the widget lags.
            // Smooth factor 0.15 creates a nice fluid magnetic stretch.
            double dx = _targetLocation.X - _translateTransform.X;
            double dy = _targetLocation.Y - _translateTransform.Y;

            // Each tick closes 15% of the remaining gap, e.g. a 100 px gap becomes 85, then 72.25,
            // approaching but never exactly reaching the cursor.
            _translateTransform.X += dx * 0.15;
            _translateTransform.Y += dy * 0.15;
        }

        /// <summary>
        /// One child, always the rectangle, so GetVisualChild ignores the index.
        /// </summary>
        protected override int VisualChildrenCount { get { return 1; } }

        protected override Visual GetVisualChild(int index)
        {
            return _child;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            // The child is measured here, so this reports the child's measured size.
            _child.Measure(constraint);
            return _child.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _child.Arrange(new Rect(new Point(0, 0), finalSize));
            return finalSize;
        }
    }
}
