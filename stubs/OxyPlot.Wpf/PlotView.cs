// Stand-in for the OxyPlot.Wpf renderer (PlotView), which no registry here serves.
// It holds the PlotModel that a view binds to its Model property and draws nothing;
// the Measurements view shows the readings as text beside it.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using OxyPlot;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf
{
    public class PlotView : Control
    {
        public static readonly DependencyProperty ModelProperty =
            DependencyProperty.Register("Model", typeof(PlotModel), typeof(PlotView));

        public PlotModel Model
        {
            get => (PlotModel)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }
    }
}
