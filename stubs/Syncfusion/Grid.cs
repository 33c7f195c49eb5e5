// Stands in for Syncfusion.SfGrid.WPF (paid): the data grid, its auto-scroller and events, on WPF's DataGrid.
using System;
using System.Collections;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.Grid")]

namespace Syncfusion.UI.Xaml.Grid
{
    public class SfDataGrid : DataGrid
    {
        private AutoScroller autoScroller;

        public event EventHandler<AddNewRowInitiatingEventArgs> AddNewRowInitiating;
        public event EventHandler<GridItemsSourceChangedEventArgs> ItemsSourceChanged;

        public System.ComponentModel.ICollectionView View => Items;

        public AutoScroller AutoScroller
        {
            get { return autoScroller; }
            set { autoScroller = value; value.Grid = this; }
        }

        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            base.OnItemsSourceChanged(oldValue, newValue);
            ItemsSourceChanged?.Invoke(this, new GridItemsSourceChangedEventArgs());
        }

        protected override void OnInitializingNewItem(InitializingNewItemEventArgs e)
        {
            base.OnInitializingNewItem(e);
            AddNewRowInitiating?.Invoke(this, new AddNewRowInitiatingEventArgs());
        }
    }

    public class AddNewRowInitiatingEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Empty in this stub, while Syncfusion's arguments carry the old and new items source.
    /// </summary>
    public class GridItemsSourceChangedEventArgs : EventArgs
    {
    }

    public enum AutoScrollOrientation
    {
        Vertical = 1
    }

    /// <summary>Scrolls its grid: VScrollBar.Value = VScrollBar.Maximum shows the last rows.</summary>
    public class AutoScroller
    {
        internal SfDataGrid Grid;

        public AutoScrollOrientation AutoScrolling { get; set; }

        /// <summary>
        /// Looks up the scroll viewer that WPF's DataGrid template names DG_ScrollViewer. Before
        /// the template is applied this is null, and so is VScrollBar.
        /// </summary>
        public ScrollViewer VisualContainer => Grid?.Template?.FindName("DG_ScrollViewer", Grid) as ScrollViewer;

        public VerticalScroll VScrollBar => VisualContainer == null ? null : new VerticalScroll(VisualContainer);
    }

    public class VerticalScroll
    {
        private readonly ScrollViewer viewer;

        internal VerticalScroll(ScrollViewer viewer) { this.viewer = viewer; }

        public double Maximum => viewer.ScrollableHeight;

        public double Value
        {
            get { return viewer.VerticalOffset; }
            set { viewer.ScrollToVerticalOffset(value); }
        }
    }
}
