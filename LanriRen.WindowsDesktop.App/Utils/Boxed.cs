/*
 * Hands out shared boxed objects for common WPF and numeric values, so converting them to object
 * reuses one instance instead of allocating a new box each time. The top-level Get overloads route
 * each value type to the nested class for that type. Each nested class holds static readonly
 * boxes, created once by its type initializer, and a Get that picks one by switching on the value.
 * Values with no prepared box fall through to the switch's discard arm, which boxes the value
 * anew, so the result is equal in value but is a new object. The nullable overloads map null to
 * null rather than to a box.
 */
using System.Windows;
using System.Windows.Controls;

namespace LanriRen.WindowsDesktop.App.Utils;

public static class Boxed
{
    /// <summary>
    /// The calls use the fully qualified nested-class name because, inside Boxed, the simple names
    /// Boolean, Double, Int32, Visibility and the others bind to the nested classes and not to the
    /// System or System.Windows types of the same name.
    /// </summary>
    public static object Get(bool value)
        => LanriRen.WindowsDesktop.App.Utils.Boxed.Boolean.Get(value);
    /// <summary>
    /// A null input returns null, so an absent nullable value stays absent. A present value is
    /// unwrapped and sent through the non-nullable overload; for example, (bool?)true yields the
    /// same object as Boxed.Boolean.True.
    /// </summary>
    public static object? Get(bool? value) 
        => (value is not null) ? Boxed.Get(value.Value) : null;

    public static object Get(double value)
        => LanriRen.WindowsDesktop.App.Utils.Boxed.Double.Get(value);
    public static object? Get(double? value)
        => (value is not null) ? Boxed.Get(value.Value) : null;

    public static object Get(int value)
        => LanriRen.WindowsDesktop.App.Utils.Boxed.Int32.Get(value);
    public static object? Get(int? value)
        => (value is not null) ? Boxed.Get(value.Value) : null;

    /// <summary>
    /// The parameter type is written out as System.Windows.Visibility for the same reason: the bare
    /// name Visibility would mean the nested Boxed.Visibility static class, which cannot be a
    /// parameter type.
    /// </summary>
    public static object Get(System.Windows.Visibility value)
        => LanriRen.WindowsDesktop.App.Utils.Boxed.Visibility.Get(value);
    public static object? Get(System.Windows.Visibility? value)
        => (value is not null) ? Boxed.Get(value.Value) : null;
        
    public static object Get(System.Windows.MessageBoxImage value)
        => LanriRen.WindowsDesktop.App.Utils.Boxed.MessageBoxImage.Get(value);
    public static object? Get(System.Windows.MessageBoxImage? value)
        => (value is not null) ? Boxed.Get(value.Value) : null;

    public static object Get(System.Windows.GridLength value)
        => LanriRen.WindowsDesktop.App.Utils.Boxed.GridLength.Get(value);
    public static object? Get(System.Windows.GridLength? value)
        => (value is not null) ? Boxed.Get(value.Value) : null;

    public static object Get(System.Windows.Controls.Orientation value)
        => LanriRen.WindowsDesktop.App.Utils.Boxed.Orientation.Get(value);
    public static object? Get(System.Windows.Controls.Orientation? value)
        => (value is not null) ? Boxed.Get(value.Value) : null;

    public static object Get(System.Windows.HorizontalAlignment value)
        => LanriRen.WindowsDesktop.App.Utils.Boxed.HorizontalAlignment.Get(value);
    public static object? Get(System.Windows.HorizontalAlignment? value)
        => (value is not null) ? Boxed.Get(value.Value) : null;

    public static object Get(System.Windows.VerticalAlignment value)
        => LanriRen.WindowsDesktop.App.Utils.Boxed.VerticalAlignment.Get(value);
    public static object? Get(System.Windows.VerticalAlignment? value)
        => (value is not null) ? Boxed.Get(value.Value) : null;
    
    /// <summary>
    /// Only two bool values exist, so every call returns one of these two shared instances and
    /// never allocates.
    /// </summary>
    public static class Boolean
    {
        public static readonly object True = true;
        public static readonly object False = false;

