// Stand-in for the ColorBox library: a colour picker control with red, green and blue sliders
// under a preview of the chosen colour. The XAML names it by clr-namespace without an assembly, so
// Zenronor.csproj compiles this file into Zenronor itself rather than into Libraries.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ColorBox
{
    public class ColorBox : UserControl
    {
        private readonly Slider[] sliders = new Slider[3];
        private readonly Border preview = new Border { Background = Brushes.Black };

        public ColorBox()
        {
            var panel = new DockPanel();
            for (int i = 2; i >= 0; i--)
            {
                sliders[i] = new Slider { Maximum = 255 };
                sliders[i].ValueChanged += (sender, e) => preview.Background = new SolidColorBrush(Color);
                DockPanel.SetDock(sliders[i], Dock.Bottom);
                panel.Children.Add(sliders[i]);
            }
            panel.Children.Add(preview);
            Content = panel;
        }

        public Color Color => Color.FromRgb((byte)sliders[0].Value, (byte)sliders[1].Value, (byte)sliders[2].Value);

        // Freezable, since Settings.cs sets it to a frozen brush copy without a cast.
        public Freezable Brush
        {
            get => preview.Background;
            set
            {
                Color color = ((SolidColorBrush)value).Color;
                sliders[0].Value = color.R;
                sliders[1].Value = color.G;
                sliders[2].Value = color.B;
            }
        }
    }
}
