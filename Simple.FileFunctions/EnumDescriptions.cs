using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Windows.Data;

namespace Simple.ComponentModel
{
    /// <summary>Enum values as people read them: a member's <see cref="DescriptionAttribute"/>, or its name.</summary>
    public static class EnumDescriptions
    {
        /// <summary>
        /// The values of an enum type, in declaration order. The binding source that
        /// <see cref="EnumOptionsConverter"/> reads, with the type as the converter parameter.
        /// </summary>
        public static Func<Type, Array> Options { get; } = Enum.GetValues;

        /// <summary>The description of an enum value, or its name when it has none.</summary>
        public static string Describe(object value)
        {
            if (value == null) return string.Empty;
            FieldInfo field = value.GetType().GetField(value.ToString());
            var attribute = field?.GetCustomAttribute<DescriptionAttribute>();
            return attribute?.Description ?? value.ToString();
        }
    }

    /// <summary>Shows an enum value as its description.</summary>
    public sealed class EnumDescriptionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => EnumDescriptions.Describe(value);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }

    /// <summary>Lists the values of the enum type given as the converter parameter.</summary>
    public sealed class EnumOptionsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is Func<Type, Array> options && parameter is Type type ? options(type) : null;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }
}
