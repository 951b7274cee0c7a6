/*
 * Draws a grid, crop frame and live-view overlays on top of a camera image and turns mouse and
 * keyboard input into camera commands. A single left click zooms into the clicked point, or zooms
 * back out when already zoomed. A double click autofocuses at the clicked point. Dragging while
 * zoomed pans the zoom window. The mouse wheel drives the lens focus. A DispatcherTimer running
 * for the system double-click time tells single clicks from double clicks, and several flags
 * shared by the mouse handlers keep one gesture from firing twice.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Common.Tools;
using System.Windows.Media.Imaging;
using System.Globalization;
using Common.Utils;
using System.Reactive.Linq;
using System.Windows.Threading;
using UIElements.Tools;
using System.Windows.Controls.Primitives;
using Size = System.Windows.Size;

namespace Camera.UI
{
    public class LiveViewAdorner : Adorner, IToolAdorner
    {
        /// <summary>
        /// Square, transparent drag handle for moving the grid centre; it is shown only while Ctrl
        /// is held.
        /// </summary>
        class CenterThumb : Thumb
        {
            private int _cpx;
            /// <summary>
            /// cpx is the side length of the handle in device-independent pixels.
            /// </summary>
            internal CenterThumb(int cpx)
            {
                _cpx = cpx;
                this.SnapsToDevicePixels = true;
                this.Cursor = Cursors.SizeAll;
            }

            /// <summary>
            /// Has no child visuals; the handle paints itself in OnRender.
            /// </summary>
            protected override Visual GetVisualChild(int index)
            {
                return null;
            }

            protected override void OnRender(DrawingContext drawingContext)
            {
                // A transparent fill is still hit-testable, so the whole square catches the mouse
                // even though nothing visible is drawn.
                drawingContext.DrawRectangle(Brushes.Transparent, null, new System.Windows.Rect(new System.Windows.Size(_cpx, _cpx)));
            }

            /// <summary>
            /// Centres the square on p; with cpx 50 the integer half is 25, so p=(100,100) gives
            /// the rect (75,75,50,50).
            /// </summary>
            internal  void SetPos(Point p)
            {
                Arrange(new Rect(p.X - _cpx / 2, p.Y - _cpx / 2, _cpx, _cpx));
            }
        }
        /// <summary>
        /// Cursors are loaded in the constructor; the fit and zoom cursors are swapped whenever
        /// LiveViewZoom changes.
        /// </summary>
        Cursor _fitModeCursor;
        Cursor _zoomModeCursor;
        Cursor _dragStartCursor;
        DispatcherTimer _doubleClickTimer;
        /// <summary>
        /// Holds the first click's event args so the double-click timer can replay it as a single
        /// click.
        /// </summary>
        MouseButtonEventArgs _mouseButtonEventArgs;
        /// <summary>
        /// True while a pan drag is in progress, from StartDrag until the button is released.
        /// </summary>
        bool _handStarted;
        /// <summary>
        /// Mouse position at drag start, normalised to 0..1 of this element's size.
        /// </summary>
        Point _startDragMousePoint;
        /// <summary>
        /// Centre of the camera's zoom rectangle at drag start; panning offsets are applied to this
        /// point.
        /// </summary>
        Point _startZoomRectPosition;
        /// <summary>
        /// Set when a click or double click has been acted on, so the timer and the mouse-up
        /// handler do not both run the single-click action.
        /// </summary>
        bool _isClickHandled;
        bool _isMouseClicked;
        PathGeometry _triangle;
        /// <summary>
        /// Screen position at the last button press, the reference point for IsMouseShifted.
        /// </summary>
        Point _mousePosition;

        VisualCollection _visualChildren;

        CenterThumb _centerControl;
        bool _isMouseShifted;

        /// <summary>
        /// Called on every key down and key up, so the handle tracks the current state of the Ctrl
        /// key.
        /// </summary>
        void UpdateCrossCenterVisibility()
        {
            _centerControl.Visibility = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control ? Visibility.Visible : Visibility.Hidden;
        }

        protected override int VisualChildrenCount
        {
            get
            {
                // Stays zero when the constructor returned early without creating the collection.
                return _visualChildren == null ? 0 : _visualChildren.Count;
            }
        }

        protected override System.Windows.Media.Visual GetVisualChild(int index)
        {
            return _visualChildren[index];
        }


        /// <summary>
        /// Builds a filled right-pointing triangle from (20,8) to (25,12) to (20,16); segments are
        /// not stroked and the geometry is frozen for reuse on every render.
        /// </summary>
        private void GenerateTriangle()
        {
            var lineSegment1 = new LineSegment(new Point(25, 12), false);
            lineSegment1.Freeze();

            var lineSegment = new LineSegment(new Point(20, 16), false);
            lineSegment.Freeze();

            var pathFigure = new PathFigure { StartPoint = new Point(20, 8) };
            pathFigure.Segments.Add(lineSegment1);
            pathFigure.Segments.Add(lineSegment);
            pathFigure.Freeze();
            _triangle = new PathGeometry();
            _triangle.Figures.Add(pathFigure);
            _triangle.Freeze();
        }

        public CropViewModel CropViewModel { get; set; }

        /// <summary>
        /// The flag only ever turns on here and is reset on button press, so once the mouse has
        /// moved past the system drag distance the press counts as moved until the next press.
        /// </summary>
        bool IsMouseShifted()
        {
            var curMousePosition = Mouse.GetPosition(this);
            _isMouseShifted |=
                (Math.Abs(_mousePosition.X - curMousePosition.X) > SystemParameters.MinimumHorizontalDragDistance
                ||
                 Math.Abs(_mousePosition.Y - curMousePosition.Y) > SystemParameters.MinimumVerticalDragDistance);
            return _isMouseShifted;
        }

        /// <summary>
        /// Translucent black backgrounds for the info badges and the zoom map.
        /// </summary>
        Brush _dofEnabledBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)0x46,
                                               (byte)0x00, (byte)0x00, (byte)0x00));

        System.Windows.Media.Brush _dofDisabledBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)0x28,
                               (byte)0x00, (byte)0x00, (byte)0x00));

        GridDrawer _gridDrawer;

        /// <summary>
        /// dataContext must be a two-element array holding the camera model and the crop view
        /// model; otherwise the adorner only has key handling and no children or mouse behaviour.
        /// </summary>
        public LiveViewAdorner(UIElement adornedElement, object dataContext)
            : base(adornedElement)
        {
            GenerateTriangle();

            _gridDrawer = new GridDrawer();
            this.Focusable = true;
            _centerControl = new CenterThumb(50);
            _centerControl.Visibility = Visibility.Hidden;
            // Dragging the handle moves the grid centre, stored as a fraction of the image size in
            // GridDrawer's static CenterOffset.
            _centerControl.DragDelta += (s, e) =>
                {
                    double mdx = e.HorizontalChange / this.AdornedElement.DesiredSize.Width;
                    double mdy = e.VerticalChange / this.AdornedElement.DesiredSize.Height;
                    // While zoomed the view is drawn five times larger, so the drag is divided by
                    // 5 to keep the centre under the mouse.
                    if (Camera != null && Camera.LiveViewZoom != LiveViewZoom.None)
                    {
                        mdx /= 5;
                        mdy /= 5;
                    }
                    GridDrawer.CenterOffset = new Point(GridDrawer.CenterOffset.X + mdx, GridDrawer.CenterOffset.Y + mdy);
                    InvalidateVisual();
                };
            this.PreviewKeyDown += (s, e) =>
            {
                // G cycles the grid colour through the values 0, 1 and 2, wrapping back to 0 after
                // 2.
                if(e.Key == Key.G)
                {
                    GridDrawer.CurGridColor = (GridDrawer.GridColor)((int)GridDrawer.CurGridColor + 1 );
                    if((int)GridDrawer.CurGridColor > 2)
                    {
                        GridDrawer.CurGridColor = (GridDrawer.GridColor)0;
                    }
                    e.Handled = true;
                    this.InvalidateVisual();
                }

                UpdateCrossCenterVisibility();
            };
            this.PreviewKeyUp += (s, e) => 
            {
                UpdateCrossCenterVisibility();
            };
            Focusable = true;
            object[] dataObjects = dataContext as object[];
            if (dataObjects == null || dataObjects.Length != 2)
            {
                return;
            }
            Camera = dataObjects[0] as ICameraModel;
            CropViewModel = dataObjects[1] as CropViewModel;
    
           _visualChildren = new System.Windows.Media.VisualCollection(this);
            _visualChildren.Add(_centerControl);
            _dragStartCursor = Utils.CreateCursorFromResource("Camera.UI", "Resources/Cursors/handclose.cur");
            _zoomModeCursor = Utils.CreateCursorFromResource("Camera.UI", "Resources/Cursors/zoomout.cur");
            _fitModeCursor = Utils.CreateCursorFromResource("Camera.UI", "Resources/Cursors/zoomin.cur");
            
            // Without both models only the cursors are loaded; the click timer, mouse handlers and
            // context menu are not set up.
            if (Camera == null || CropViewModel == null)
            {
                return;
            }
            if (Camera.LiveViewZoom == LiveViewZoom.None)
            {
                Cursor = _fitModeCursor;
            }
            else
            {
                Cursor = _zoomModeCursor;
            }
            // Fires once the double-click time has passed after a first press; it replays the
            // stored click as a single click only if no double click handled it, the press did not
            // turn into a pan, and the button is already up.
            _doubleClickTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(System.Windows.Forms.SystemInformation.DoubleClickTime),
                                                          DispatcherPriority.Background, (s, e) =>
                                                              {
                                                                  _doubleClickTimer.Stop();
                                                                  if (_mouseButtonEventArgs != null && !_isClickHandled)
                                                                  {
                                                                      if (Camera.LiveViewZoom == LiveViewZoom.None || !IsMouseShifted())
                                                                          if (System.Windows.Input.Mouse.LeftButton != MouseButtonState.Pressed)
                                                                          {
                                                                              OnMouseLeftButtonSingleClick(null, _mouseButtonEventArgs);
                                                                          }
                                                                  }
                                                              }, Dispatcher.CurrentDispatcher);
            // The timer must not run until the first mouse press starts it.
            _doubleClickTimer.Stop();
            Camera.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "LiveViewZoom")
                {
                    if (Camera.LiveViewZoom == LiveViewZoom.None)
                    {
                        Cursor = _fitModeCursor;
                    }
                    else
                    {
                        Cursor = _zoomModeCursor;
                    }
                    this.InvalidateVisual();
                }
                else if(e.PropertyName == "LiveViewZoomRect" || e.PropertyName == "DoFPreview")
                {
                    this.InvalidateVisual();
                }
            };

            // The Cancel item has no command and does nothing.
            MouseLeftButtonDown += OnMouseLeftButtonDown;
            ContextMenu = new System.Windows.Controls.ContextMenu();
            ContextMenu.Items.Add(new MenuItem { Header = "Set start focus point", Command = Camera.SetStartFocusPointCommand });
            ContextMenu.Items.Add(new MenuItem { Header = "Set final focus point", Command = Camera.SetFinalFocusPointCommand });
            ContextMenu.Items.Add(new System.Windows.Controls.Separator());
            ContextMenu.Items.Add(new MenuItem { Header = "Cancel" });
            // A release that ends a pan commits the last position and drops the capture. A release
            // without a pan runs the single click only if the timer has already elapsed; an
            // earlier release leaves the single click to the timer callback.
            MouseLeftButtonUp += (s, e) =>
            {
                _isMouseClicked = false;
                if (!_handStarted)
                {
                    if (e.ClickCount == 1 && !_doubleClickTimer.IsEnabled)
                    {
                        if (!IsMouseShifted() || Camera.LiveViewZoom == LiveViewZoom.None)
                        {
                            OnMouseLeftButtonSingleClick(s, e);
                        }
                    }
                    return;
                }
                HandleDrag();
                _handStarted = false;
                ReleaseMouseCapture();
                this.Cursor = _zoomModeCursor;
            };

            // Mouse moves are sampled every 50 ms, and HandleDrag is posted to the dispatcher so
            // it runs on the UI thread.
            var mouseMoves = Observable.FromEventPattern<MouseEventArgs>(this, "MouseMove");
            var sampledMoves = mouseMoves.Sample(TimeSpan.FromSeconds(0.05));
            _mouseDragSubscription = sampledMoves.Subscribe(args => Dispatcher.BeginInvoke(new Action(HandleDrag)));
            // Unloaded disposes the subscription and Loaded subscribes again, so moving the
            // adorner out of and back into the tree keeps drag tracking.
            Loaded += (s, e) =>
            {
                if (_mouseDragSubscription == null)
                {
                    _mouseDragSubscription = sampledMoves.Subscribe(args => Dispatcher.BeginInvoke(new Action(HandleDrag)));
                }
            };
            Unloaded += (s, e) =>
            {
                if (_mouseDragSubscription != null)
                {
                    _mouseDragSubscription.Dispose();
                    _mouseDragSubscription = null;
                }
            };
            _isMouseClicked = false;

            // Alt plus wheel is ignored. Wheel up drives the lens Near and wheel down Far, with
            // Shift choosing the Near3 or Far3 steps.
            PreviewMouseWheel += (s, e) =>
                                     {
                                         if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0)
                                         {
                                             return;
                                         }
                                         DriveLensDistance distance;
                                         bool isFine = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
                                         if (e.Delta > 0)
                                         {
                                             distance = DriveLensDistance.Near;
                                             if (isFine)
                                             {
                                                 distance = DriveLensDistance.Near3;
                                             }
                                         }
                                         else
                                         {
                                             distance = DriveLensDistance.Far;
                                             if (isFine)
                                             {
                                                 distance = DriveLensDistance.Far3;
                                             }
                                         }
                                         Camera.IsPauseAfterFocusDrive = false;
                                         this.Camera.DriveLensCommand.Execute(distance);
                                         e.Handled = true;
                                     };
        }

	    /// <summary>
	    /// Disposes the mouse-move subscription if the adorner is finalised without an Unloaded
	    /// event.
	    /// </summary>
	    ~LiveViewAdorner()
	    {
		    if (_mouseDragSubscription != null) _mouseDragSubscription.Dispose();
	    }

	    /// <summary>
	    /// Runs for each sampled mouse move. In zoom mode with the button held, the first move
	    /// beyond the drag distance starts a pan and cancels the pending single click; later moves
	    /// pan the zoom rectangle.
	    /// </summary>
	    private void HandleDrag()
        {
            if (!_isMouseClicked)
            {
                return;
            }
            if (Camera.LiveViewZoom == LiveViewZoom.None)
            {
                return;
            }
            if (!_handStarted)
            {
                if (IsMouseShifted() && System.Windows.Input.Mouse.LeftButton == MouseButtonState.Pressed)
                {
                    StartDrag();
                    _mouseEvents = 0;
                    _doubleClickTimer.Stop();
                }
            }
            else
            {
                var pt = GetNormalizedMousePosition();
                // Movement is divided by 5 to match the fivefold zoom: dragging 0.5 of the view
                // width to the right moves the zoom centre 0.1 to the left, because the image
                // follows the mouse.
                var dx = (pt.X - _startDragMousePoint.X) / 5;
                var dy = (pt.Y - _startDragMousePoint.Y) / 5;
                var newPoint = new Point(_startZoomRectPosition.X - dx, _startZoomRectPosition.Y - dy);
                Camera.LiveViewZoomCommand.Execute(newPoint);
            }
        }


        /// <summary>
        /// Returns the mouse position as fractions of ActualWidth and ActualHeight, so the view
        /// centre is (0.5,0.5).
        /// </summary>
        Point GetNormalizedMousePosition()
        {
            var position = Mouse.GetPosition(this);
            return new Point(position.X / ActualWidth, position.Y / ActualHeight);
        }

        void StartDrag()
        {
            if (Camera == null || Camera.LiveViewZoom == LiveViewZoom.None)
            {
                return;
            }
            Cursor = _dragStartCursor;
            // Capturing the mouse keeps move and release events arriving when the pointer leaves
            // the adorner mid-drag.
            Mouse.Capture(this);
            _startDragMousePoint = GetNormalizedMousePosition();
            _startZoomRectPosition = new Point((Camera.LiveViewZoomRect.Left + Camera.LiveViewZoomRect.Right) / 2, (Camera.LiveViewZoomRect.Top + Camera.LiveViewZoomRect.Bottom) / 2);
            _handStarted = true;
        }

        /// <summary>
        /// Children are not arranged here; the handle is placed by SetPos during OnRender.
        /// </summary>
        protected override System.Windows.Size ArrangeOverride(System.Windows.Size finalSize)
        {
            return finalSize;
        }

        /// <summary>
        /// When zoomed, executing LiveViewZoomCommand with null zooms out. When not zoomed, it gets
        /// the click point normalised to 0..1 and zooms in there.
        /// </summary>
        void OnMouseLeftButtonSingleClick(Object sender, MouseButtonEventArgs e)
        {
            if (_isClickHandled)
            {
                return;
            }
            if (Camera == null)
            {
                return;
            }
            _isClickHandled = true;
            {
                if (Camera.LiveViewZoom != LiveViewZoom.None)
                {
                    Camera.LiveViewZoomCommand.Execute(null);
                }
                else
                {
                    var p = e.GetPosition(this);
                    p = new Point(p.X / ActualWidth, p.Y / ActualHeight);
                    Camera.LiveViewZoomCommand.Execute(p);
                }
            }
        }

        /// <summary>
        /// Marking the click handled stops the pending timer or mouse-up path from also zooming.
        /// </summary>
        void OnMouseLeftButtonDoubleClick(Object sender, MouseButtonEventArgs e)
        {
            if (Camera == null)
            {
                return;
            }
            _isClickHandled = true;

            var p = e.GetPosition(this);
            p = new Point(p.X / ActualWidth, p.Y / ActualHeight);
            Camera.LiveViewAutofocusCommand.Execute(p);
        }

        void OnMouseLeftButtonDown(Object sender, MouseButtonEventArgs e)
        {
            
            if (e == null)
            {
                return;
            }
            // Each press resets the movement, handled and pressed flags that the timer, HandleDrag
            // and mouse-up handler read.
            _isMouseShifted = false;
            _isClickHandled = false;
            _isMouseClicked = true;
            if (e.ClickCount == 1)
            {
                _mouseButtonEventArgs = e;
                _mousePosition = Mouse.GetPosition(this);
                _doubleClickTimer.Start();
            }
            else if (e.ClickCount > 1)
            {
                _doubleClickTimer.Stop();
                OnMouseLeftButtonDoubleClick(sender, e);
                e.Handled = true;
            }
        }


        ICameraModel Camera { get; set; }

        int _mouseEvents;

      


        /// <summary>
        /// Zoom factor set through SetZoomLevel and passed to the grid drawer on each render.
        /// </summary>
        double m_dZoom = 1.0;

        /// <summary>
        /// Renders in the adorned element's size, clipped to it. A transparent background makes the
        /// whole area take mouse input.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            var height = AdornedElement.DesiredSize.Height;
            var width = AdornedElement.DesiredSize.Width;
            var clipRectangle = new System.Windows.Rect(AdornedElement.DesiredSize);
            drawingContext.PushClip(new RectangleGeometry(clipRectangle));
            drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, height));
            // CenterOffset is an offset from the middle, in fractions of the size; the handle is
            // placed at width/2 + center.X.
            var center = new Point(GridDrawer.CenterOffset.X * width, GridDrawer.CenterOffset.Y * height);
            var cp = new Point(0, 0);
           
            // Taking keyboard focus on each render lets the G and Ctrl key handlers receive keys.
            System.Windows.Input.Keyboard.Focus(this);
            if (Camera == null)
            {
                return;
            }

            Rect? cr = null;
            if(CropViewModel != null && CropViewModel.IsCropDefined)
            {
                var r = CropViewModel.NormalizedCrop;
                // The normalised crop rectangle is converted to pixels of the unzoomed view.
                cr = new Rect(r.Left * width, r.Top * height, r.Width * width, r.Height * height);
            }

            if (Camera != null && Camera.LiveViewZoom != LiveViewZoom.None)
            {
                var c = new Point((Camera.LiveViewZoomRect.Left + Camera.LiveViewZoomRect.Right) / 2,
                                     (Camera.LiveViewZoomRect.Top + Camera.LiveViewZoomRect.Bottom) / 2);
                // In zoom mode the view is five times larger and shifted so the zoom rectangle's
                // centre sits in the middle: with width 1000 and zoom centre x 0.6, cp.X is
                // -5*1000*0.1 = -500.
                cp.X = -5 * width * (c.X - 0.5);
                cp.Y = -5 * height * (c.Y - 0.5);
                center.X = cp.X + 5 * center.X;
                center.Y = cp.Y + 5 * center.Y;
                if (cr != null)
                {
                    var r = cr.Value;
                    // Scales the crop rectangle fivefold about the view centre, then shifts by cp:
                    // with width 1000, cp.X 0 and left edge 500, the result is 2500 - 2000 = 500,
                    // so the middle stays put.
                    cr = new Rect(r.Left * 5 + cp.X - 4 * width / 2, r.Top * 5 + cp.Y - 4 * height / 2, r.Width * 5, r.Height * 5);
                }
            }
            _centerControl.SetPos(new Point(width / 2 + center.X, height / 2 + center.Y));

            _gridDrawer.Zoom = m_dZoom;
            _gridDrawer.Render(drawingContext, width, height, center, cr);

            if (Visualizer != null)
            {
                DrawLiveViewInfo(drawingContext);
            }
            drawingContext.Pop();
        }

        /// <summary>
        /// Draws a badge with the triangle at the visualizer's top-left corner, adds a DOF label
        /// when DoFPreview is on, and draws a zoom map in the bottom-right corner while zoomed.
        /// </summary>
        void DrawLiveViewInfo(DrawingContext drawingContext)
        {
            var fh = AdornedElement.DesiredSize.Height;
            var fw = AdornedElement.DesiredSize.Width;
            var pen = new Pen(Brushes.White, 2);
            var pos = Visualizer.TopLeft;
            var bgroundBrush = _dofDisabledBrush;

            drawingContext.PushTransform(new TranslateTransform(pos.X, pos.Y));
            drawingContext.DrawRoundedRectangle(_dofEnabledBrush, null, new Rect(7, 7, 39, 22), 2, 2);
            drawingContext.PushTransform(new TranslateTransform(-6, 0));
            // The triangle is drawn 1.5 times larger and shifted 6 pixels left inside the first
            // badge.
            drawingContext.PushTransform(new ScaleTransform(1.5, 1.5));
            drawingContext.DrawGeometry(Brushes.White, null, _triangle);
            drawingContext.Pop();
            drawingContext.Pop();

            var formattedText = new FormattedText("DOF", CultureInfo.GetCultureInfo("en-us"),
                                                        FlowDirection.LeftToRight, new Typeface("DOF"), 14,
                                                        Brushes.White);
            if (Camera != null && Camera.DoFPreview)
            {
                bgroundBrush = _dofEnabledBrush;
                drawingContext.DrawRoundedRectangle(bgroundBrush, null, new Rect(52, 7, 39, 22), 2, 2);
                drawingContext.DrawText(formattedText, new Point(58, 10));
            }
            // Removes the top-left translation, so the zoom map is drawn in the adorner's own
            // coordinates.
            drawingContext.Pop();

            var p = Visualizer.BottomRight;

            if (Camera == null || Camera.LiveViewZoom == LiveViewZoom.None)
            {
                return;
            }
            // Keeps the map 10 pixels in from the bottom-right corner.
            p.Offset(-10, -10);

            pen.DashStyle = null;
            
            const double mapWidth = 100;
            // The map is 100 pixels wide and keeps the image's aspect ratio: a 600x800 image gives
            // a 100x75 map.
            var mapHeight = (fh / fw) * 100;
            drawingContext.DrawRectangle(_dofEnabledBrush, pen, new Rect(p.X - mapWidth, p.Y - mapHeight, mapWidth, mapHeight));
            // The white inner rectangle shows the normalised zoom rectangle on the map; a left
            // edge of 0.4 and width of 0.2 put it 40 pixels into the map and make it 20 pixels
            // wide.
            var innerRect = new Rect(p.X - mapWidth + Camera.LiveViewZoomRect.Left * mapWidth,
                                     p.Y - mapHeight + Camera.LiveViewZoomRect.Top * mapHeight,
                                     Camera.LiveViewZoomRect.Width * mapWidth, Camera.LiveViewZoomRect.Height * mapHeight);
            drawingContext.DrawRectangle(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White), null, innerRect);
        }

        public IImageVisualizer Visualizer { private get; set; }

        /// <summary>
        /// Values within 0.00001 of zero are ignored and the previous zoom is kept; the result is
        /// true either way.
        /// </summary>
        public bool SetZoomLevel(double in_dZoom)
        {
            if (Math.Abs(in_dZoom) > 0.00001)
            {
                m_dZoom = in_dZoom;
            }
            return true;
        }

        /// <summary>
        /// The image is not used; the method always reports success.
        /// </summary>
        public bool ImageUpdated(BitmapSource image, bool isMainImage)
        {
            return true;
        }

	    private IDisposable _mouseDragSubscription;
    }
}
