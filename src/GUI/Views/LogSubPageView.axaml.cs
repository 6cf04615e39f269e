using System;
using Avalonia.Controls;

namespace ZalleZo.LocalApp.GUI.Views;

public partial class LogSubPageView : UserControl
{
	public LogSubPageView()
	{
		InitializeComponent();
		// Keep following the newest log lines while the view is scrolled to the bottom
		logScrollViewer.ScrollChanged += (sender, e) =>
		{
			// Ignore scrolls that didn't grow or shrink the content.
			if (e.ExtentDelta == Avalonia.Vector.Zero)
				return;
			// The max bottom offset before this extent change; e.g. extent 1000, viewport 400,
			// delta 50 gives 550, the old bottom.
			var distanceFromBottom = Math.Max(logScrollViewer.Extent.Height - logScrollViewer.Viewport.Height, 0) - e.ExtentDelta.Y;
			if (logScrollViewer.Offset.Y == distanceFromBottom || distanceFromBottom <= 0)
			{
				logScrollViewer.ScrollToEnd();
			}
		};
	}
}