        public static object Get(bool value) 
            => value ? True : False;
    }

    /// <summary>
    /// Caches the whole numbers 0 through 9 and the special double constants. Any other value, such
    /// as 0.5 or 10, falls through and is boxed anew on each call.
    /// </summary>
    public static class Double
    {
        /// <summary>
        /// The cast to double makes each box hold a double rather than an int, so unboxing these as
        /// double succeeds instead of throwing.
        /// </summary>
        public static readonly object V0 = (double)0;
        public static readonly object V1 = (double)1;
        public static readonly object V2 = (double)2;
        public static readonly object V3 = (double)3;
        public static readonly object V4 = (double)4;
        public static readonly object V5 = (double)5;
        public static readonly object V6 = (double)6;
        public static readonly object V7 = (double)7;
        public static readonly object V8 = (double)8;
        public static readonly object V9 = (double)9;

        public static readonly object Epsilon = double.Epsilon;
        public static readonly object MaxValue = double.MaxValue;
        public static readonly object MinValue = double.MinValue;
        public static readonly object NaN = double.NaN;
        public static readonly object NegativeInfinity = double.NegativeInfinity;
        public static readonly object PositiveInfinity = double.PositiveInfinity;

        /// <summary>
        /// The constant arms handle 0 through 9 first, and the guarded arms then test the special
        /// values. NaN needs double.IsNaN because NaN == NaN is false, so an equality guard could
        /// never match it. For example, Get(3.0) returns V3, while Get(3.5) reaches the discard arm
        /// and returns a new box.
        /// </summary>
        public static object Get(double value) =>
            value switch
            {
                0 => V0,
                1 => V1,
                2 => V2,
                3 => V3,
                4 => V4,
                5 => V5,
                6 => V6,
                7 => V7,
                8 => V8,
                9 => V9,
                _ when value == double.Epsilon => Epsilon,
                _ when double.IsPositiveInfinity(value) => PositiveInfinity,
                _ when double.IsNegativeInfinity(value) => NegativeInfinity,
                _ when value == double.MaxValue => MaxValue,
                _ when value == double.MinValue => MinValue,
                _ when double.IsNaN(value) => NaN,
                _ => value
            };
    }

    /// <summary>
    /// Caches -1 through 9 plus int.MinValue and int.MaxValue. For example, Get(-1) returns N1,
    /// while Get(-2) or Get(10) boxes a new object each time.
    /// </summary>
    public static class Int32
    {
        public static readonly object N1 = -1;
        public static readonly object P0 = 0;
        public static readonly object P1 = 1;
        public static readonly object P2 = 2;
        public static readonly object P3 = 3;
        public static readonly object P4 = 4;
        public static readonly object P5 = 5;
        public static readonly object P6 = 6;
        public static readonly object P7 = 7;
        public static readonly object P8 = 8;
        public static readonly object P9 = 9;

        public static readonly object MaxValue = int.MaxValue;
        public static readonly object MinValue = int.MinValue;

        public static object Get(int value) =>
            value switch
            {
                -1 => N1,
                0 => P0,
                1 => P1,
                2 => P2,
                3 => P3,
                4 => P4,
                5 => P5,
                6 => P6,
                7 => P7,
                8 => P8,
                9 => P9,
                int.MaxValue => MaxValue,
                int.MinValue => MinValue,
                _ => value
            };
    }

    /// <summary>
    /// Holds one box per named Visibility member. The discard arm in Get only runs for an integer
    /// cast to Visibility that names no member, such as (Visibility)7, which is boxed anew.
    /// </summary>
    public static class Visibility
    {
        public static readonly object Visible = System.Windows.Visibility.Visible;
        public static readonly object Hidden = System.Windows.Visibility.Hidden;
        public static readonly object Collapsed = System.Windows.Visibility.Collapsed;

