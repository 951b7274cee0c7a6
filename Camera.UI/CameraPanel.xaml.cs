/*
 * Provides a camera panel's battery indicator, two binding converters and an adorner that picks a
 * white-balance sample point from the shown image. WBConverter turns a value into an image path.
 * QualityConverter parses a '+'-joined pair of '/'-separated token triples into visibilities or
 * short labels chosen by the converter parameter. The adorner keeps a Bgr24 copy of the image
 * passed to ImageUpdated. On mouse move it shows, in a popup, the colour of the pixel nearest the
 * per-channel median of a window around the pointer; a left click sends that pixel's position,
 * scaled to 0..1, to SetCustomWBCommand. SetZoomLevel must track the display zoom so that pointer
 * positions map to image pixels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Camera;
using Common;
using Common.Utils;
using Microsoft.Win32;
using System.Windows.Threading;
using Common.Tools;

namespace Camera.UI {
    /// <summary>
    /// Interaction logic for CameraPanel.xaml
    /// </summary>
    public partial class CameraPanel : UserControl {
        public CameraPanel() {
            InitializeComponent();
        }


        /// <summary>
        /// The segments add up as the level rises: 55 shows low, medium and high but not full, and
        /// 0 hides all four.
        /// </summary>
        private void UpdateBattery(uint level) {
            pathBatteryLow.Visibility = (level >= 1) ? Visibility.Visible : Visibility.Hidden;
            pathBatteryMedium.Visibility = (level >= 30) ? Visibility.Visible : Visibility.Hidden;
            pathBatteryHigh.Visibility = (level >= 50) ? Visibility.Visible : Visibility.Hidden;
            pathBatteryFull.Visibility = (level >= 80) ? Visibility.Visible : Visibility.Hidden;
        }
    }

    [ValueConversion(typeof(string), typeof(ImageSource))]
    public class WBConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            // The path is built by string concatenation, e.g. "Auto" gives
            // "Resources/Images/WB/WB_Auto.png"; a non-string value throws InvalidCastException at
            // the cast.
            return "Resources/Images/WB/WB_" + (string)value + ".png";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            return null;
        }
    }

    /// <summary>
    /// The converter parameter picks what is returned. The first three parameters only search for
    /// substrings; the rest need a value with exactly two token triples.
    /// </summary>
    public class QualityConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            if (value == null || parameter == null) {
                return null;
            }

            string qualityVal = value.ToString();

            // Computed before the parameter is checked, but used only by the parameters handled
            // after the substring tests.
            string[] tokens = qualityVal.Split('+');

            string par = parameter.ToString();

            if ( par == "BothFormats" ) {
                // Matches "RAW" and "JPEG" anywhere in the string and is case-sensitive. Here a
                // miss gives Collapsed, while the two single-format tests below give Hidden, which
                // keeps their layout space.
                if ( qualityVal.IndexOf("RAW",0) >= 0 && qualityVal.IndexOf("JPEG", 0) >= 0 ) {
                    return Visibility.Visible;
                }
                else {
                    return Visibility.Collapsed;
                }
            }
            else if ( par == "RawVisibility") {
                if( qualityVal.IndexOf("RAW", 0) >= 0) {
                    return Visibility.Visible;
                }
                else {
                    return Visibility.Hidden;
                }
            }
            else if ( par == "JpegVisibility") {
                if (qualityVal.IndexOf("JPEG", 0) >= 0) {
                    return Visibility.Visible;
                }
                else {
                    return Visibility.Hidden;
                }
            }

            // Every later parameter needs exactly one '+', so a single-format value such as
            // "L/JPEG/F" returns null for all of them.
            if (tokens.Length != 2) {
                return null;
            }

            // The variable names do not fix which half is which; the checks below choose by the
            // middle token, so either order of the halves works.
            string[] jpegTokens = tokens[1].Split('/');
            string[] rawTokens = tokens[0].Split('/');

            string[] jpgTokens = null;
            string[] rTokens = null;

            // Example: "L/JPEG/F+M/RAW/N" puts [M,RAW,N] in jpegTokens and [L,JPEG,F] in
            // rawTokens, so jpgTokens becomes the first half and rTokens the second.
            if (jpegTokens.Length == 3 && jpegTokens[1] == "JPEG") {
                jpgTokens = jpegTokens;
            }
            else if (rawTokens.Length == 3 && rawTokens[1] == "JPEG") {
                jpgTokens = rawTokens;
            }

            if (jpegTokens.Length == 3 && jpegTokens[1] == "RAW") {
                rTokens = jpegTokens;
            }
            else if (rawTokens.Length == 3 && rawTokens[1] == "RAW") {
                rTokens = rawTokens;
            }

            // The fine and normal checks test the third token for "F" or "N"; a missing triple or
            // any other letter gives Collapsed.
            if (par == "JpegFineVisibility") {
                if (jpgTokens != null && jpgTokens.Length == 3 && jpgTokens[2] == "F") {
                    return Visibility.Visible;
                }
                else {
                    return Visibility.Collapsed;
                }
            }
            else if (par == "JpegNormalVisibility") {
                if (jpgTokens != null && jpgTokens.Length == 3 && jpgTokens[2] == "N") {
                    return Visibility.Visible;
                }
                else {
                    return Visibility.Collapsed;
                }
            }
            else if (par == "JpegSize") {
                if (jpgTokens != null && jpgTokens.Length == 3) {
                    return jpgTokens[0];
                }
                else {
                    return null;
                }
            }
            else if (par == "RawSize") {
                if (rTokens != null && rTokens.Length == 3) {
                    if (rTokens[0] == "L") {
                        return null;
                    }

                    return "s";
                }
                else {
                    return null;
                }
            }
            else if (par == "RawParameter") {
                if (rTokens != null && rTokens.Length == 3) {
                    if (rTokens[0] == "L") {
                        return null;
                    }
                    else if (rTokens[0] == "M") {
                        return "1";
                    }
                    else {
                        return "2";
                    }
                }
                else {
                    return null;
                }
            }

            // Any parameter not handled above ends here with null.
            return null;
        }


        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            return null;
        }
    }

    public class CustomWBAdorner : Adorner, Common.Tools.IToolAdorner {
        public IImageVisualizer Visualizer { private get; set; }
        
        /// <summary>
        /// The window runs from the pointer minus 20 up to the pointer plus 19 on each axis, so it
        /// covers at most 40x40 = 1600 pixels.
        /// </summary>
        private const int MEDIAN_RADIUS = 20;

        /// <summary>
        /// Hides the inherited DataContext. It is null when the constructor argument is not an
        /// ICameraViewModel, and in that case clicks do nothing.
        /// </summary>
        private new ICameraViewModel DataContext = null;
        /// <summary>
        /// Display units per image pixel; mouse positions are divided by it to get image
        /// coordinates.
        /// </summary>
        private double _dZoom;

        /// <summary>
        /// Rows of _stride bytes, three bytes per pixel in B, G, R order, as produced by
        /// InitFromImage.
        /// </summary>
        private byte[] _pixelBuffer;
        private int _width;
        private int _height;
        private int _stride;
        private System.Windows.Controls.Primitives.Popup _panel;
        private VisualCollection visualChildren;
        private Color _medianColor;
        /// <summary>
        /// The last shown point and colour, kept so that tiny changes do not rewrite the popup
        /// text.
        /// </summary>
        private Point _prevMousePoint;

        /// <summary>
        /// A null image keeps the previous buffer. isMainImage is not read, and the method returns
        /// true in every case.
        /// </summary>
        public bool ImageUpdated(BitmapSource image, bool isMainImage) {
            if (image != null) {
                InitFromImage(image);
            }

            return true;
        }

        public bool SetZoomLevel(double in_dZoom) {
            // Values near zero are ignored, which keeps the mouse handlers from dividing by zero.
            if (Math.Abs(in_dZoom) > 0.00001) {
                _dZoom = in_dZoom;
            }
            return true;
        }

        #region Defalult logic is required for dispose adorned element.
        /// <summary>
        /// The popup is the only visual child, held so that it belongs to the adorner's visual
        /// tree.
        /// </summary>
        protected override int VisualChildrenCount {
            get {
                return visualChildren.Count;
            }
        }

        protected override Visual GetVisualChild(int index) {
            return visualChildren[index];
        }
        #endregion

        public CustomWBAdorner(UIElement adornedElement, object dataContext) : base(adornedElement) {
            visualChildren = new VisualCollection(this);

            MouseLeftButtonDown += this.OnMouseLBDown;
            MouseMove += this.OnMouseMove;
            MouseLeave += (s, e) => {
                _panel.IsOpen = false;
            };

            Cursor = Utils.CreateCursorFromResource("Camera.UI", "Resources/Cursors/pipette.cur");
            _dZoom = 1.0;

            DataContext = dataContext as ICameraViewModel;

            _panel = new System.Windows.Controls.Primitives.Popup();
            _panel.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
            _panel.PlacementTarget = this;
            _panel.Cursor = Cursor;
            // The text box is disabled so that it only displays text and does not take input.
            _panel.Child = new System.Windows.Controls.TextBox() { Text = "", Cursor = Cursor, IsEnabled = false };

            visualChildren.Add(_panel);
        }

        private void InitFromImage(BitmapSource image) {
            if (image == null) {
                return;
            }

            // Forcing Bgr24 makes every pixel exactly three bytes, which the x * 3 indexing in
            // CalculateMedianPoint depends on.
            if (image.Format != PixelFormats.Bgr24) {
                image = new FormatConvertedBitmap(image, PixelFormats.Bgr24, null, 0.0);
            }

            _width = image.PixelWidth;
            _height = image.PixelHeight;
            // No row padding, e.g. width 1001 gives (1001 * 24 + 7) / 8 = 3003 bytes.
            _stride = (image.PixelWidth * image.Format.BitsPerPixel + 7) / 8;

            // The buffer is reused when the size is unchanged, so repeated frames of the same
            // dimensions do not reallocate.
            if ((_pixelBuffer == null ? 0 : _pixelBuffer.Length) != _stride * _height) {
                _pixelBuffer = new byte[_stride * _height];
            }

            image.CopyPixels(_pixelBuffer, _stride, 0);
            // A synthetic move event refreshes the popup for the new image at the current pointer
            // position.
            OnMouseMove(this, new MouseEventArgs(Mouse.PrimaryDevice, Environment.TickCount));
        }

        private void OnMouseMove(object sender, MouseEventArgs e) {
            // At zoom 0.5, a pointer at (100, 40) maps to image pixel (200, 80).
            Point imagePoint = new Point(e.GetPosition(this).X / _dZoom, e.GetPosition(this).Y / _dZoom);

            Point medianPoint;
            Color medianColor;
            if (CalculateMedianPoint(imagePoint, out medianPoint, out medianColor)) {
                _panel.IsOpen = true;
                string colorStr = string.Format("RGB ({0}, {1}, {2})", medianColor.R.ToString(), medianColor.G.ToString(), medianColor.B.ToString());

                // The text changes only if the point moved more than one pixel or the summed RGB
                // difference exceeds 3; (10,10,10) to (11,12,11) sums to 4, so it updates.
                if ((_prevMousePoint - imagePoint).Length > 1 || Math.Abs(medianColor.R - _medianColor.R) + Math.Abs(medianColor.G - _medianColor.G) + Math.Abs(medianColor.B - _medianColor.B) > 3) {
                    (_panel.Child as System.Windows.Controls.TextBox).Text = colorStr;
                }

                // position
                _panel.VerticalOffset = e.GetPosition(this).Y - 16 - 24;
                // Placement is Relative to the adorner, so the popup sits 40 units above and 38 to
                // the right of the pointer.
                _panel.HorizontalOffset = e.GetPosition(this).X + 32 + 6;

                // update values.
                _prevMousePoint = imagePoint;
                _medianColor = medianColor;
            }
            else {
                _panel.IsOpen = false;
            }
        }

        private void OnMouseLBDown(object sender, MouseButtonEventArgs e) {
            Point imagePoint = new Point(e.GetPosition(this).X / _dZoom, e.GetPosition(this).Y / _dZoom);

            Point medianPoint;
            Color medianColor;
            if (!CalculateMedianPoint(imagePoint, out medianPoint, out medianColor)) {
                return;
            }

            // Scales to fractions of the image size, e.g. pixel (300, 200) in a 600x400 image
            // gives (0.5, 0.5).
            medianPoint.X = medianPoint.X / _width;
            medianPoint.Y = medianPoint.Y / _height;

            if (DataContext != null) {
                if (DataContext.SetCustomWBCommand != null && DataContext.SetCustomWBCommand.CanExecute(medianPoint)) {
                    DataContext.SetCustomWBCommand.Execute(medianPoint);
                }
            }
        }

        protected override void OnRender(DrawingContext drawingContext) {
            // The transparent fill over the whole adorned element makes the adorner hit-testable
            // everywhere, so it gets mouse events across the image.
            SolidColorBrush brush = new SolidColorBrush(Colors.Transparent);
            drawingContext.DrawRectangle(brush, null, new Rect(0, 0, this.AdornedElement.RenderSize.Width, this.AdornedElement.RenderSize.Height));
        }

        #region Median values support

        /// <summary>
        /// Returns false when no image is loaded or the window lies wholly outside the image.
        /// Otherwise it returns the sampled pixel closest to the per-channel median and that
        /// pixel's image coordinates.
        /// </summary>
        private bool CalculateMedianPoint(Point imagePoint, out Point medianPoint, out Color medianColor) {
            medianPoint = imagePoint;
            medianColor = new Color();

            if (_pixelBuffer == null) {
                return false;
            }

            int iX = (int)imagePoint.X;
            int iY = (int)imagePoint.Y;

            // Row 0 counts blue, row 1 green and row 2 red, following the byte order in the
            // buffer.
            int[,] hist = new int[3, 256];

            List<Color> candidColors = new List<Color>();
            List<Point> candidPoints = new List<Point>();
            int count = 0;

            for (int y = iY - MEDIAN_RADIUS; y < iY + MEDIAN_RADIUS; ++y) {
                if (y < 0 || y >= _height) {
                    continue;
                }

                int baseIdx = y * _stride;
                for (int x = iX - MEDIAN_RADIUS; x < iX + MEDIAN_RADIUS; ++x) {
                    if (x < 0 || x >= _width) {
                        continue;
                    }

                    int idx = baseIdx + x * 3;

                    candidColors.Add(Color.FromRgb(_pixelBuffer[idx + 2], _pixelBuffer[idx + 1], _pixelBuffer[idx + 0]));
                    candidPoints.Add(new Point(x, y));

                    for (int i = 0; i < 3; ++i) {
                        ++hist[i, _pixelBuffer[idx + i]];
                    }
                    ++count;
                }
            }

            int[] accum = new int[3];
            int[] mean = { -1, -1, -1 };

            if (count == 0) {
                return false;
            }

            // Half the sample count is the median threshold: with 1600 pixels, the first bin where
            // a channel's running total reaches 800 is that channel's median.
            count /= 2;

            for (int i = 0; i < 256; ++i) {
                for (int j = 0; j < 3; ++j) {
                    if (mean[j] == -1) {
                        accum[j] += hist[j, i];

                        if (accum[j] >= count) {
                            mean[j] = i;
                        }
                    }
                }
            }

            int minId = -1;
            int minValue = int.MaxValue;

            // find minimum distance from mean input
            for (int i = 0; i < candidColors.Count; ++i) {
                // Index 0 of mean is blue, so it is compared with B. The distance is the sum of
                // absolute channel differences, and on ties the earlier pixel in row-major scan
                // order wins.
                int val = Math.Abs(mean[0] - candidColors[i].B) + Math.Abs(mean[1] - candidColors[i].G) + Math.Abs(mean[2] - candidColors[i].R);
                if (minValue > val) {
                    minValue = val;
                    minId = i;
                }
            }

            if (minId < 0) {
                return false;
            }

            medianColor = candidColors[minId];
            medianPoint = candidPoints[minId];

            return true;
        }
        #endregion
    }
}
