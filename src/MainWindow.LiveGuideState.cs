using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Alletia;

sealed partial class MainWindow : Window
{
    /// <summary>
    /// The live guide's state. ShowLive creates one per visit and fills these in; the handlers in
    /// MainWindow.LiveGuide.cs read them.
    /// </summary>
    sealed partial class LiveGuide
    {
        internal MainWindow? main;
        /// <summary>Horizontal scroll bar under the rows; its value is the guide's x offset in pixels.</summary>
        internal ScrollBar? bar;
        internal TextBlock? title, when, desc;
        internal StackPanel? buttons;
        /// <summary>The channels of the selected group, in the order the rows show them.</summary>
        internal List<Channel> shown = [];
        /// <summary>Where a Shift-click range starts.</summary>
        internal Channel? anchor;
        internal ListBox? rows, groups;
        /// <summary>The real groups after the three built-in ones: category id and shown name.</summary>
        internal List<(string id, string name)>? groupList;
        internal List<Channel>? all;

        /// <summary>Scrolls the guide so that x (pixels from GuideRow.From) is at the left edge.</summary>
        internal void ScrollTo(double x)
        {
            bar!.Value = Math.Clamp(x, bar.Minimum, bar.Maximum);
            FitBar();
        }

        /// <summary>
        /// Fits the scroll bar to the guide's whole time span and the width the programme area has
        /// now, and repaints the rows and the ruler at the bar's position.
        /// </summary>
        internal void FitBar()
        {
            double view = Math.Max(0, rows!.ActualWidth - GuideRow.Head);
            double total = (GuideRow.To - GuideRow.From).TotalMinutes * GuideRow.Px;
            bar!.ViewportSize = view;
            bar.Maximum = Math.Max(0, total - view);
            GuideRow.Offset = bar.Value;
            GuideRow.Changed?.Invoke();
        }
    }
}