        public static object Get(System.Windows.Visibility value) =>
            value switch
            {
                System.Windows.Visibility.Visible => Visible,
                System.Windows.Visibility.Hidden => Hidden,
                System.Windows.Visibility.Collapsed => Collapsed,
                _ => value
            };
    }

    /// <summary>
    /// MessageBoxImage.Hand and Stop share Error's underlying value, so they also return the Error
    /// box. Likewise, Exclamation returns Warning and Asterisk returns Information.
    /// </summary>
    public static class MessageBoxImage
    {
        public static readonly object None = System.Windows.MessageBoxImage.None;
        public static readonly object Error = System.Windows.MessageBoxImage.Error;
        public static readonly object Question = System.Windows.MessageBoxImage.Question;
        public static readonly object Warning = System.Windows.MessageBoxImage.Warning;
        public static readonly object Information = System.Windows.MessageBoxImage.Information;

        public static object Get(System.Windows.MessageBoxImage value) =>
            value switch
            {
                System.Windows.MessageBoxImage.None => None,
                System.Windows.MessageBoxImage.Error => Error,
                System.Windows.MessageBoxImage.Question => Question,
                System.Windows.MessageBoxImage.Warning => Warning,
                System.Windows.MessageBoxImage.Information => Information,
                _ => value
            };
    }

    /// <summary>
    /// Prepares Auto plus Star and Pixel lengths with whole values 1 through 9. Other lengths, such
    /// as 0 pixels, 10 pixels or 1.5 star, fall to the discard arm and get a new box.
    /// </summary>
    public static class GridLength
    {
        public static readonly object Auto = System.Windows.GridLength.Auto;
        /// <summary>
        /// Each Star and Pixel box is created once by the type initializer and holds a GridLength
        /// whose unit and value match the arm that returns it.
        /// </summary>
        public static readonly object Star1 = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
        public static readonly object Star2 = new System.Windows.GridLength(2, System.Windows.GridUnitType.Star);
        public static readonly object Star3 = new System.Windows.GridLength(3, System.Windows.GridUnitType.Star);
        public static readonly object Star4 = new System.Windows.GridLength(4, System.Windows.GridUnitType.Star);
        public static readonly object Star5 = new System.Windows.GridLength(5, System.Windows.GridUnitType.Star);
        public static readonly object Star6 = new System.Windows.GridLength(6, System.Windows.GridUnitType.Star);
        public static readonly object Star7 = new System.Windows.GridLength(7, System.Windows.GridUnitType.Star);
        public static readonly object Star8 = new System.Windows.GridLength(8, System.Windows.GridUnitType.Star);
        public static readonly object Star9 = new System.Windows.GridLength(9, System.Windows.GridUnitType.Star);
        public static readonly object Pixel1 = new System.Windows.GridLength(1, System.Windows.GridUnitType.Pixel);
        public static readonly object Pixel2 = new System.Windows.GridLength(2, System.Windows.GridUnitType.Pixel);
        public static readonly object Pixel3 = new System.Windows.GridLength(3, System.Windows.GridUnitType.Pixel);
        public static readonly object Pixel4 = new System.Windows.GridLength(4, System.Windows.GridUnitType.Pixel);
        public static readonly object Pixel5 = new System.Windows.GridLength(5, System.Windows.GridUnitType.Pixel);
        public static readonly object Pixel6 = new System.Windows.GridLength(6, System.Windows.GridUnitType.Pixel);
        public static readonly object Pixel7 = new System.Windows.GridLength(7, System.Windows.GridUnitType.Pixel);
        public static readonly object Pixel8 = new System.Windows.GridLength(8, System.Windows.GridUnitType.Pixel);
        public static readonly object Pixel9 = new System.Windows.GridLength(9, System.Windows.GridUnitType.Pixel);

