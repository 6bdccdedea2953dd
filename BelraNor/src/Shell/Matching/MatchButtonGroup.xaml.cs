/*
 * Provides a row of count buttons built from data-only MatchButtonGroupInfo children declared as
 * the control's XAML content. At run time, Children is the same collection as PartHost.Children,
 * so that content lands in PartHost. InitializeButtons turns each info into a styled Button in its
 * own MainGrid column, and each call adds to what MainGrid already holds. A click restyles the
 * selection through SetSelected and then raises OnButtonClick with the button's position.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace BelraNor.Shell.Matching
{
    [ContentProperty("Children")]
    public partial class MatchButtonGroup : UserControl
    {
        #region dependency properties
        /// <summary>
        /// Read-only dependency property: the public getter reads through the key's
        /// DependencyProperty and only the private setter, using the key, can assign it.
        /// </summary>
        public static DependencyPropertyKey ChildrenProperty = DependencyProperty.RegisterReadOnly("Children", typeof(UIElementCollection), typeof(MatchButtonGroup), new PropertyMetadata());
        public UIElementCollection Children
        {
            get { return (UIElementCollection)GetValue(ChildrenProperty.DependencyProperty); }
            private set { SetValue(ChildrenProperty, value); }
        }

        public static DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(MatchButtonGroup)); 
        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }
        #endregion

        /// <summary>
        /// Position of the selected button among MainGrid's Button children; -1 means none.
        /// </summary>
        int selectedIndex = -1;
        public MatchButtonGroup()
        {
            // In design mode an empty collection stands in; otherwise Children is set after
            // InitializeComponent so PartHost exists.
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                // Can't bind to a panel in XAML so this is a trick to keep XAML preview happy.
                Children = new UIElementCollection(this, this);
            }
            else
            {
                InitializeComponent();
                Children = PartHost.Children;
            }
        }
        public void InitializeButtons()
        {
            int index = 0;
            // Children that are not MatchButtonGroupInfo are skipped without advancing index, so
            // index is both the column and the button's position.
            foreach (object child in Children)
            {
                if (child is MatchButtonGroupInfo)
                {
                    MatchButtonGroupInfo info = (MatchButtonGroupInfo)child;
                    Button checkButton = new Button();
                    // A button at selectedIndex starts in the selected style; all others get the
                    // normal style.
                    checkButton.Style = (selectedIndex == index ? Resources["SelectedButton"] as Style : Resources["MatchButton"] as Style);

                    checkButton.SetValue(Grid.ColumnProperty, index);

                    StackPanel content = new StackPanel();
                    // Count uses N0, e.g. 1234 shows as "1,234" under en-US.
                    content.Children.Add(new TextBlock() { Text = info.Count.ToString("N0"), FontSize = 30 });
                    content.Children.Add(new TextBlock() { Text = info.Label, FontSize = 9 });
                    checkButton.Content = content;
                    checkButton.Click += (buttonClicked, clickArgs) =>
                    {
                        // Position is found among Button children only, which matches the column
                        // because buttons are added in column order.
                        int clickedIndex = MainGrid.Children.OfType<Button>().ToList().IndexOf((Button)buttonClicked);
                        SetSelected(clickedIndex);
                        if (OnButtonClick != null)
                        {
                            OnButtonClick(this, new MatchButtonGroupClickEventArgs(clickedIndex));
                        }
                    };
                    MainGrid.Children.Add(checkButton);
                    MainGrid.ColumnDefinitions.Add(new ColumnDefinition());
                    index++;
                }
            }

            // The title spans every column created so far.
            TitleElement.SetValue(Grid.ColumnSpanProperty, MainGrid.ColumnDefinitions.Count);
        }
        /// <summary>
        /// Restyles the old and new buttons; -1 clears the selection, and any other out-of-range
        /// index throws ArgumentOutOfRangeException. For example, with 0 selected, SetSelected(2)
        /// resets button 0, highlights button 2 and stores 2.
        /// </summary>
        public void SetSelected(int index)
        {
            List<Button> buttons = MainGrid.Children.OfType<Button>().ToList();
            if (selectedIndex != -1)
            {
                buttons[selectedIndex].Style = Resources["MatchButton"] as Style;
            }
            if (index != -1)
            {
                buttons[index].Style = Resources["SelectedButton"] as Style;
            }
            selectedIndex = index;
        }

        public delegate void ButtonClick(object sender, MatchButtonGroupClickEventArgs e);
        /// <summary>
        /// Raised after SetSelected, so the selection has already changed when handlers run.
        /// </summary>
        public event ButtonClick OnButtonClick;
    }

    /// <summary>
    /// Derives from FrameworkElement so it can sit in the UIElementCollection and bind its count to
    /// the page's DataContext. It carries data and is never shown.
    /// </summary>
    public class MatchButtonGroupInfo : FrameworkElement
    {
        #region dependency properties
        public static DependencyProperty LabelProperty = DependencyProperty.Register("Label", typeof(string), typeof(MatchButtonGroupInfo));
        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }
        
        public static DependencyProperty CountProperty = DependencyProperty.Register("Count", typeof(int), typeof(MatchButtonGroupInfo));
        public int Count
        {
            get { return (int)GetValue(CountProperty); }
            set { SetValue(CountProperty, value); }
        }
        #endregion
    }
    public class MatchButtonGroupClickEventArgs : EventArgs
    {
        /// <summary>
        /// Position of the clicked button among the group's buttons, which equals its grid column.
        /// </summary>
        readonly int clickIndex;
        public MatchButtonGroupClickEventArgs(int index)
        {
            clickIndex = index;
        }

        public int ClickIndex
        {
            get
            {
                return clickIndex;
            }
        }
    }
}
