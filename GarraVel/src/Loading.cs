/*
 * Draws a ring of fading dots and spins it as a busy indicator, scaled by the Viewbox to whatever
 * size the control is given. The constructor builds a grid in which a PathListBox places the dots
 * along a hidden ellipse and a label sits on top, then creates a DispatcherTimer whose ticks turn
 * that ellipse in 36-degree steps. Start, Stop and changes to IsVisible share the state field to
 * attach or detach the Tick handler. Dependency property callbacks push new text, brush, size,
 * count and speed into the built elements and refresh the field copies that the dot rebuild reads.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Expression.Controls;
using System.Windows.Threading;

namespace GarraVel
{
    /// <summary>
    /// This control arranges fading ellipses along a circular path and rotates them to create a loading indicator.
    /// </summary>

    public class Loading : Viewbox
    {

        #region Members


        /// <summary>
        /// Invisible 200x200 ellipse that is both the path the dots follow and the element whose
        /// rotation spins them.
        /// </summary>
        private Ellipse uxEllipse;

        /// <summary>
        /// Holds the dot ellipses as its items; its layout path spreads them evenly along
        /// uxEllipse.
        /// </summary>
        private PathListBox uxPathListBox;

        /// <summary>
        /// Centred over the dots, starts hidden and shows DisplayText.
        /// </summary>
        private Label uxLoadingText;

        /// <summary>
        /// Links the list box to uxEllipse; OrientToPath turns each dot to follow the curve,
        /// starting at offset 0.
        /// </summary>
        private LayoutPath uxLayoutPath;
        /// <summary>
        /// Field copy that new dots take when ElementCount rebuilds them; the LoadingBrush callback
        /// keeps it current.
        /// </summary>
        private Brush loadingBrush = Brushes.Black;

        /// <summary>
        /// Records whether the Tick handler is attached, so Start, Stop and visibility changes
        /// never add or remove it twice.
        /// </summary>
        private CurrentState state = CurrentState.Stop;

        /// <summary>
        /// Read on each tick, so a change takes effect at the next step without restarting the
        /// timer; defaults to Clockwise.
        /// </summary>
        private RotateDirection direction;

        /// <summary>
        /// Initial field values only seed the first build; the matching dependency properties are
        /// unset until assigned.
        /// </summary>
        private int elementCount = 11;

        private double elementHeight = 20;

        private double elementWidth = 20;

        /// <summary>
        /// Seconds between 36-degree steps; 0.1 gives one full turn per second.
        /// </summary>
        private double rotateSpeed = 0.1;

        /// <summary>
        /// Created by InitializeAnimation at the end of the constructor and started only by Start
        /// or by the control becoming visible.
        /// </summary>
        private DispatcherTimer rotateTimer;
        #endregion

        #region Public Properties
        /// <summary>
        /// Read-only; changes only through Start, Stop or a visibility change.
        /// </summary>
        public CurrentState State
        {
            get
            {
                return state;
            }
        }

        /// <summary>
        /// Plain CLR property, so it cannot be the target of a binding.
        /// </summary>
        public RotateDirection Direction
        {
            get
            {
                return direction;
            }
            set
            {
                direction = value;
            }
        }

        #endregion

        #region DependencyProperty

        /// <summary>
        /// Shows or hides the label through its callback.
        /// </summary>
        public bool IsTextVisible
        {
            get
            {
                return (bool)this.GetValue(isTextVisibleProperty);
            }
            set
            {
                this.SetValue(isTextVisibleProperty, value);
            }
        }

        /// <summary>
        /// Each change clears and rebuilds every dot.
        /// </summary>
        public int ElementCount
        {
            get
            {
                return (int)this.GetValue(elementCountProperty);
            }
            set
            {
                this.SetValue(elementCountProperty, value);
            }
        }

        /// <summary>
        /// Seconds per 36-degree step; a change restarts the timer.
        /// </summary>
        public double RotateSpeed
        {
            get
            {
                return (double)this.GetValue(rotateSpeedProperty);
            }
            set
            {
                this.SetValue(rotateSpeedProperty, value);
            }
        }

        public string DisplayText
        {
            get
            {
                return (string)this.GetValue(displayTextProperty);
            }
            set
            {
                this.SetValue(displayTextProperty, value);
            }
        }

        public Brush LoadingBrush
        {
            get
            {
                return (Brush)this.GetValue(loadingBrushProperty);
            }
            set
            {
                this.SetValue(loadingBrushProperty, value);
            }
        }

        public double ElementHeight
        {
            get
            {
                return (double)this.GetValue(elementHeightProperty);
            }
            set
            {
                this.SetValue(elementHeightProperty, value);
                // Field copy is read when ElementCount rebuilds the dots.
                elementHeight = value;
            }
        }

        public double ElementWidth
        {
            get
            {
                return (double)this.GetValue(elementWidthProperty);
            }
            set
            {
                this.SetValue(elementWidthProperty, value);
                elementWidth = value;
            }
        }

        /// <summary>
        /// Start means the Tick handler is attached and the timer is running.
        /// </summary>
        public enum CurrentState
        {
            Start, Stop
        }

        public enum RotateDirection
        {
            Clockwise,
            CounterClockwise
        }


        /// <summary>
        /// No default values are given, so the defaults are 0, null and false, and a callback runs
        /// only when a value differs from the current one; for example, assigning ElementCount = 0
        /// at first raises no callback and the 11 seed dots remain.
        /// </summary>
        public static readonly DependencyProperty elementCountProperty = DependencyProperty.Register("ElementCount", typeof(int), typeof(Loading), new PropertyMetadata(new PropertyChangedCallback(Loading.ElementCountPropertyChangeCallback)));

        public static readonly DependencyProperty rotateSpeedProperty = DependencyProperty.Register("RotateSpeed", typeof(double), typeof(Loading), new PropertyMetadata(new PropertyChangedCallback(Loading.RotateSpeedPropertyChangeCallback)));

        public static readonly DependencyProperty displayTextProperty = DependencyProperty.Register("DisplayText", typeof(string), typeof(Loading), new PropertyMetadata(new PropertyChangedCallback(Loading.DisplayTextPropertyChangeCallback)));

        public static readonly DependencyProperty loadingBrushProperty = DependencyProperty.Register("LoadingBrush", typeof(System.Windows.Media.Brush), typeof(Loading), new PropertyMetadata(new PropertyChangedCallback(Loading.LoadingBrushPropertyChangeCallback)));

        public static readonly DependencyProperty elementWidthProperty = DependencyProperty.Register("ElementWidth", typeof(double), typeof(Loading), new PropertyMetadata(new PropertyChangedCallback(Loading.ElementWidthPropertyChangeCallback)));

        public static readonly DependencyProperty elementHeightProperty = DependencyProperty.Register("ElementHeight", typeof(double), typeof(Loading), new PropertyMetadata(new PropertyChangedCallback(Loading.ElementHeightPropertyChangeCallback)));

        public static readonly DependencyProperty isTextVisibleProperty = DependencyProperty.Register("IsTextVisible", typeof(bool), typeof(Loading), new PropertyMetadata(new PropertyChangedCallback(Loading.IsTextVisiblePropertyChangeCallback)));
        #endregion

        #region DependencyProperty Change Callback

        /// <summary>
        /// Turns uxEllipse one step per tick; clockwise the angle runs 0, 36, ..., 324, then 360 %
        /// 360 = 0. The cast relies on InitializeComponent having set a RotateTransform.
        /// </summary>
        private void rotateTimer_Tick(object sender, EventArgs e)
        {
            RotateTransform renderTransform = this.uxEllipse.RenderTransform as RotateTransform;
            // Works on the absolute angle so both directions step by the same 36 degrees, for
            // example -324 becomes 0 and then 36, stored as -36 counterclockwise.
            renderTransform.Angle = (Math.Abs(renderTransform.Angle) + 36.0) % 360.0;
            if (this.direction == RotateDirection.CounterClockwise)
            {
                renderTransform.Angle = -renderTransform.Angle;
            }
            // Forces the new angle to render right away, even when the UI thread has other work
            // queued.
            UIRefresh.Refresh(this);
        }
        private void LoadingIndicator_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Tied to IsVisible so a shown indicator spins and one that is hidden, under a hidden
            // parent or out of the visual tree stops its timer; the state check keeps the Tick
            // handler from being attached twice.
            if (this.IsVisible)
            {
                if (this.state == CurrentState.Stop)
                {
                    this.rotateTimer.Tick += new EventHandler(this.rotateTimer_Tick);
                    this.rotateTimer.Start();
                    this.state = CurrentState.Start;
                    return;
                }
            }
            else if (this.state == CurrentState.Start)
            {
                // Removing through a new delegate instance works because delegates that wrap the
                // same method and target are equal.
                this.rotateTimer.Tick -= new EventHandler(this.rotateTimer_Tick);
                this.rotateTimer.Stop();
                this.state = CurrentState.Stop;
            }
        }
        #endregion

        #region Functions
        /// <summary>
        /// The visuals must exist before the timer and the visibility handler use uxEllipse.
        /// </summary>
        public Loading()
        {
            this.InitializeComponent();
            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(this.LoadingIndicator_IsVisibleChanged);
            this.InitializeAnimation();
        }

        /// <summary>
        /// Starting a hidden control runs the timer anyway; if it later becomes visible, the state
        /// is already Start, so nothing is attached again.
        /// </summary>
        public void Start()
        {
            // The state guard keeps the Tick handler attached only once, so the spinner never
            // moves faster than the set interval.
            if (this.state == CurrentState.Stop)
            {
                this.rotateTimer.Tick += new EventHandler(this.rotateTimer_Tick);
                this.rotateTimer.Start();
                this.state = CurrentState.Start;
            }
            else
            {
                // Only writes a message; calling Start twice neither throws nor changes anything.
                Console.WriteLine("Loading is already started");
            }
        }

        /// <summary>
        /// Detaches the handler before stopping, so a stray pending tick cannot rotate the ellipse.
        /// </summary>
        public void Stop()
        {
            if (this.state == CurrentState.Start)
            {
                this.rotateTimer.Tick -= new EventHandler(this.rotateTimer_Tick);
                this.rotateTimer.Stop();
                this.state = CurrentState.Stop;
            }
            else
            {
                Console.WriteLine("Loading is already stopped");
            }
        }

        /// <summary>
        /// Copies the new text into the label; null clears it.
        /// </summary>
        private static void DisplayTextPropertyChangeCallback(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            Loading ld = source as Loading;
            ld.uxLoadingText.Content = ld.DisplayText;
        }
        private static void RotateSpeedPropertyChangeCallback(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            Loading ld = source as Loading;
            // Restarts the timer even when the spinner is stopped, but with no Tick handler
            // attached nothing rotates.
            ld.rotateTimer.Stop();
            // Example: RotateSpeed 0.05 gives 50 ms per step, so ten steps make a full turn in
            // half a second.
            ld.rotateTimer.Interval = System.TimeSpan.FromSeconds(ld.RotateSpeed);
            ld.rotateTimer.Start();
        }
        /// <summary>
        /// Updates the field before recolouring, so dots built later match the current dots.
        /// </summary>
        private static void LoadingBrushPropertyChangeCallback(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            Loading ld = source as Loading;
            ld.loadingBrush = ld.LoadingBrush;
            for (int i = 0; i < ld.uxPathListBox.Items.Count; i++)
            {
                Ellipse ellipse = ld.uxPathListBox.Items[i] as Ellipse;

                ellipse.Fill = ld.LoadingBrush;
            }
        }

        /// <summary>
        /// Same pattern as the brush callback: refresh the field, then resize every existing dot.
        /// </summary>
        private static void ElementWidthPropertyChangeCallback(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            Loading ld = source as Loading;
            ld.elementWidth = ld.ElementWidth;
            for (int i = 0; i < ld.uxPathListBox.Items.Count; i++)
            {
                Ellipse ellipse = ld.uxPathListBox.Items[i] as Ellipse;

                ellipse.Width = ld.ElementWidth;
            }
        }

        /// <summary>
        /// Same as the width callback, but for height.
        /// </summary>
        private static void ElementHeightPropertyChangeCallback(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            Loading ld = source as Loading;
            ld.elementHeight = ld.ElementHeight;
            for (int i = 0; i < ld.uxPathListBox.Items.Count; i++)
            {
                FrameworkElement ellipse = ld.uxPathListBox.Items[i] as System.Windows.FrameworkElement;

                ellipse.Height = ld.ElementHeight;
            }
        }

        private static void ElementCountPropertyChangeCallback(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            Loading ld = source as Loading;

            // Rebuilds the dots from scratch; the new dots use the field values for brush and
            // size, which the brush and size callbacks keep equal to the dependency properties.
            ld.uxPathListBox.Items.Clear();

            // With no focus visual, keyboard focus draws no outline around the dots.
            ld.uxPathListBox.FocusVisualStyle = null;

            // Items fall back to the default container style.
            ld.uxPathListBox.ItemContainerStyleSelector = null;

            double fadePercent = 1;
            // A count of 0 or less runs the loop zero times, leaving the ring empty.
            for (int i = 0; i < ld.ElementCount; i++)
            {
                Ellipse ellipse = new Ellipse();
                ellipse.Height = ld.elementHeight;
                ellipse.Width = ld.elementWidth;
                ellipse.Stroke = Brushes.Transparent;
                ellipse.Fill = ld.loadingBrush;
                // Opacity fades linearly from 1 for the first dot to 1/n for the last; with 11
                // dots the last is about 0.09. A count of 0 creates no dots.
                ellipse.Opacity = fadePercent - fadePercent * ((double)i / ld.ElementCount);
                ld.uxPathListBox.Items.Add(ellipse);
            }
        }

        /// <summary>
        /// Hidden, unlike Collapsed, keeps the label's space in the grid layout.
        /// </summary>
        private static void IsTextVisiblePropertyChangeCallback(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            Loading ptrLoading = source as Loading;
            if (ptrLoading.IsTextVisible)
                ptrLoading.uxLoadingText.Visibility = Visibility.Visible;
            else
                ptrLoading.uxLoadingText.Visibility = Visibility.Hidden;
        }
        #endregion

        #region Components and Animations
        /// <summary>
        /// Builds the visual tree: list box first, then the transparent ellipse, then the label, so
        /// the label draws on top. The ellipse has no fill and a transparent stroke, so it stays
        /// invisible but still has a 200x200 layout size for the path. The seed loop uses the same
        /// fade formula as the ElementCount callback, but with the field defaults: eleven black
        /// 20x20 dots.
        /// </summary>
        private void InitializeComponent()
        {
            this.uxEllipse = new Ellipse();
            this.uxEllipse.Width = 200;
            this.uxEllipse.Height = 200;
            this.uxEllipse.Stroke = Brushes.Transparent;
            this.uxEllipse.VerticalAlignment = VerticalAlignment.Center;
            this.uxEllipse.HorizontalAlignment = HorizontalAlignment.Center;
            this.uxPathListBox = new PathListBox();
            this.uxLayoutPath = new LayoutPath();
            this.uxLayoutPath.SourceElement = uxEllipse;
            this.uxLayoutPath.Orientation = Microsoft.Expression.Controls.Orientation.OrientToPath;
            this.uxLayoutPath.Distribution = Microsoft.Expression.Controls.Distribution.Padded;
            this.uxLayoutPath.Start = 0;
            this.uxPathListBox.LayoutPaths.Add(this.uxLayoutPath);
            this.uxEllipse.RenderTransformOrigin = new Point(0.5, 0.5);
            RotateTransform rotationTransformation = new RotateTransform();
            rotationTransformation.Angle = 0;
            this.uxEllipse.RenderTransform = rotationTransformation;
            double fadePercent = 1;
            for (int i = 0; i < this.elementCount; i++)
            {
                Ellipse ellipse = new Ellipse();
                ellipse.Height = this.elementHeight;
                ellipse.Width = this.elementWidth;
                ellipse.Stroke = Brushes.Transparent;
                ellipse.Fill = this.loadingBrush;
                ellipse.Opacity = fadePercent - fadePercent * ((double)i / this.elementCount);

                uxPathListBox.Items.Add(ellipse);
            }
            this.uxLoadingText = new Label();
            this.uxLoadingText.VerticalAlignment = VerticalAlignment.Center;
            this.uxLoadingText.HorizontalAlignment = HorizontalAlignment.Center;
            this.uxLoadingText.Visibility = Visibility.Hidden;
            Grid viewGrid = new Grid();
            viewGrid.Children.Add(this.uxPathListBox);
            viewGrid.Children.Add(this.uxEllipse);
            viewGrid.Children.Add(this.uxLoadingText);
            viewGrid.Background = Brushes.Transparent;
            this.Child = viewGrid;
        }

        private void InitializeAnimation()
        {
            // ApplicationIdle priority lets rotation ticks yield to other UI work, so the spinner
            // slows while the UI thread is busy.
            this.rotateTimer = new DispatcherTimer(DispatcherPriority.ApplicationIdle, this.Dispatcher);
            // The default field value of 0.1 gives 100 ms per tick; the timer is not started here.
            this.rotateTimer.Interval = System.TimeSpan.FromSeconds(this.rotateSpeed);
        }
        #endregion
    }
}
