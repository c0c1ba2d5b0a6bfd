/*
 * A one-way binding converter made from a function, for bindings built in code that need a small
 * conversion without a converter class of their own.
 */
using System.Globalization;
using System.Windows.Data;

namespace IxtaTor.UI;

public sealed class FuncConverter : IValueConverter
{
    readonly Func<object?, object?> _convert;

    public FuncConverter(Func<object?, object?> convert) => _convert = convert;

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => _convert(value);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
