/*
 * Makes a PasswordBox's text bindable through an attached Password property. Setting Attach to
 * true subscribes to the box's PasswordChanged event, and each change copies the box text into the
 * attached property. When the attached property changes from outside, the new value is written
 * into the box. The private IsUpdating flag marks copies that come from the box itself, so those
 * copies are not written back into the box.
 */
using System.Windows;
using System.Windows.Controls;

namespace BelraNor.Shell
{
    public static class PasswordHelper
    {
        /// <summary>
        /// Holds a copy of the box text; a bound source that sets it causes the box to be updated.
        /// </summary>
        public static readonly DependencyProperty PasswordProperty =
            DependencyProperty.RegisterAttached("Password",
            typeof(string), typeof(PasswordHelper),
            new FrameworkPropertyMetadata(string.Empty,
            OnPasswordPropertyChanged));

        /// <summary>
        /// True subscribes the box to PasswordChanged, false unsubscribes it; senders that are not
        /// PasswordBoxes are ignored.
        /// </summary>
        public static readonly DependencyProperty AttachProperty =
            DependencyProperty.RegisterAttached(
            "Attach", typeof(bool),
            typeof(PasswordHelper), new PropertyMetadata(false, Attach));

        /// <summary>
        /// Set only for the duration of PasswordChanged.
        /// </summary>
        private static readonly DependencyProperty IsUpdatingProperty =
           DependencyProperty.RegisterAttached("IsUpdating", typeof(bool),
           typeof(PasswordHelper));

        public static void SetAttach(DependencyObject dp, bool value)
        {
            dp.SetValue(AttachProperty, value);
        }
        public static bool GetAttach(DependencyObject dp)
        {
            return (bool)dp.GetValue(AttachProperty);
        }

        public static string GetPassword(DependencyObject dp)
        {
            return (string)dp.GetValue(PasswordProperty);
        }

        public static void SetPassword(DependencyObject dp, string value)
        {
            dp.SetValue(PasswordProperty, value);
        }

        private static bool GetIsUpdating(DependencyObject dp)
        {
            return (bool)dp.GetValue(IsUpdatingProperty);
        }

        private static void SetIsUpdating(DependencyObject dp, bool value)
        {
            dp.SetValue(IsUpdatingProperty, value);
        }

        private static void OnPasswordPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            PasswordBox passwordBox = sender as PasswordBox;
            // The handler is removed while Password is set, so this write does not fire
            // PasswordChanged and copy the value straight back.
            passwordBox.PasswordChanged -= PasswordChanged;
            // When the change came from the box itself, the text is already there and is not
            // written again.
            if (!GetIsUpdating(passwordBox))
            {
                passwordBox.Password = (string)e.NewValue;
            }
            passwordBox.PasswordChanged += PasswordChanged;
        }

        private static void Attach(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            PasswordBox passwordBox = sender as PasswordBox;

            if (passwordBox == null)
                return;

            // The handler is removed first, so going from true to true leaves one subscription
            // rather than two.
            if ((bool)e.OldValue)
            {
                passwordBox.PasswordChanged -= PasswordChanged;
            }

            if ((bool)e.NewValue)
            {
                passwordBox.PasswordChanged += PasswordChanged;
            }
        }

        private static void PasswordChanged(object sender, RoutedEventArgs e)
        {
            PasswordBox passwordBox = sender as PasswordBox;
            // The flag brackets the copy, which tells OnPasswordPropertyChanged not to push the
            // same text back into the box.
            SetIsUpdating(passwordBox, true);
            SetPassword(passwordBox, passwordBox.Password);
            SetIsUpdating(passwordBox, false);
        }
    }
}
