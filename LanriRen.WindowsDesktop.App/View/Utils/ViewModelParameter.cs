/*
 * One value handed to a ViewModel, either as a constructor argument or, when Property is set, as
 * the value of that property; GetConvertedValue turns Value into the type needed.
 */
using System;
using System.Windows;

namespace LanriRen.WindowsDesktop.App.View.Utils;

public sealed class ViewModelParameter : DependencyObject
{
    public static readonly DependencyProperty TypeProperty = DependencyProperty.Register(nameof(Type), typeof(Type), typeof(ViewModelParameter));
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(object), typeof(ViewModelParameter));
    public static readonly DependencyProperty PropertyProperty = DependencyProperty.Register(nameof(Property), typeof(string), typeof(ViewModelParameter));
    public static readonly DependencyProperty FormatProviderProperty = DependencyProperty.Register(nameof(FormatProvider), typeof(IFormatProvider), typeof(ViewModelParameter));

    public Type Type
    {
        get => GetValue(TypeProperty) as Type;
        set => SetValue(TypeProperty, value);
    }

    public object Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public string Property
    {
        get => GetValue(PropertyProperty) as string;
        set => SetValue(PropertyProperty, value);
    }

    public IFormatProvider FormatProvider
    {
        get => GetValue(FormatProviderProperty) as IFormatProvider;
        set => SetValue(FormatProviderProperty, value);
    }

    internal object GetConvertedValue(Type type = null)
    {
        // The parameter's own Type wins over the requested one; with neither, Value is returned
        // unconverted.
        type = Type ?? type;

        if (type == null)
        {
            return Value;
        }

        if (Value == null)
        {
            // A missing value becomes the type's default, such as 0 for int, or null for a
            // reference type.
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        if (type.IsInstanceOfType(Value))
        {
            return Value;
        }

        // For example, Value "42" with type int gives 42, parsed with FormatProvider;
        // Convert.ChangeType throws when Value cannot be converted.
        return Convert.ChangeType(Value, type, FormatProvider);
    }
}
