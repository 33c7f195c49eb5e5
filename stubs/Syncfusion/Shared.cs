// Stands in for Syncfusion.Shared.WPF (paid): the window, menu and up-down controls the Cryo Data Monitor uses, on WPF's own.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.Windows.Shared")]

namespace Syncfusion.Windows.Shared
{
    public class ChromelessWindow : Window
    {
    }

    public class MenuAdv : Menu
    {
    }

    public class MenuItemAdv : MenuItem
    {
    }

    /// <summary>A number kept between MinValue and MaxValue, stepped by Step.</summary>
    public class UpDown : Control
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(double), typeof(UpDown),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, null,
                (d, v) => System.Math.Max(((UpDown)d).MinValue, System.Math.Min(((UpDown)d).MaxValue, (double)v))));

        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public double MinValue { get; set; } = double.MinValue;
        public double MaxValue { get; set; } = double.MaxValue;
        public double Step { get; set; } = 1;
    }
}
