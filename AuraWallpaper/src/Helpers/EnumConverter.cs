/*
 * Converts between enum values and their names for WPF bindings, with the target enum Type passed
 * as the converter parameter.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace AuraWallpaper.Helpers;

public class EnumConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        Enum? myEnum = null;
        if (parameter is Type) myEnum = (Enum)Enum.Parse((Type)parameter, value.ToString()!);

        return myEnum!;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Returns 0 when the parameter is not a Type; otherwise the parsed member is unboxed as an
        // int.
        var intValue = 0;
        if (parameter is Type) intValue = (int)Enum.Parse((Type)parameter, value.ToString()!);

        return intValue;
    }
}
