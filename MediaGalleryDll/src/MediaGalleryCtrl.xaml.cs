/*
 * Shows a strip of image and video thumbnails in a scrolling panel and lets a user pick one by
 * touch, snapping the strip after each swipe. On load the panel gets a blank leading cell, one
 * cell per file and a blank trailing cell, so panel child k holds file k-1. A tap on a cell
 * records a candidate index, and if the scroller then moves 20 or more, the tap is dropped as a
 * drag. After the finger lifts, a 50 ms timer waits for inertia to stop. It then either slides the
 * chosen cell to the leading edge and raises CallbackMediaFileNameEvent with its file index, or
 * pulls the offset back within bounds. Offsets are animated through ScrollViewerUtilities attached
 * properties, whose change handlers call the scroll methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace MediaGalleryDll
{
    public partial class MediaGalleryCtrl : UserControl
    {
        /// <summary>
        /// Receives the zero-based position in the file list, not a panel child index.
        /// </summary>
        public delegate void CallbackMediaFileNameDelegate(int index);
        public event CallbackMediaFileNameDelegate CallbackMediaFileNameEvent;

        /// <summary>
        /// CollectionFileData reads this folder when IsUsingFolderOrFileArray is true. The default
        /// empty path is not an existing directory, so it adds nothing.
        /// </summary>
        public static readonly DependencyProperty MediaFilePathProperty = DependencyProperty.Register("MediaFilePath", typeof(string), typeof(MediaGalleryCtrl), new PropertyMetadata(""));
        public string MediaFilePath
        {
            get { return (string)GetValue(MediaFilePathProperty); }
            set { SetValue(MediaFilePathProperty, value); }
        }

        /// <summary>
        /// A change also switches the panel orientation and the scroller's touch panning axis to
        /// match. Other code reads Direction to choose width or height and horizontal or vertical
        /// offsets.
        /// </summary>
        public static readonly DependencyProperty DirectionProperty = DependencyProperty.Register("Direction", typeof(Orientation), typeof(MediaGalleryCtrl), new PropertyMetadata(Orientation.Horizontal, OnDirectionChanged));
        private static void OnDirectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as MediaGalleryCtrl).uxGallerySt.Orientation = (Orientation)e.NewValue;
            if ((d as MediaGalleryCtrl).uxGallerySt.Orientation == Orientation.Horizontal)
                (d as MediaGalleryCtrl).uxScroller.PanningMode = System.Windows.Controls.PanningMode.HorizontalOnly;
            else (d as MediaGalleryCtrl).uxScroller.PanningMode = System.Windows.Controls.PanningMode.VerticalOnly;
        }
        public Orientation Direction
        {
            get { return (Orientation)GetValue(DirectionProperty); }
            set { SetValue(DirectionProperty, value); }
        }

        /// <summary>
        /// Cell width in pixels. Plus marginValue, it forms the step used in all horizontal offset
        /// math.
        /// </summary>
        public static readonly DependencyProperty ItemWidthProperty = DependencyProperty.Register("ItemWidth", typeof(double), typeof(MediaGalleryCtrl), new PropertyMetadata(0.0));
        public double ItemWidth
        {
            get { return (double)GetValue(ItemWidthProperty); }
            set { SetValue(ItemWidthProperty, value); }
        }

        public static readonly DependencyProperty ItemHeightProperty = DependencyProperty.Register("ItemHeight", typeof(double), typeof(MediaGalleryCtrl), new PropertyMetadata(0.0));
        public double ItemHeight
        {
            get { return (double)GetValue(ItemHeightProperty); }
            set { SetValue(ItemHeightProperty, value); }
        }

        /// <summary>
        /// When true, matching files from MediaFilePath are appended to the constructor's list
        /// before any cells are built.
        /// </summary>
        public static readonly DependencyProperty IsUsingFolderOrFileArrayProperty = DependencyProperty.Register("IsUsingFolderOrFileArray", typeof(bool), typeof(MediaGalleryCtrl), new PropertyMetadata(false));
        public bool IsUsingFolderOrFileArray
        {
            get { return (bool)GetValue(IsUsingFolderOrFileArrayProperty); }
            set { SetValue(IsUsingFolderOrFileArrayProperty, value); }
        }

        /// <summary>
        /// Confirmed selection as a file index, where -1 means none. newSelectedIndex holds a
        /// tapped cell that waits for scrolling to settle; -1 there means no tap is pending or a
        /// drag cancelled it.
        /// </summary>
        private int selectedIndex = -1;
        private int newSelectedIndex = -1;
        /// <summary>
        /// Gap after each cell along the axis. Cell size plus this is one step, e.g. 200 + 10 =
        /// 210.
        /// </summary>
        private readonly int marginValue = 10;
        /// <summary>
        /// The constructor replaces this with the caller's list object, so CollectionFileData
        /// appends into that same list.
        /// </summary>
        private List<string> fileList = new List<string>();
        /// <summary>
        /// Fully transparent, so a cell that carries it shows no outline.
        /// </summary>
        private SolidColorBrush bdNotSelectedColor = new SolidColorBrush(Color.FromArgb(000, 000, 000, 000));
        private SolidColorBrush bdOnSelectedColor = new SolidColorBrush(Color.FromArgb(255, 108, 200, 060));
        /// <summary>
        /// Polls every 50 ms after a touch ends to detect when inertial scrolling has stopped.
        /// </summary>
        private DispatcherTimer chkInertiadt = new DispatcherTimer();

        private Storyboard mediaListAutoSb;

        /// <summary>
        /// changeIndex is the file index reported and highlighted on load, and thickColor becomes
        /// the selected outline brush. Cells are built later in the Loaded handler, when
        /// ActualWidth and ActualHeight are known.
        /// </summary>
        public MediaGalleryCtrl(List<string> mdas, int changeIndex, Color thickColor)
        {
            InitializeComponent();

            bdOnSelectedColor = new SolidColorBrush(thickColor);
            fileList = mdas;
            selectedIndex = changeIndex;

            this.Loaded += MediaGalleryCtrl_Loaded;
        }

        #region AddAnimationToScrollPanel
        //ADD ScrollViewerUtilities.HorizontalOffsetProperty & VerticalOffsetProperty to uxScroller via StoryBoard
        //CONFIRM inertia is Stop After Getting to Calculated Offset Value
        private double maxMoveValue = 20;

        /// <summary>
        /// Last and current offsets on the active axis. A ScrollOldValue of zero is read as unset
        /// and re-seeded from the next ScrollChanged. readMoveValue sums the distance scrolled
        /// since a tap.
        /// </summary>
        private double ScrollOldValue = 0;
        private double ScrollNewValue = 0;
        private double readMoveValue = 0;
        private bool isScrollTouchDown = false;

        /// <summary>
        /// Builds the one-child storyboard that AutoAnimationByOffset reuses, sets up the inertia
        /// timer and hooks scroll and touch events. It must run before any AutoAnimationByOffset
        /// call, which reads Children[0].
        /// </summary>
        private void AddAnimationToScrollPanel()
        {
            mediaListAutoSb = new Storyboard();
            // A quarter-second cubic ease-out slide. From and To are filled in on each call.
            DoubleAnimation ani = new DoubleAnimation()
            {
                Duration = TimeSpan.FromSeconds(0.25),
                EasingFunction = new PowerEase { EasingMode = EasingMode.EaseOut, Power = 3 }
            };

            Storyboard.SetTarget(ani, uxScroller);
            // ScrollViewer offsets are read-only, so the animation drives an attached property
            // whose change handler scrolls the viewer.
            if (Direction == Orientation.Horizontal)
                Storyboard.SetTargetProperty(ani, new PropertyPath(ScrollViewerUtilities.HorizontalOffsetProperty));
            else
                Storyboard.SetTargetProperty(ani, new PropertyPath(ScrollViewerUtilities.VerticalOffsetProperty));

            mediaListAutoSb.Children.Add(ani);

            chkInertiadt.Interval = TimeSpan.FromMilliseconds(50);
            chkInertiadt.Tick += chkInertiadt_Tick;

            //GET RID OF FOCUSED OUTLINE/RECTANGLE
            this.uxScroller.FocusVisualStyle = null;

            this.uxScroller.ScrollChanged += uxScroller_ScrollChanged;
            this.uxMainGd.TouchDown += uxMainGd_TouchDown;
            this.uxMainGd.TouchUp += uxMainGd_TouchUp;
        }
        #endregion

        #region AddItemToGalleryPanel

        /// <summary>
        /// Order matters here. The storyboard must exist before AutoAnimationByOffset runs, folder
        /// files must be in fileList before its count sizes the trailing block, and the leading
        /// block must be the first child so child k is file k-1.
        /// </summary>
        private void MediaGalleryCtrl_Loaded(object sender, RoutedEventArgs e)
        {
            // Built once: loading the control again (e.g. in a tab shown again) keeps its cells.
            this.Loaded -= MediaGalleryCtrl_Loaded;
            AddAnimationToScrollPanel();
            if (IsUsingFolderOrFileArray)
                CollectionFileData();

            double restMediasWidths = 0;
            if (Direction == Orientation.Horizontal)
            {
                this.uxMainGd.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                // Space left after all cells, e.g. ActualWidth 1000, 3 files and step 210 give
                // 1000 - 630 = 370.
                restMediasWidths = (this.ActualWidth - fileList.Count * (ItemWidth + marginValue));
            }
            else if (Direction == Orientation.Vertical)
            {
                this.uxMainGd.VerticalAlignment = VerticalAlignment.Top;
                restMediasWidths = (this.ActualHeight - fileList.Count * (ItemHeight + marginValue));
            }

            //INIT CREATE ONE DUMMY BLOCK
            AddReturnBlock(ItemWidth, ItemHeight);

            LoadItemObject();

            //INIT CREATE ONE DUMMY BLOCK AT THE END
            if (restMediasWidths > 0)
            {
                // The trailing block absorbs the leftover space plus one cell, so the content
                // totals ActualWidth plus two steps. With 370 left the block is 570 wide, leaving
                // room to scroll one step past the leading block.
                if (Direction == Orientation.Horizontal)
                    AddReturnBlock(restMediasWidths + ItemWidth, ItemHeight);
                else if (Direction == Orientation.Vertical)
                    AddReturnBlock(ItemWidth, restMediasWidths + ItemHeight);
            }
            else
            {
                // When the cells already fill the control, the trailing blank block is a single
                // normal cell.
                AddReturnBlock(ItemWidth, ItemHeight);
            }

            //INI MOVE TO INDEX 0
            double scrollValue = ItemWidth + marginValue;
            // One step scrolls the leading blank block out of view so the first file sits at the
            // leading edge, e.g. 210.
            if (Direction == Orientation.Vertical)
                scrollValue = ItemHeight + marginValue;
            AutoAnimationByOffset(scrollValue);

            //Callback(filename or tag value)
            CallbackFunctionByIndex(selectedIndex);
        }

        /// <summary>
        /// Adds one cell per file, in list order, after the leading block. Each cell is a Grid
        /// tagged with its file index that holds a Border around an Image. The transparent
        /// background makes the whole cell hit-testable for touch.
        /// </summary>
        private void LoadItemObject()
        {
            for (int i = 0; i < fileList.Count; i++)
            {
                Grid xgd = new Grid();
                Border xbd = new Border();
                Image ximg = new Image();

                xgd.Width = ItemWidth;
                xgd.Height = ItemHeight;
                xgd.TouchDown += gd_TouchDown;
                xgd.Tag = i;
                xgd.Background = System.Windows.Media.Brushes.Transparent;
                // The margin sits only on the trailing side, so each step along either axis is
                // cell size plus marginValue.
                xgd.Margin = new Thickness(0, 0, marginValue, 0);
                if (Direction == Orientation.Vertical)
                    xgd.Margin = new Thickness(0, 0, 0, marginValue);

                xbd.BorderBrush = bdNotSelectedColor;
                xbd.BorderThickness = new Thickness(5);

                ximg.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                ximg.VerticalAlignment = VerticalAlignment.Center;
                ximg.Stretch = Stretch.UniformToFill;

                // Extensions are compared in lowercase. A file matching neither list still gets a
                // cell, but with no image.
                if (MainClass.imgDimList.Contains(Path.GetExtension(fileList[i]).ToLower()))
                    ximg.Source = MainClass.GetBitmapSource(fileList[i]);
                else if (MainClass.mediaDimList.Contains(Path.GetExtension(fileList[i]).ToLower()))
                    ximg.Source = MainClass.GetMediaSource(fileList[i]);

                xbd.Child = ximg;
                xgd.Children.Add(xbd);

                uxGallerySt.Children.Add(xgd);
            }
        }

        private void gd_TouchDown(object sender, TouchEventArgs e)
        {
            // Only records the tap. chkInertiadt_Tick confirms it once scrolling settles, and
            // uxScroller_ScrollChanged cancels it after a drag of 20 or more.
            newSelectedIndex = int.Parse((sender as Grid).Tag.ToString());
        }

        /// <summary>
        /// A blank spacer with no child, which DisableItemColor and EnableItemColorByIndex skip
        /// through their Children.Count check.
        /// </summary>
        private void AddReturnBlock(double width, double height)
        {
            Grid xgd = new Grid();
            xgd.Width = width;
            xgd.Height = height;

            xgd.Background = System.Windows.Media.Brushes.Transparent;
            xgd.Margin = new Thickness(0, 0, marginValue, 0);
            if (Direction == Orientation.Vertical)
                xgd.Margin = new Thickness(0, 0, 0, marginValue);

            uxGallerySt.Children.Add(xgd);
        }

        /// <summary>
        /// Appends every top-level file whose lowercase extension is in either list, in the order
        /// Directory.GetFiles returns them. A missing folder adds nothing.
        /// </summary>
        private void CollectionFileData()
        {
            if (Directory.Exists(MediaFilePath))
            {
                string[] getfiles = Directory.GetFiles(MediaFilePath);

                foreach (string g in getfiles)
                {
                    if (MainClass.imgDimList.Contains(Path.GetExtension(g).ToLower()) || MainClass.mediaDimList.Contains(Path.GetExtension(g).ToLower()))
                        fileList.Add(g);
                }
            }
        }

        #endregion

        #region AnimationSpaceOrEvents
        /// <summary>
        /// Reuses the one storyboard, so starting a new slide replaces one in progress. From comes
        /// from the live scroller offset because the attached property keeps the last animated
        /// value, which no longer matches after a finger scroll.
        /// </summary>
        private void AutoAnimationByOffset(double offset)
        {
            var xani = mediaListAutoSb.Children[0] as DoubleAnimation;

            double scrollxValue = uxScroller.HorizontalOffset;
            if (Direction == Orientation.Vertical)
                scrollxValue = uxScroller.VerticalOffset;
            xani.From = scrollxValue;

            xani.To = offset;
            mediaListAutoSb.Begin();
        }

        /// <summary>
        /// Sets every outline to zero thickness and the transparent brush. Cells start at thickness
        /// 5, so an image fills its whole cell once it is cleared.
        /// </summary>
        private void DisableItemColor()
        {
            for (int xi = 0; xi < uxGallerySt.Children.Count; xi++)
            {
                if ((uxGallerySt.Children[xi] as Grid).Children.Count > 0)
                {
                    var xbd = (uxGallerySt.Children[xi] as Grid).Children[0] as Border;

                    if (xbd != null)
                    {
                        xbd.BorderThickness = new Thickness(0);
                        xbd.BorderBrush = bdNotSelectedColor;
                    }
                }
            }
        }

        /// <summary>
        /// index is a panel child index, that is, file index + 1.
        /// </summary>
        private void EnableItemColorByIndex(int index)
        {
            if ((uxGallerySt.Children[index] as Grid).Children.Count > 0)
            {
                var xbd = (uxGallerySt.Children[index] as Grid).Children[0] as Border;

                if (xbd != null)
                {
                    xbd.BorderThickness = new Thickness(5);
                    xbd.BorderBrush = bdOnSelectedColor;
                }
            }
        }

        /// <summary>
        /// The event is queued at Background priority, so handlers run after current input and
        /// layout work rather than inside this call. For the default -1 the check passes: handlers
        /// receive -1, and child 0 is the blank leading block, so no outline appears.
        /// </summary>
        private void CallbackFunctionByIndex(int fileIndex)
        {
            if (fileIndex < fileList.Count)
            {
                if (CallbackMediaFileNameEvent != null)
                    this.Dispatcher.BeginInvoke(CallbackMediaFileNameEvent, DispatcherPriority.Background, new object[] { fileIndex });

                DisableItemColor();
                EnableItemColorByIndex(fileIndex + 1);
            }
        }

        /// <summary>
        /// Marking it handled stops WPF from shifting the window when a pan reaches the scroll
        /// limit.
        /// </summary>
        private void ScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Only a touch that began on the gallery starts the inertia check.
        /// </summary>
        private void uxMainGd_TouchUp(object sender, TouchEventArgs e)
        {
            if (isScrollTouchDown)
            {
                isScrollTouchDown = false;
                //Start Inertia
                chkInertiadt.Start();
            }
        }

        /// <summary>
        /// A new touch halts any snap slide and inertia check and resets the drag distance. A
        /// pending newSelectedIndex is not cleared here.
        /// </summary>
        private void uxMainGd_TouchDown(object sender, TouchEventArgs e)
        {
            isScrollTouchDown = true;
            mediaListAutoSb.Pause();
            chkInertiadt.Stop();
            readMoveValue = 0;
            ScrollOldValue = 0;
            ScrollNewValue = 0;
        }

        /// <summary>
        /// Tracks offsets on the active axis but sums movement only while a tap is pending. Once
        /// the sum reaches maxMoveValue the tap is dropped, e.g. moves of 8, 7 and 6 total 21 and
        /// cancel it.
        /// </summary>
        private void uxScroller_ScrollChanged(object sender, System.Windows.Controls.ScrollChangedEventArgs e)
        {
            if (ScrollOldValue == 0)
            {
                ScrollOldValue = e.HorizontalOffset;
                if (Direction == Orientation.Vertical)
                    ScrollOldValue = e.VerticalOffset;
            }

            ScrollNewValue = e.HorizontalOffset;
            if (Direction == Orientation.Vertical)
                ScrollNewValue = e.VerticalOffset;

            //INERTIA OPERATION
            if (newSelectedIndex > -1)
            {
                readMoveValue += Math.Abs(ScrollNewValue - ScrollOldValue);
                if (readMoveValue >= maxMoveValue)
                    newSelectedIndex = -1;

                ScrollOldValue = ScrollNewValue;
            }
        }
        #endregion

        #region TimerTick - Jump To 
        //Confirm inertia is Stop After Getting to Calculated Offset Value
        private void chkInertiadt_Tick(object sender, EventArgs e)
        {
            // Equal old and new offsets mean no ScrollChanged moved the strip since the last tick,
            // which is taken as inertia having stopped.
            if (!isScrollTouchDown)
            {
                if (ScrollOldValue == ScrollNewValue)
                {
                    chkInertiadt.Stop();

                    // With no tap pending, the strip stays where inertia left it unless it shows
                    // too much blank space at either end.
                    if (newSelectedIndex <= -1)
                    {
                        double scrollOffsetValue = uxScroller.HorizontalOffset;
                        double initScrollValue = ItemWidth + marginValue;

                        if (Direction == Orientation.Vertical)
                        {
                            scrollOffsetValue = uxScroller.VerticalOffset;
                            initScrollValue = ItemHeight + marginValue;
                        }

                        //MAKE SURE IT MOVES INCASENO INDEX ZERO SELECTED
                        if (scrollOffsetValue < initScrollValue || uxGallerySt.Children.Count == 3)
                        {
                            // An offset under one step shows part of the leading blank block. With
                            // three children, meaning one file, the strip is always slid back to
                            // that file.
                            AutoAnimationByOffset(initScrollValue);
                        }
                        else
                        {
                            //MAKE SURE NOT TO MOVE OUTSIDE BOTH SIDES
                            if (Direction == Orientation.Horizontal)
                            {
                                // Past ScrollableWidth minus one step, the strip slides back to
                                // that limit, so the end stops one step short, mirroring the
                                // start.
                                if (scrollOffsetValue > uxScroller.ScrollableWidth - initScrollValue)
                                {
                                    AutoAnimationByOffset(uxScroller.ScrollableWidth - initScrollValue);
                                }
                            }
                            else
                            {
                                if (scrollOffsetValue > uxScroller.ScrollableHeight - initScrollValue)
                                    AutoAnimationByOffset(uxScroller.ScrollableHeight - initScrollValue);
                            }
                        }
                    }
                    else if (newSelectedIndex > -1 && newSelectedIndex < uxGallerySt.Children.Count - 2)
                    {
                        // Reaching here means the tap survived and is below Children.Count - 2,
                        // which equals the file count.
                        selectedIndex = newSelectedIndex;
                        newSelectedIndex = -1;

                        // The offset that puts the chosen cell at the leading edge past the blank
                        // block, e.g. file 2 with step 210 gives 3 * 210 = 630.
                        double midPoint = (selectedIndex + 1) * (ItemWidth + marginValue);
                        if (Direction == Orientation.Vertical)
                            midPoint = (selectedIndex + 1) * (ItemHeight + marginValue);

                        double spaceScreenWidth = ItemWidth + marginValue;
                        if (Direction == Orientation.Vertical)
                            spaceScreenWidth = ItemHeight + marginValue;

                        //MAKE SURE IT MOVES INCASE SELECTED THE LAST ONE
                        if (Direction == Orientation.Horizontal)
                        {
                            // Near the end the offset is capped, e.g. file 4 wants 1050, but
                            // ScrollableWidth 1000 caps it at 790.
                            if (midPoint > uxScroller.ScrollableWidth - spaceScreenWidth)
                                midPoint = uxScroller.ScrollableWidth - spaceScreenWidth;
                        }
                        else
                        {
                            if (midPoint > uxScroller.ScrollableHeight - spaceScreenWidth)
                                midPoint = uxScroller.ScrollableHeight - spaceScreenWidth;
                        }

                        AutoAnimationByOffset(midPoint);

                        //Callback(filename or tag value)
                        CallbackFunctionByIndex(selectedIndex);
                    }
                }
                else
                {
                    // Still moving, so this offset is kept and compared again on the next tick.
                    ScrollOldValue = ScrollNewValue;
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Attached offset properties that let a storyboard scroll a ScrollViewer, with each change
    /// calling the matching ScrollTo method. The handlers cast the target directly, so it must be a
    /// ScrollViewer.
    /// </summary>
    public class ScrollViewerUtilities
    {
        public static readonly DependencyProperty HorizontalOffsetProperty = DependencyProperty.RegisterAttached("HorizontalOffset", typeof(double), typeof(ScrollViewerUtilities), new FrameworkPropertyMetadata(0.0, new PropertyChangedCallback(OnHorizontalOffsetChanged)));

        public static double GetHorizontalOffset(DependencyObject d)
        {
            return (double)d.GetValue(HorizontalOffsetProperty);
        }

        public static void SetHorizontalOffset(DependencyObject d, double value)
        {
            d.SetValue(HorizontalOffsetProperty, value);
        }

        private static void OnHorizontalOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ScrollViewer scrollViewer = (ScrollViewer)d;
            scrollViewer.ScrollToHorizontalOffset((double)e.NewValue);
        }

        public static readonly DependencyProperty VerticalOffsetProperty = DependencyProperty.RegisterAttached("VerticalOffset", typeof(double), typeof(ScrollViewerUtilities), new FrameworkPropertyMetadata(0.0, new PropertyChangedCallback(OnVerticalOffsetChanged)));

        public static double GetVerticalOffset(DependencyObject d)
        {
            return (double)d.GetValue(VerticalOffsetProperty);
        }

        public static void SetVerticalOffset(DependencyObject d, double value)
        {
            d.SetValue(VerticalOffsetProperty, value);
        }

        private static void OnVerticalOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ScrollViewer scrollViewer = (ScrollViewer)d;
            scrollViewer.ScrollToVerticalOffset((double)e.NewValue);
        }
    }
}
