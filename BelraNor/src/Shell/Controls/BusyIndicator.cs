/*
 * Overlays busy content on a content control after a delay. Setting IsBusy starts a timer, and the
 * semi-transparent overlay with BusyContent appears only if IsBusy is still true when the timer
 * fires. Clearing IsBusy stops the timer and hides the overlay at once, so a busy period shorter
 * than DisplayAfter (100 ms by default) never shows the overlay. The template is built in code
 * from XAML and names the overlay Busy, which ShowBusy looks up.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;

namespace BelraNor.Shell.Controls
{
    /// <summary>
    /// Shows its content, and over it BusyContent while IsBusy is set, once DisplayAfter has
    /// passed.
    /// </summary>
    public class BusyIndicator : ContentControl
    {
        /// <summary>
        /// Every change of IsBusy goes through OnIsBusyChanged, which restarts or cancels the
        /// delay.
        /// </summary>
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register("IsBusy", typeof(bool), typeof(BusyIndicator),
            new PropertyMetadata(false, (d, e) => ((BusyIndicator)d).OnIsBusyChanged()));
        public static readonly DependencyProperty BusyContentProperty = DependencyProperty.Register("BusyContent", typeof(object), typeof(BusyIndicator));
        public static readonly DependencyProperty DisplayAfterProperty = DependencyProperty.Register("DisplayAfter", typeof(TimeSpan), typeof(BusyIndicator),
            new PropertyMetadata(TimeSpan.FromMilliseconds(100)));

        readonly DispatcherTimer timer = new DispatcherTimer();

        public BusyIndicator()
        {
            // Setting Template in the constructor as a local value takes precedence over a
            // template set by a style. The Busy border starts Collapsed, so nothing covers the
            // content until ShowBusy runs.
            Template = (ControlTemplate)XamlReader.Parse(
                "<ControlTemplate TargetType='ContentControl' xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>"
                + "<Grid><ContentPresenter/><Border x:Name='Busy' Background='#80FFFFFF' Visibility='Collapsed'>"
                + "<ContentPresenter Content='{Binding BusyContent, RelativeSource={RelativeSource TemplatedParent}}' HorizontalAlignment='Center' VerticalAlignment='Center'/>"
                + "</Border></Grid></ControlTemplate>");
            // The timer fires only once per busy period: it stops itself, then shows the overlay
            // if IsBusy is still true.
            timer.Tick += (sender, e) => { timer.Stop(); ShowBusy(IsBusy); };
        }

        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            set { SetValue(IsBusyProperty, value); }
        }

        public object BusyContent
        {
            get { return GetValue(BusyContentProperty); }
            set { SetValue(BusyContentProperty, value); }
        }

        public TimeSpan DisplayAfter
        {
            get { return (TimeSpan)GetValue(DisplayAfterProperty); }
            set { SetValue(DisplayAfterProperty, value); }
        }

        void OnIsBusyChanged()
        {
            // Stopping the timer first means that every new busy period waits the full delay
            // again.
            timer.Stop();
            if (IsBusy)
            {
                // DisplayAfter is read when IsBusy turns true, so a later change applies from the
                // next busy period.
                timer.Interval = DisplayAfter;
                timer.Start();
            }
            else
            {
                ShowBusy(false);
            }
        }

        void ShowBusy(bool busy)
        {
            // Before the template is applied, GetTemplateChild gives null and the change is
            // dropped.
            var overlay = GetTemplateChild("Busy") as UIElement;
            if (overlay != null)
            {
                overlay.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
}