        public static object Get(System.Windows.GridLength value)
        {
            // Switching on the (unit, value) tuple lets one arm accept any Auto length regardless
            // of its stored number, while Star and Pixel need both the unit and the exact value to
            // match. For example, new GridLength(4, GridUnitType.Pixel) returns Pixel4, and the
            // same number with Star returns Star4.
            return (value.GridUnitType, value.Value) switch
            {
                (System.Windows.GridUnitType.Auto, _) =>
                    Auto,
                (System.Windows.GridUnitType.Star, 1) =>
                    Star1,
                (System.Windows.GridUnitType.Star, 2) =>
                    Star2,
                (System.Windows.GridUnitType.Star, 3) =>
                    Star3,
                (System.Windows.GridUnitType.Star, 4) =>
                    Star4,
                (System.Windows.GridUnitType.Star, 5) =>
                    Star5,
                (System.Windows.GridUnitType.Star, 6) =>
                    Star6,
                (System.Windows.GridUnitType.Star, 7) =>
                    Star7,
                (System.Windows.GridUnitType.Star, 8) =>
                    Star8,
                (System.Windows.GridUnitType.Star, 9) =>
                    Star9,
                (System.Windows.GridUnitType.Pixel, 1) =>
                    Pixel1,
                (System.Windows.GridUnitType.Pixel, 2) =>
                    Pixel2,
                (System.Windows.GridUnitType.Pixel, 3) =>
                    Pixel3,
                (System.Windows.GridUnitType.Pixel, 4) =>
                    Pixel4,
                (System.Windows.GridUnitType.Pixel, 5) =>
                    Pixel5,
                (System.Windows.GridUnitType.Pixel, 6) =>
                    Pixel6,
                (System.Windows.GridUnitType.Pixel, 7) =>
                    Pixel7,
                (System.Windows.GridUnitType.Pixel, 8) =>
                    Pixel8,
                (System.Windows.GridUnitType.Pixel, 9) =>
                    Pixel9,
                _ => value
            };
        }
    }

    public static class Orientation
    {
        public static readonly object Horizontal = System.Windows.Controls.Orientation.Horizontal;
        public static readonly object Vertical = System.Windows.Controls.Orientation.Vertical;

        /// <summary>
        /// Orientation has two members, so named values map to Horizontal or Vertical, and only an
        /// undefined cast value reaches the discard arm.
        /// </summary>
        public static object Get(System.Windows.Controls.Orientation value) =>
            value switch
            {
                System.Windows.Controls.Orientation.Horizontal => Horizontal,
                System.Windows.Controls.Orientation.Vertical => Vertical,
                _ => value
            };
    }

    /// <summary>
    /// Boxes the four named alignments; an undefined value cast to the enum is boxed anew by the
    /// discard arm.
    /// </summary>
    public static class HorizontalAlignment
    {
        public static readonly object Left = System.Windows.HorizontalAlignment.Left;
        public static readonly object Center = System.Windows.HorizontalAlignment.Center;
        public static readonly object Right = System.Windows.HorizontalAlignment.Right;
        public static readonly object Stretch = System.Windows.HorizontalAlignment.Stretch;

        public static object Get(System.Windows.HorizontalAlignment value) =>
            value switch
            {
                System.Windows.HorizontalAlignment.Left => Left,
                System.Windows.HorizontalAlignment.Center => Center,
                System.Windows.HorizontalAlignment.Right => Right,
                System.Windows.HorizontalAlignment.Stretch => Stretch,
                _ => value
            };
    }

    /// <summary>
    /// Same scheme as HorizontalAlignment, using Top, Center, Bottom and Stretch.
    /// </summary>
    public static class VerticalAlignment
    {
        public static readonly object Top = System.Windows.VerticalAlignment.Top;
        public static readonly object Center = System.Windows.VerticalAlignment.Center;
        public static readonly object Bottom = System.Windows.VerticalAlignment.Bottom;
        public static readonly object Stretch = System.Windows.VerticalAlignment.Stretch;

        public static object Get(System.Windows.VerticalAlignment value) => 
            value switch
            {
                System.Windows.VerticalAlignment.Top => Top,
                System.Windows.VerticalAlignment.Center => Center,
                System.Windows.VerticalAlignment.Bottom => Bottom,
                System.Windows.VerticalAlignment.Stretch => Stretch,
                _ => value
            };
    }
}
