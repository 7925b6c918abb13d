/*
 * A WPF Grid that shows progress either as a pie arc drawn over a filled ellipse or as a rectangle
 * growing over a background rectangle, with an optional centred percentage label on top. The
 * constructor builds the circle form, and each set of IsBarShape clears the children and builds
 * one form or the other. Progress is driven only by changes to EndValue: its callback runs
 * UpdateProgressProcess, which acts only in the Start state. That method maps EndValue from
 * minimum..maximum onto an arc angle or a bar width and writes the label. When the end is reached
 * it sets Completed and raises LoadingCompleted. Text and hollow settings are mirrored into fields
 * by their callbacks so that a rebuild reuses the last values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace GarraVel
{
    public class ProgressLoading : Grid
    {
        /// <summary>
        /// Its EndAngle carries the progress in degrees, from 0 up to 360. It is created by every
        /// circle build and is not reset when the bar form is built, so callbacks that touch it
        /// still find an instance.
        /// </summary>
        private Microsoft.Expression.Shapes.Arc uxLoadingPie;

        private Ellipse uxBackgroundCircle;

        /// <summary>
        /// The foreground bar. Its Width is the progress, from 0 up to the width of the background
        /// bar.
        /// </summary>
        private Rectangle uxLoadingBar;

        private Rectangle uxBackgroundBar;

        /// <summary>
        /// Only applied to the bar rectangles; set while the circle shape is active, it is kept
        /// for the bar's build.
        /// </summary>
        private double loadingBarHeight;

        private Label uxDisplayPercent;

        /// <summary>
        /// Starts as Stop, so EndValue changes are ignored until Start is called.
        /// </summary>
        private CurrentState state = CurrentState.Stop;

        private double minimum;

        /// <summary>
        /// With minimum 0 and the default 360, EndValue maps 1:1 to degrees in circle mode: 90
        /// gives EndAngle 90 and "25.0%".
        /// </summary>
        private double maximum = 360;

        private double percentRotateAngle;

        /// <summary>
        /// Starts at 1 while the dependency property defaults to 0.0, so the first circle build
        /// uses 1 as arc thickness until HollowEmpty is set.
        /// </summary>
        private double hollowEmpty = 1;

        /// <summary>
        /// These text fields hold values such as 12 and black. The matching dependency properties
        /// start at 0.0 or null, so the getters differ from what the label shows until each
        /// property is set.
        /// </summary>
        private double textFontSize = 12;

        private bool isBarShape;

        private bool isDisplayPercent;

        private FontFamily textFontFamily = new FontFamily("Times New Roman");

        private Brush textForeground = Brushes.Black;

        public event EventHandler LoadingCompleted;

        #region Public Properties

        /// <summary>
        /// Resizes the bars only once they exist. Before the first bar build the value is just
        /// stored and used by that build.
        /// </summary>
        public double LoadingBarHeight
        {
            get
            {
                return loadingBarHeight;
            }
            set
            {
                loadingBarHeight = value;
                if (uxLoadingBar != null)
                {
                    uxLoadingBar.Height = loadingBarHeight;
                    uxBackgroundBar.Height = loadingBarHeight;
                }
            }
        }

        /// <summary>
        /// Any set, even to the same value, clears all children and builds fresh shapes, so the
        /// shown progress drops back to zero. The current EndValue is not reapplied until it
        /// changes again.
        /// </summary>
        public bool IsBarShape
        {
            get
            {
                return isBarShape;
            }
            set
            {
                isBarShape = value;
                if (isBarShape)
                {
                    InitializeBarComponent(); 
                }
                else
                {
                    InitializeCircleComponent();
                }
            }
        }

        /// <summary>
        /// Writes the dependency property first; its callback adds or removes the label. The field
        /// copy is what a bar build checks.
        /// </summary>
        public bool IsDisplayPercent
        {
            get
            {
                return (bool)this.GetValue(isDisplayPercentProperty);
            }
            set
            {
                this.SetValue(isDisplayPercentProperty, value);
                isDisplayPercent = value;
            }
        }

        /// <summary>
        /// Not checked against Maximum; UpdateProgressProcess divides by maximum - minimum.
        /// </summary>
        public double Minimum
        {
            get
            {
                return minimum;
            }
            set
            {
                minimum = value;
            }
        }

        public double Maximum
        {
            get
            {
                return maximum;
            }
            set
            {
                maximum = value;
            }
        }

        /// <summary>
        /// Read-only. It changes through Start, Stop, OnLoadingCompleted, and through an update
        /// whose EndValue is below minimum, which sets Stop.
        /// </summary>
        public CurrentState State
        {
            get
            {
                return state;
            }
        }

        /// <summary>
        /// Setting a different value fires the callback that redraws. As with any dependency
        /// property, re-setting the same value fires nothing.
        /// </summary>
        public double EndValue
        {
            get
            {
                return (double)this.GetValue(endValueProperty);
            }
            set
            {
                this.SetValue(endValueProperty, value);
            }
        }

        /// <summary>
        /// The callback applies the value to the arc's ArcThickness straight away. A circle rebuild
        /// takes the field copy.
        /// </summary>
        public double HollowEmpty
        {
            get
            {
                return (double)this.GetValue(hollowEmptyProperty);
            }
            set
            {
                this.SetValue(hollowEmptyProperty, value);
                hollowEmpty = value;
            }
        }

        public double TextFontSize
        {
            get
            {
                return (double)this.GetValue(textFontSizeProperty);
            }
            set
            {
                textFontSize = value;
                // The field copy is what a rebuild of the label uses; the property's callback keeps
                // it in step when the dependency property is set directly, as markup does.
                this.SetValue(textFontSizeProperty, value);
            }
        }

        /// <summary>
        /// Read at each build for the new shapes. The callback also recolours whichever shapes
        /// exist.
        /// </summary>
        public System.Windows.Media.Brush LoadingBrush
        {
            get
            {
                return (System.Windows.Media.Brush)this.GetValue(loadingBrushProperty);
            }
            set
            {
                this.SetValue(loadingBrushProperty, value);
            }
        }

        public System.Windows.Media.Brush BackgroundBrush
        {
            get
            {
                return (System.Windows.Media.Brush)this.GetValue(backgroundBrushProperty);
            }
            set
            {
                this.SetValue(backgroundBrushProperty, value);
            }
        }

        public System.Windows.Media.Brush TextForeground
        {
            get
            {
                return (System.Windows.Media.Brush)this.GetValue(textForegroundProperty);
            }
            set
            {
                textForeground = value;
                this.SetValue(textForegroundProperty, value);
            }
        }

        public FontFamily TextFontFamily
        {
            get
            {
                return (FontFamily)this.GetValue(textFontFamilyProperty);
            }
            set
            {
                textFontFamily = value;
                this.SetValue(textFontFamilyProperty, value);
            }
        }

        /// <summary>
        /// Rotates the current label about its centre. A circle rebuild creates a new label, and
        /// this angle is not reapplied to it.
        /// </summary>
        public double PercentRotateAngle
        {
            get
            {
                return percentRotateAngle;
            }
            set
            {
                percentRotateAngle = value;
                uxDisplayPercent.RenderTransformOrigin = new Point(0.5, 0.5);
                uxDisplayPercent.RenderTransform = new RotateTransform(percentRotateAngle);
            }
        }

        /// <summary>
        /// Start lets EndValue changes redraw, Stop makes them ignored, and Completed is set once
        /// the arc or bar reaches full.
        /// </summary>
        public enum CurrentState
        {
            Start,
            Stop,
            Completed
        }
        #endregion

        #region Dependency Properties
        /// <summary>
        /// Registered without default values, so the defaults are the type defaults: false, null or
        /// 0.0.
        /// </summary>
        public static readonly DependencyProperty isDisplayPercentProperty = DependencyProperty.Register("IsDisplayPercent", typeof(bool), typeof(GarraVel.ProgressLoading), new PropertyMetadata(new PropertyChangedCallback(ProgressLoading.IsDisplayPercentPropertyChangeCallback)));

        public static readonly DependencyProperty textForegroundProperty = DependencyProperty.Register("TextForeground", typeof(System.Windows.Media.Brush), typeof(GarraVel.ProgressLoading), new PropertyMetadata(new PropertyChangedCallback(ProgressLoading.TextForegroundPropertyChangeCallback)));

        public static readonly DependencyProperty textFontFamilyProperty = DependencyProperty.Register("TextFontFamily", typeof(FontFamily), typeof(GarraVel.ProgressLoading), new PropertyMetadata(new PropertyChangedCallback(ProgressLoading.TextFontFamilyPropertyChangeCallback)));

        public static readonly DependencyProperty textFontSizeProperty = DependencyProperty.Register("TextFontSize", typeof(double), typeof(GarraVel.ProgressLoading), new PropertyMetadata(new PropertyChangedCallback(ProgressLoading.TextFontSizePropertyChangeCallback)));

        public static readonly DependencyProperty hollowEmptyProperty = DependencyProperty.Register("HollowEmpty", typeof(double), typeof(GarraVel.ProgressLoading), new PropertyMetadata(new PropertyChangedCallback(ProgressLoading.HollowEmptyPropertyChangeCallback)));

        public static readonly DependencyProperty endValueProperty = DependencyProperty.Register("EndValue", typeof(double), typeof(GarraVel.ProgressLoading), new PropertyMetadata(new PropertyChangedCallback(ProgressLoading.EndValuePropertyChangeCallback)));

        public static readonly DependencyProperty loadingBrushProperty = DependencyProperty.Register("LoadingBrush", typeof(System.Windows.Media.Brush), typeof(GarraVel.ProgressLoading), new PropertyMetadata(new PropertyChangedCallback(ProgressLoading.LoadingBrushPropertyChangeCallback)));

        public static readonly DependencyProperty backgroundBrushProperty = DependencyProperty.Register("BackgroundBrush", typeof(System.Windows.Media.Brush), typeof(GarraVel.ProgressLoading), new PropertyMetadata(new PropertyChangedCallback(ProgressLoading.BackgroundBrushPropertyChangeCallback)));
        #endregion

        #region DependencyProperty Change Callback
        /// <summary>
        /// Adding the label only when it is absent, and removing it only when present, keeps the
        /// label from being added to the panel twice. Because it is added last, it draws above the
        /// shapes in the shared Grid cell.
        /// </summary>
        private static void IsDisplayPercentPropertyChangeCallback(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            ProgressLoading ptrLoading = source as ProgressLoading;
            ptrLoading.isDisplayPercent = ptrLoading.IsDisplayPercent;
            bool isContained = ptrLoading.Children.Contains(ptrLoading.uxDisplayPercent);
            if (ptrLoading.IsDisplayPercent)
            {
                if (!isContained)
                {
                    ptrLoading.Children.Add(ptrLoading.uxDisplayPercent);
                }
            }
            else
            {
                if (isContained)
                {
                    ptrLoading.Children.Remove(ptrLoading.uxDisplayPercent);
                }
            }
        }

        /// <summary>
        /// Keeps the field in step for the next rebuild and applies the brush to the current label.
        /// The label exists from the constructor on.
        /// </summary>
        private static void TextForegroundPropertyChangeCallback(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            ProgressLoading ptrLoading = source as ProgressLoading;
            ptrLoading.textForeground = ptrLoading.TextForeground;
            ptrLoading.uxDisplayPercent.Foreground = ptrLoading.TextForeground;
        }

        private static void TextFontSizePropertyChangeCallback(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            ProgressLoading ptrLoading = source as ProgressLoading;
            ptrLoading.textFontSize = ptrLoading.TextFontSize;
            ptrLoading.uxDisplayPercent.FontSize = ptrLoading.TextFontSize;
        }

        private static void TextFontFamilyPropertyChangeCallback(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            ProgressLoading ptrLoading = source as ProgressLoading;
            ptrLoading.textFontFamily = ptrLoading.TextFontFamily;
            ptrLoading.uxDisplayPercent.FontFamily = ptrLoading.TextFontFamily;
        }

        /// <summary>
        /// Changes the thickness of the live arc. The field copy is what the next circle build
        /// uses.
        /// </summary>
        private static void HollowEmptyPropertyChangeCallback(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            ProgressLoading ptrLoading = source as ProgressLoading;
            ptrLoading.hollowEmpty = ptrLoading.HollowEmpty;
            ptrLoading.uxLoadingPie.ArcThickness = ptrLoading.HollowEmpty;
        }

        /// <summary>
        /// The only path that moves the progress display.
        /// </summary>
        private static void EndValuePropertyChangeCallback(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            ProgressLoading ptrLoading = source as ProgressLoading;
            ptrLoading.UpdateProgressProcess();
        }
        /// <summary>
        /// Both null checks are needed because one form's shapes do not exist until that form has
        /// first been built.
        /// </summary>
        private static void LoadingBrushPropertyChangeCallback(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            ProgressLoading ptrLoading = source as ProgressLoading;
            if (ptrLoading.uxLoadingPie != null)
            {
                ptrLoading.uxLoadingPie.Fill = ptrLoading.LoadingBrush;
            }
            if (ptrLoading.uxLoadingBar != null)
            {
                ptrLoading.uxLoadingBar.Fill = ptrLoading.LoadingBrush;
            }
        }

        private static void BackgroundBrushPropertyChangeCallback(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            ProgressLoading ptrLoading = source as ProgressLoading;
            if (ptrLoading.uxBackgroundCircle != null)
            {
                ptrLoading.uxBackgroundCircle.Fill = ptrLoading.BackgroundBrush;
            }
            if (ptrLoading.uxBackgroundBar != null)
            {
                ptrLoading.uxBackgroundBar.Fill = ptrLoading.BackgroundBrush;
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Builds the circle form before any property is set from markup, so the label and arc
        /// exist when the callbacks dereference them.
        /// </summary>
        public ProgressLoading()
        {
            IsBarShape = false;
        }

        /// <summary>
        /// State is set to Completed before the event fires, so further EndValue changes are
        /// ignored until Start is called again, including changes made by handlers.
        /// </summary>
        protected virtual void OnLoadingCompleted(EventArgs e)
        {
            this.state = CurrentState.Completed;
            Console.WriteLine("Completed");
            if (this.LoadingCompleted != null) this.LoadingCompleted(this, e);
        }

        /// <summary>
        /// Only changes the state and draws nothing. The current EndValue is shown only after its
        /// next change.
        /// </summary>
        public void Start()
        {
            this.state = CurrentState.Start;
        }

        public void Stop()
        {
            this.state = CurrentState.Stop;
        }

        /// <summary>
        /// The ellipse is added before the arc so that the arc draws on top of it. A new label is
        /// built from the field copies but not added to the children here.
        /// </summary>
        private void InitializeCircleComponent()
        {
            this.ClearAllComponent();
            this.uxLoadingPie = new Microsoft.Expression.Shapes.Arc();
            this.uxLoadingPie.StartAngle = 0.0;
            this.uxLoadingPie.EndAngle = 0.0;
            this.uxLoadingPie.Fill = this.LoadingBrush;
            // The thickness is read in percent units rather than pixels, so hollowEmpty is a
            // relative value.
            this.uxLoadingPie.ArcThicknessUnit = Microsoft.Expression.Media.UnitType.Percent;
            this.uxLoadingPie.StrokeThickness = 0.0;
            this.uxLoadingPie.ArcThickness = this.hollowEmpty;
            this.uxLoadingPie.Stretch = Stretch.None;
            this.uxBackgroundCircle = new Ellipse();
            this.uxBackgroundCircle.Fill = this.BackgroundBrush;
            this.uxDisplayPercent = new Label();
            this.uxDisplayPercent.VerticalAlignment = VerticalAlignment.Center;
            this.uxDisplayPercent.HorizontalAlignment = HorizontalAlignment.Center;
            this.uxDisplayPercent.VerticalContentAlignment = VerticalAlignment.Center;
            this.uxDisplayPercent.HorizontalContentAlignment = HorizontalAlignment.Center;
            this.uxDisplayPercent.FontFamily = this.textFontFamily;
            this.uxDisplayPercent.FontSize = this.textFontSize;
            this.uxDisplayPercent.Foreground = this.textForeground;
            this.Children.Add(this.uxBackgroundCircle);
            this.Children.Add(this.uxLoadingPie);
        }

        /// <summary>
        /// Only detaches the children. The fields still reference the old shapes, which the
        /// callbacks may go on updating.
        /// </summary>
        private void ClearAllComponent()
        {
            this.Children.Clear();
        }

        /// <summary>
        /// Reuses the existing label, which the circle build created. The order of adding sets the
        /// drawing order: background, then bar, then label.
        /// </summary>
        private void InitializeBarComponent()
        {
            this.ClearAllComponent();
            this.uxLoadingBar = new Rectangle();
            // Takes LoadingBarHeight, or else the control's Height, and the control's Width at build
            // time; with the Width unset (NaN) the background bar stretches with the control, and
            // the updates use its laid-out width.
            this.uxLoadingBar.Height = this.loadingBarHeight > 0 ? this.loadingBarHeight : this.Height;
            // A new bar starts empty. Left alignment makes its width grow from the left edge over
            // the background.
            this.uxLoadingBar.Width = 0.0;
            this.uxLoadingBar.Fill = this.LoadingBrush;
            this.uxLoadingBar.StrokeThickness = 0.0;
            this.uxLoadingBar.HorizontalAlignment = HorizontalAlignment.Left;
            this.uxLoadingBar.Stretch = Stretch.Fill;
            this.uxBackgroundBar = new Rectangle();
            this.uxBackgroundBar.Height = this.loadingBarHeight > 0 ? this.loadingBarHeight : this.Height;
            this.uxBackgroundBar.Width = this.Width;
            this.uxBackgroundBar.Fill = this.BackgroundBrush;
            this.uxBackgroundBar.HorizontalAlignment = HorizontalAlignment.Stretch;
            this.uxBackgroundBar.Stretch = Stretch.Fill;
            this.Children.Add(this.uxBackgroundBar);
            this.Children.Add(this.uxLoadingBar);
            if (this.isDisplayPercent)
                this.Children.Add(this.uxDisplayPercent);
        }

        /// <summary>
        /// Bar example with minimum 0, maximum 360, a bar width of 200 and EndValue 90:
        /// percentWidth = 90/360*200 = 50, and percentForDisplay = 50*(100/200) = 25, shown as
        /// "25.0%". An EndValue below minimum shows a message box and switches to Stop, so later
        /// changes are ignored until Start.
        /// </summary>
        private void UpdateProgressProcess()
        {
            if (this.state == CurrentState.Start)
            {
                if (EndValue < minimum)
                {
                    MessageBox.Show("input value cannot smaller than minimum value");
                    this.state = CurrentState.Stop;
                }
                else
                {
                    if (isBarShape)//bar
                    {
                        // An explicit Width is used as set. An unset Width (NaN) means the bar
                        // stretches, so its laid-out ActualWidth is used instead.
                        double barWidth = double.IsNaN(this.uxBackgroundBar.Width) ? this.uxBackgroundBar.ActualWidth : this.uxBackgroundBar.Width;
                        double percentWidth = (EndValue - minimum) / (maximum - minimum) * barWidth;
                        double percentForDisplay = percentWidth * (100 / barWidth);
                        // Only an exact match with the full width completes in this branch. Any
                        // larger value falls to the else branch, which clamps the bar to full
                        // width and also completes.
                        if (percentWidth <= barWidth)
                        {
                            this.uxLoadingBar.Width = percentWidth;
                            if (percentWidth == barWidth)
                            {
                                this.uxDisplayPercent.Content = "100%";
                                this.OnLoadingCompleted(new EventArgs());
                            }
                            else
                            {
                                this.uxDisplayPercent.Content = percentForDisplay.ToString("f1") + "%";
                            }
                        }
                        else
                        {
                            this.uxLoadingBar.Width = barWidth;
                            this.uxDisplayPercent.Content = "100%";
                            this.OnLoadingCompleted(new EventArgs());

                        }
                    }
                    else//circle
                    {
                        // Example with minimum 0, maximum 200 and EndValue 150: degree =
                        // 150/200*360 = 270, and percentForDisplay = 270*100/360 = 75, shown as
                        // "75.0%".
                        double degree = (EndValue - minimum) / (maximum - minimum) * 360;
                        double percentForDisplay = degree * (100.0 / 360.0);
                        // The cast truncates, so 360.7 counts as 360 and completes. At 359.9 the
                        // degree truncates to 359 and does not complete, yet the label rounds
                        // 99.97 to "100.0%".
                        if ((int)degree <= 360)
                        {
                            if ((int)degree == 360)
                            {
                                this.uxLoadingPie.EndAngle = 360.0;
                                this.uxDisplayPercent.Content = "100%";
                                this.OnLoadingCompleted(new EventArgs());
                            }
                            else
                            {
                                this.uxLoadingPie.EndAngle = degree;
                                this.uxDisplayPercent.Content = percentForDisplay.ToString("f1") + "%";
                            }
                        }
                        else
                        {
                            this.uxLoadingPie.EndAngle = 360.0;
                            this.uxDisplayPercent.Content = "100%";
                            this.OnLoadingCompleted(new EventArgs());
                        }
                    }
                    // Forces layout and rendering now, so each step is drawn even when several
                    // EndValue changes are made in one run of UI-thread code.
                    UIRefresh.Refresh(this);
                }
            }
        }
        #endregion
    }
}
