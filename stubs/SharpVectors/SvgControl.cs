// Stand-in for the SharpVectors SVG control, which is not served here. It renders nothing:
// it only lets MainWindow.xaml place its application icon and take its mouse events.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://sharpvectors.codeplex.com/svgc/", "SharpVectors.Converters")]

namespace SharpVectors.Converters
{
    /// <summary>
    /// An empty control in place of the SVG renderer.
    /// </summary>
    public class SvgControl : Control
    {
    }
}
