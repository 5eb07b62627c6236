// Stand-in for the SharpVectors SVG control, which is not served here. It draws no art: it is a
// blank 16 by 16 placeholder with a transparent fill, so that MainWindow.xaml's application icon
// takes its mouse events.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://sharpvectors.codeplex.com/svgc/", "SharpVectors.Converters")]

namespace SharpVectors.Converters
{
    /// <summary>
    /// A blank placeholder in place of the SVG renderer.
    /// </summary>
    public class SvgControl : Control
    {
        public SvgControl()
        {
            Width = 16;
            Height = 16;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        }
    }
}
