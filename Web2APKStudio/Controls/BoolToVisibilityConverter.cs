/*
 * Value converters for XAML bindings. BoolToVisibilityConverter maps a bool, or an int by its
 * sign, to Visible or Collapsed, and can invert the result. InverseBoolConverter negates a bool in
 * both directions. StringToResourceConverter looks up a string key in the application's resources.
 * EnumComparisonConverter lets a group of radio-button-style bools each stand for one enum value.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Web2APKStudio.Controls
{
    public class BoolToVisibilityConverter : IValueConverter
    {
        public bool Invert { get; set; }

        /// <summary>
        /// Results by input: a bool gives Visible when true; an int gives Visible only when above
        /// zero, so 3 gives Visible and 0 or -2 gives Collapsed. Invert flips either result. Any
        /// other value, including null, gives Collapsed whatever Invert is set to.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool b)
            {
                if (Invert)
                    b = !b;
                return b ? Visibility.Visible : Visibility.Collapsed;
            }

            if (value is int i) // e.g. binding Count > 0 directly as int
            {
                bool isPositive = i > 0;
                if (Invert)
                    isPositive = !isPositive;
                return isPositive ? Visibility.Visible : Visibility.Collapsed;
            }

            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only Visible counts as true, so Hidden converts back to false (or to true with
            // Invert).
            if (value is Visibility v)
            {
                bool isVisible = v == Visibility.Visible;
                return Invert ? !isVisible : isVisible;
            }
            return false;
        }
    }

    public class InverseBoolConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo? culture)
        {
            // A non-bool input, including null, yields false in both directions rather than
            // throwing.
            return value is bool b ? !b : false;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo? culture)
        {
            return value is bool b ? !b : false;
        }
    }

    public class StringToResourceConverter : IValueConverter
    {
        /// <summary>
        /// Returns null when the value is not a string, when no Application is running, or when the
        /// key is absent from its resources.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo? culture)
        {
            if (value is string key && System.Windows.Application.Current != null && System.Windows.Application.Current.Resources.Contains(key))
            {
                return System.Windows.Application.Current.Resources[key];
            }
            return null;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo? culture)
        {
            throw new NotSupportedException();
        }
    }

    public class EnumComparisonConverter : IValueConverter
    {
        /// <summary>
        /// Compares the text forms without regard to case, so the value LocalHtml with the
        /// parameter "localhtml" gives true; a null on either side gives false.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo? culture)
        {
            if (value == null || parameter == null) return false;
            return value.ToString()!.Equals(parameter.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only a true value writes back. It parses the parameter into the target enum type, so
        /// checking the button whose parameter is "LocalHtml" sets LocalHtml. A false value returns
        /// Binding.DoNothing, so unchecking the other buttons leaves the source property untouched.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo? culture)
        {
            if (value is bool b && b && parameter != null)
            {
                return Enum.Parse(targetType, parameter.ToString()!);
            }
            return System.Windows.Data.Binding.DoNothing;
        }
    }
}
