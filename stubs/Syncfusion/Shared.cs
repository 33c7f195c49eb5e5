// Stands in for Syncfusion.Shared.WPF (paid): the window, menu and up-down controls the Cryo Data Monitor uses, on WPF's own.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.Windows.Shared")]

namespace Syncfusion.Windows.Shared
{
    /// <summary>
    /// A plain WPF Window here, so it keeps the system title bar and border that Syncfusion's
    /// chromeless window replaces with its own.
    /// </summary>
    public class ChromelessWindow : Window
    {
    }

    public class MenuAdv : Menu
    {
    }

    public class MenuItemAdv : MenuItem
    {
        // WPF's MenuItem marks every left press handled; Syncfusion's lets it reach the handlers attached to the item.
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            bool handled = e.Handled;
            base.OnMouseLeftButtonDown(e);
            e.Handled = handled;
        }
    }

    /// <summary>A number kept between MinValue and MaxValue, stepped by Step.</summary>
    public class UpDown : Control
    {
        private static readonly ControlTemplate Plain = (ControlTemplate)XamlReader.Parse(
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><DockPanel>" +
            "<RepeatButton Name='Up' DockPanel.Dock='Right' Content='+'/><RepeatButton Name='Down' DockPanel.Dock='Right' Content='-'/>" +
            "<TextBox Text='{Binding Value, RelativeSource={RelativeSource TemplatedParent}}'/></DockPanel></ControlTemplate>");

        public UpDown()
        {
            Template = Plain;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            ((ButtonBase)GetTemplateChild("Up")).Click += (s, e) => Value += Step;
            ((ButtonBase)GetTemplateChild("Down")).Click += (s, e) => Value -= Step;
        }

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(double), typeof(UpDown),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, null,
                (d, v) => System.Math.Max(((UpDown)d).MinValue, System.Math.Min(((UpDown)d).MaxValue, (double)v))));

        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        /// <summary>
        /// These are plain properties in this stub, so changing them does not coerce Value again
        /// until Value is next set. The default 0 also stays in place even when MinValue is above
        /// it.
        /// </summary>
        public double MinValue { get; set; } = double.MinValue;
        public double MaxValue { get; set; } = double.MaxValue;
        public double Step { get; set; } = 1;
    }
}
