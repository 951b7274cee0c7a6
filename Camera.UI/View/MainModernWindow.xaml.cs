/*
 * Keeps the window's top edge inside the vertical work area of its current monitor, and exposes
 * whether a data context is set as a bindable property. Clamping runs when the source is
 * initialized, when the window becomes visible and when its state changes. It also runs, queued
 * through the dispatcher, when display settings or the work area change. ClampToWorkArea reads the
 * monitor work area in device pixels, converts it to device-independent units, and passes the
 * window's normal-state bounds to WindowPlacementRules.ClampTop. The static system-event
 * subscriptions are removed in OnClosed.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Camera.UI.Annotations;
using Microsoft.Win32;

namespace Camera.UI.View
{
	public partial class MainModernWindow : INotifyPropertyChanged
	{
		/// <summary>
		/// Backing field for HasDataContext, written only through the property setter so change
		/// notifications fire.
		/// </summary>
		private bool hasDataContext;

		public MainModernWindow()
        {
            InitializeComponent();

            DataContextChanged += MainModernWindowDataContextChanged;
            SourceInitialized += (s, e) => ClampToWorkArea();
            IsVisibleChanged += (s, e) =>
            {
                if (IsVisible)
                    ClampToWorkArea();
            };
            StateChanged += (s, e) => ClampToWorkArea();
            SystemEvents.DisplaySettingsChanged += DisplaySettingsChanged;
            SystemParameters.StaticPropertyChanged += SystemParametersChanged;
		}

		public bool HasDataContext
		{
			get { return hasDataContext; }
			set
			{
				// Notifies only on an actual change, so replacing one non-null data context with
				// another raises nothing.
				if (value != hasDataContext)
				{
					hasDataContext = value;
					OnPropertyChanged("HasDataContext");
				}
			}
		}

		private void MainModernWindowDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
            HasDataContext = e.NewValue != null;
            
		}

        private void DisplaySettingsChanged(object sender, EventArgs e)
        {
            // Queued with BeginInvoke so the clamp runs on the window's dispatcher thread after
            // this handler returns.
            Dispatcher.BeginInvoke(new Action(ClampToWorkArea));
        }

        private void SystemParametersChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only work-area changes matter here; any other system parameter change is ignored.
            if (e.PropertyName == "WorkArea")
            {
                Dispatcher.BeginInvoke(new Action(ClampToWorkArea));
            }
        }

        private void ClampToWorkArea()
        {
            // 1) 핸들 없음 → 즉시 탈출
            IntPtr handle = new WindowInteropHelper(this).Handle;
            // Before SourceInitialized the window has no handle, so calls that early do nothing.
            if (handle == IntPtr.Zero)
                return;  // 핸들이 없으면 패스

            PresentationSource source = PresentationSource.FromVisual(this);
            if (source == null)
                return;

            var target = source.CompositionTarget;
            if (target == null)
                return;

            // 2) DPI 변환 행렬
            Matrix dpiMatrix = target.TransformFromDevice;

            // 3) WorkArea 정보
            var info = new NativeMethods.MONITORINFO { cbSize = Marshal.SizeOf(typeof(NativeMethods.MONITORINFO)) };
            if (!NativeMethods.GetMonitorInfo(NativeMethods.MonitorFromWindow(handle, 2), ref info))
                return;

            // Only the vertical bounds are converted; for example, at 150% scaling a work bottom
            // of 1080 device pixels becomes 720 units.
            double workTop = dpiMatrix.Transform(new Point(0, info.rcWork.Top)).Y;
            double workBottom = dpiMatrix.Transform(new Point(0, info.rcWork.Bottom)).Y;

            // 4) 복원 위치(Restore) 선택
            Rect rect = WindowState == WindowState.Normal && !double.IsNaN(Top)
                ? new Rect(Left, Top, Width, Height)
                : RestoreBounds;

            // Live Left/Top are used only in the normal state with Top set; otherwise
            // RestoreBounds supplies the remembered position, and an empty rect stops the clamp.
            if (rect.IsEmpty)
                return;

            double top = WindowPlacementRules.ClampTop(rect.Top, rect.Height, workTop, workBottom);
            // Shifts under one unit are skipped, so Top is not rewritten for rounding-level
            // differences.
            if (Math.Abs(top - rect.Top) < 1)
                return;

            Top = top;
        }

		protected override void OnClosing(CancelEventArgs e)
		{
			DataContextChanged -= MainModernWindowDataContextChanged;
			base.OnClosing(e);
		}

		protected override void OnClosed(EventArgs e)
		{
			// Static events keep a reference to this window until detached, so both handlers are
			// removed once it closes.
			SystemEvents.DisplaySettingsChanged -= DisplaySettingsChanged;
			SystemParameters.StaticPropertyChanged -= SystemParametersChanged;
			base.OnClosed(e);
		}

		public event PropertyChangedEventHandler PropertyChanged;

		[NotifyPropertyChangedInvocator]
		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
