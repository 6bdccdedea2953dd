/*
 * Shows an IList one page at a time in a DataGrid declared as content of this control, with first,
 * previous, next and last buttons. Content written inside the control goes into the template
 * panel's Children. On Loaded, the DataGrid and any IDataGridPostProcessor among those children
 * are picked up. Refresh stores the list, works out the page count and shows page 1. Every button
 * handler goes through SetPage, which slices the list and, when a post-processor is present,
 * passes the slice through it. SetPage does nothing until Loaded has found a DataGrid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace BelraNor.Shell.Controls
{
    /// <summary>
    /// Interaction logic for PaginatedDataGrid.xaml
    /// </summary>
    [ContentProperty("Children")]
    public partial class PaginatedDataGrid : UserControl
    {
        #region Dependency Properties
        /// <summary>
        /// Page numbers are 1-based once a list is loaded, and Refresh sets 0 when the list is
        /// null.
        /// </summary>
        private static DependencyProperty PageIndexProperty = DependencyProperty.Register("PageIndex", typeof(int), typeof(PaginatedDataGrid));

        private static DependencyProperty NumberOfPagesProperty = DependencyProperty.Register("NumberOfPages", typeof(int), typeof(PaginatedDataGrid));

        /// <summary>
        /// Defaults to 20 rows per page and is read both when counting pages in Refresh and when
        /// slicing in SetPage.
        /// </summary>
        public static DependencyProperty ItemsPerPageProperty = DependencyProperty.Register("ItemsPerPage", typeof(int), typeof(PaginatedDataGrid), new PropertyMetadata(20));

        public static DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IList), typeof(PaginatedDataGrid), new PropertyMetadata());

        public static DependencyPropertyKey ChildrenProperty = DependencyProperty.RegisterReadOnly("Children", typeof(UIElementCollection), typeof(PaginatedDataGrid), new PropertyMetadata());
        #endregion

        #region Members
        DataGrid DataGrid;
        IDataGridPostProcessor PostProcessor;

        public int PageIndex 
        {
            get { return (int)GetValue(PageIndexProperty); }
            set { SetValue(PageIndexProperty, value); }
        }

        public int NumberOfPages
        {
            get { return (int)GetValue(NumberOfPagesProperty); }
            set { SetValue(NumberOfPagesProperty, value); }
        }

        public int ItemsPerPage
        {
            get { return (int)GetValue(ItemsPerPageProperty); }
            set { SetValue(ItemsPerPageProperty, value); }
        }

        public IList ItemsSource
        {
            get { return (IList)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public UIElementCollection Children
        {
            get
            {
                return (UIElementCollection)GetValue(ChildrenProperty.DependencyProperty);
            }

            private set { SetValue(ChildrenProperty, value); }
        }
        #endregion
        /// <summary>
        /// The designer does not load the XAML, so Children gets its own empty collection there to
        /// keep the content property usable.
        /// </summary>
        public PaginatedDataGrid()
        {
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                Children = new UIElementCollection(this, this);
                return;
            }

            Loaded += PagingControl_Loaded;
            
            InitializeComponent();

            // Children is the template panel's own collection, so elements declared as this
            // control's content are added straight into DataGridPart.
            Children = DataGridPart.Children;
        }

        void PagingControl_Loaded(object sender, RoutedEventArgs e)
        {

            // Refresh runs as soon as the DataGrid is reached, so a post-processor listed after
            // the grid is not yet set when the first page is shown.
            foreach (var child in Children)
            {
			    var dataGrid = child as DataGrid;
			    if (dataGrid != null)
				{
					DataGrid = dataGrid;
					Refresh(ItemsSource);
				}
				else
				{
					var processor = child as IDataGridPostProcessor;
					if (processor != null)
					{
						PostProcessor = processor;
					}
				}
            }
        }

        public void Refresh<T>(IList<T> source)
        {
            Refresh((IList)source);
        }

        public void Refresh(IList source)
        {
            if (source != null)
            {
                ItemsSource = source;
                // Example: 45 items at 20 per page gives ceil(2.25) = 3 pages. An empty list gives
                // 0, which is raised to 1 so there is always a page to show, and the bar is then
                // hidden.
                NumberOfPages = Math.Max(Convert.ToInt32(Math.Ceiling((double)ItemsSource.Count / (double)ItemsPerPage)), 1);
                PaginationBar.Visibility = NumberOfPages == 1 ? Visibility.Collapsed : Visibility.Visible;
                SetPage(1);
            }
            else
            {
                // A null source leaves the grid's current rows and the button states untouched,
                // because SetPage is not called.
                NumberOfPages = 0;
                PageIndex = 0;
            }
        }

        public void PreviousPage_Click(System.Object sender, System.EventArgs e)
        {
            SetPage(Math.Max(PageIndex - 1, 1));
        }

        public void NextPage_Click(System.Object sender, System.EventArgs e)
        {
            // Clamped to NumberOfPages so that Next never passes the last page.
            SetPage(Math.Min(PageIndex + 1, NumberOfPages));
        }

        public void FirstPage_Click(System.Object sender, System.EventArgs e)
        {
            SetPage(1);
        }

        public void LastPage_Click(System.Object sender, System.EventArgs e)
        {
            SetPage(NumberOfPages);
        }

        private void SetPage(int newIndex)
        {
            if (DataGrid != null)
            {
                PageIndex = newIndex;
                FirstPage.IsEnabled = !(PageIndex == 1);
                PreviousPage.IsEnabled = !(PageIndex == 1);
                NextPage.IsEnabled = !(PageIndex == NumberOfPages);
                LastPage.IsEnabled = !(PageIndex == NumberOfPages);
                // Keeps items whose position falls in [(PageIndex-1)*ItemsPerPage,
                // PageIndex*ItemsPerPage), so page 2 at 20 per page takes indexes 20 to 39. The
                // query is lazy and reads the properties through this, so it uses their values at
                // the time the grid enumerates it.
                DataGrid.ItemsSource = ItemsSource == null ? null :
                    ItemsSource.Cast<object>().Where((q, i) => i >= ((PageIndex - 1) * ItemsPerPage) && i < (PageIndex * ItemsPerPage));

                if (PostProcessor != null && DataGrid.ItemsSource != null)
                {
                    DataGrid.ItemsSource = PostProcessor.Process(DataGrid.ItemsSource);
                }
            }
        }
    }
}
