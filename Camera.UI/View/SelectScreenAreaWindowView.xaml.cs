/*
 * Runs a rubber-band selection over one screen. Init must be called first to place the window and
 * remember the screen. The left button starts a drag and captures the mouse, moves redraw the
 * rectangle, and the release turns the drag into a rectangle in that screen's pixels and closes
 * with true. dragStart holds the canvas point of the press and is null whenever no drag is
 * running.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Screen = System.Windows.Forms.Screen;

namespace Camera.UI.View
{
    /// <summary>
    /// Covers a screen and lets the user drag a rectangle over it; the result is in pixels of
    /// that screen. Escape cancels.
    /// </summary>
    public partial class SelectScreenAreaWindowView : Window
    {
        private Screen screen;
        private Point? dragStart;

        public SelectScreenAreaWindowView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Top-left corner of the selection, relative to the screen.
        /// </summary>
        public Point RectPoint { get; private set; }

        public double AreaWidth { get; private set; }

        public double AreaHeight { get; private set; }

        /// <summary>
        /// Places the window over the whole screen.
        /// </summary>
        public void Init(Screen targetScreen)
        {
            screen = targetScreen;
            Left = targetScreen.Bounds.Left;
            Top = targetScreen.Bounds.Top;
            Width = targetScreen.Bounds.Width;
            Height = targetScreen.Bounds.Height;
        }

        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Canvas coordinates are used while dragging because the rectangle is positioned on
            // SelectionCanvas.
            dragStart = e.GetPosition(SelectionCanvas);
            SelectionRectangle.Visibility = Visibility.Visible;
            UpdateRectangle(dragStart.Value);
            // Capturing the mouse keeps move and release events coming to this window even when
            // the pointer leaves it.
            CaptureMouse();
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (dragStart != null)
                UpdateRectangle(e.GetPosition(SelectionCanvas));
        }

        private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (dragStart == null)
                return;
            ReleaseMouseCapture();
            // Both ends are turned into screen coordinates before the screen's origin is
            // subtracted. Example: Bounds starting at x 1920 and a drag from screen x 2100 back to
            // 2000 give RectPoint.X 80 and AreaWidth 100.
            Point start = PointToScreen(dragStart.Value);
            Point end = PointToScreen(e.GetPosition(SelectionCanvas));
            dragStart = null;
            RectPoint = new Point(Math.Min(start.X, end.X) - screen.Bounds.Left, Math.Min(start.Y, end.Y) - screen.Bounds.Top);
            AreaWidth = Math.Abs(end.X - start.X);
            AreaHeight = Math.Abs(end.Y - start.Y);
            // When the window was shown with ShowDialog, setting DialogResult closes it, and
            // ShowDialog returns this value.
            DialogResult = true;
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                DialogResult = false;
        }

        private void UpdateRectangle(Point current)
        {
            // Min and Abs let the drag go in any direction: the corner placed is always the
            // upper-left one and the size is never negative.
            Point start = dragStart ?? current;
            Canvas.SetLeft(SelectionRectangle, Math.Min(start.X, current.X));
            Canvas.SetTop(SelectionRectangle, Math.Min(start.Y, current.Y));
            SelectionRectangle.Width = Math.Abs(current.X - start.X);
            SelectionRectangle.Height = Math.Abs(current.Y - start.Y);
        }
    }
}
