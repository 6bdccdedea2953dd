/*
 * Turns the MatchButtonGroupInfo items placed as content into a row of styled buttons in MainGrid,
 * one column each, each showing a count above a label, and tracks which button is selected.
 * Content written inside the control lands in PartHost through Children, and InitializeButtons
 * must be called afterwards to build the buttons. A click goes through SetSelected and then raises
 * OnButtonClick, so both depend on selectedIndex and on the order of Buttons in MainGrid.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace BelraNor.Shell.Matching
{
    [ContentProperty("Children")]
    public partial class MatchButtonGroup:UserControl
    {
        /// <summary>
        /// Read-only registration: the public getter reads through the key's DependencyProperty,
        /// and only the private setter assigns a value, using the key.
        /// </summary>
        public static DependencyPropertyKey ChildrenProperty = DependencyProperty.RegisterReadOnly(
            "Children",
            typeof(UIElementCollection),
            typeof(MatchButtonGroup),
            new PropertyMetadata());

        public static DependencyProperty TitleProperty = DependencyProperty.Register(
            "Title",
            typeof(string),
            typeof(MatchButtonGroup));

        public UIElementCollection Children
        {
            get { return (UIElementCollection)GetValue(ChildrenProperty.DependencyProperty); }
            private set { SetValue(ChildrenProperty, value); }
        }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        private int selectedIndex = -1;

        /// <summary>
        /// In design mode InitializeComponent is skipped, so PartHost does not exist and content
        /// goes into a standalone collection parented to this control; at run time Children is
        /// PartHost's own collection.
        /// </summary>
        public MatchButtonGroup()
        {
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                Children = new UIElementCollection(this, this);
            }
            else
            {
                InitializeComponent();
                Children = PartHost.Children;
            }
        }

        /// <summary>
        /// Children that are not MatchButtonGroupInfo are skipped without advancing index, so the
        /// nth info gets button n in column n. Each call adds to whatever MainGrid already holds.
        /// </summary>
        public void InitializeButtons()
        {
            int index = 0;

            foreach (var child in Children)
            {
                if (child is MatchButtonGroupInfo)
                {
                    var myInfo = (MatchButtonGroupInfo) child;
                    var button = new Button();
                    button.Style = selectedIndex == index //This applies the style and allows multiple colors
                                ? Resources["SelectedButton"] as Style
                                : Resources["MatchButton"] as Style;
                    button.SetValue(Grid.ColumnProperty, index);
                    var buttonPanel = new StackPanel();
                    // "N0" gives group separators and no decimals in the current culture, e.g.
                    // 12345 shows as "12,345" under en-US.
                    buttonPanel.Children.Add(new TextBlock { Text = myInfo.Count.ToString("N0"), FontSize = 30 });
                    buttonPanel.Children.Add(new TextBlock { Text = myInfo.Label, FontSize = 9});
                    button.Content = buttonPanel;
                    // The position is looked up among MainGrid's Buttons at click time, and
                    // SetSelected runs before OnButtonClick, so subscribers see the new selection
                    // already styled.
                    button.Click += (buttonClicked, clickArgs) =>
                                        {
                                            int clickedIndex = MainGrid.Children.OfType<Button>().ToList().IndexOf((Button) buttonClicked );
                                            SetSelected(clickedIndex);
                                            if (OnButtonClick != null) 
                                            {
                                                OnButtonClick(this, new MatchButtonGroupClickEventArgs(clickedIndex));
                                            }
                                        };
                    MainGrid.Children.Add(button);
                    MainGrid.ColumnDefinitions.Add(new ColumnDefinition());
                    index++;
                }
            }
            // New ColumnDefinitions default to star width 1, not pixels, so the width is left to
            // Auto: the grid takes the width its buttons need.
            MainGrid.Width = double.NaN;
            // The title spans every button column; with no buttons it spans the grid's single implicit column.
            TitleElement.SetValue(Grid.ColumnSpanProperty, Math.Max(1, MainGrid.ColumnDefinitions.Count));
        }

        /// <summary>
        /// index counts Buttons in MainGrid in order, and -1 clears the selection; any other
        /// out-of-range value throws from the list indexer before selectedIndex changes. Example:
        /// with selectedIndex 2, SetSelected(0) restyles button 2 as MatchButton and button 0 as
        /// SelectedButton, then stores 0.
        /// </summary>
        public void SetSelected(int index)
        {
            var buttonList = MainGrid.Children.OfType<Button>().ToList();
            if (selectedIndex != -1)
            {
                buttonList[selectedIndex].Style = Resources["MatchButton"] as Style;
            }
            if (index != -1)
            {
                buttonList[index].Style = Resources["SelectedButton"] as Style;
            }
            selectedIndex = index;
        }
        public delegate void ButtonClick(object sender, MatchButtonGroupClickEventArgs e);
        public event ButtonClick OnButtonClick;
    }

    /// <summary>
    /// Derives from UIElement so it can sit in the UIElementCollection behind Children.
    /// InitializeButtons copies Label and Count into text once, so later changes to them do not
    /// reach an existing button.
    /// </summary>
    public class MatchButtonGroupInfo : UIElement
    {
        public static DependencyProperty LabelProperty = DependencyProperty.Register(
            "Label",
            typeof(string),
            typeof(MatchButtonGroupInfo));

        public static DependencyProperty CountProperty = DependencyProperty.Register(
            "Count",
            typeof(int),
            typeof(MatchButtonGroupInfo));

        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        public int Count
        {
            get { return (int)GetValue(CountProperty); }
            set { SetValue(CountProperty, value); }
        }


    }

    public class MatchButtonGroupClickEventArgs : EventArgs
    {
        private readonly int clickIndex;

        public MatchButtonGroupClickEventArgs(int index)
        {
            clickIndex = index;
        }

        public int ClickIndex
        {
            get { return clickIndex; }
        }

    }
}
