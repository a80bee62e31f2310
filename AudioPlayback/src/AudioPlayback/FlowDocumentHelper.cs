using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;

namespace AudioPlayback
{
    /// <summary>
    /// Text clips' FlowDocument helpers: XAML (de)serialisation, text access, font scaling and the
    /// layout of the text as geometries.
    /// </summary>
    public static class FlowDocumentHelper
    {
        /// <summary>
        /// One laid-out piece of text: its outline and the page (0 = first) it is shown on.
        /// </summary>
        public class DrawFormattedTextGeometryInfo
        {
            public Geometry geometry;
            public int drawPage;
        }

        public static string GetText(FlowDocument document)
        {
            return new TextRange(document.ContentStart, document.ContentEnd).Text;
        }

        public static FlowDocument ParseXamlReaderFormat(string xaml)
        {
            return (FlowDocument)XamlReader.Parse(xaml);
        }

        public static string ConvertXamlWriterFormat(FlowDocument document)
        {
            return XamlWriter.Save(document);
        }

        /// <summary>
        /// Each block of the document as its own XAML string.
        /// </summary>
        public static List<string> ConvertXamlWriterFormats(FlowDocument document)
        {
            return document.Blocks.Select(b => XamlWriter.Save(b)).ToList();
        }

        public static List<Block> ParseXamlReaderFormats(List<string> blocks)
        {
            return blocks.Select(s => (Block)XamlReader.Parse(s)).ToList();
        }

        /// <summary>
        /// The text elements of type T under root (root included), in document order.
        /// </summary>
        public static IEnumerable<T> GetTextElements<T>(TextElement root) where T : TextElement
        {
            if (root is T)
                yield return (T)root;
            foreach (object child in LogicalTreeHelper.GetChildren(root))
            {
                TextElement element = child as TextElement;
                if (element == null)
                    continue;
                foreach (T t in GetTextElements<T>(element))
                    yield return t;
            }
        }

        /// <summary>
        /// Multiplies every font size set in the document (the document's own and each element's) by scale.
        /// </summary>
        public static void MultiplyFontSize(FlowDocument document, double scale)
        {
            document.FontSize *= scale;
            foreach (Block block in document.Blocks.ToList())
            {
                foreach (TextElement element in GetTextElements<TextElement>(block))
                {
                    if (element.ReadLocalValue(TextElement.FontSizeProperty) != DependencyProperty.UnsetValue)
                        element.FontSize *= scale;
                }
            }
        }

        /// <summary>
        /// Lays out the blocks inside width x height less padding, one paragraph under the other
        /// (side by side from the right when vertical), and returns each paragraph's outline with the
        /// page it falls on when the text is longer than the area.
        /// </summary>
        public static List<DrawFormattedTextGeometryInfo> GetFormattedTextGeometrySet(
            List<Block> blocks, CultureInfo culture, double width, double height, Thickness padding, bool is_vertical)
        {
            List<DrawFormattedTextGeometryInfo> set = new List<DrawFormattedTextGeometryInfo>();
            double area_w = Math.Max(1.0, width - padding.Left - padding.Right);
            double area_h = Math.Max(1.0, height - padding.Top - padding.Bottom);
            double line_extent = is_vertical ? area_h : area_w;
            double page_extent = is_vertical ? area_w : area_h;
            double advance = 0.0;

            foreach (Block block in blocks)
            {
                FormattedText text = formatBlock(block, culture, line_extent);
                double size = text.Height;
                int page = (int)(advance / page_extent);
                double offset = advance - page * page_extent;
                Geometry geometry;
                if (is_vertical)
                {
                    geometry = text.BuildGeometry(new Point(0, 0));
                    TransformGroup t = new TransformGroup();
                    t.Children.Add(new RotateTransform(90));
                    t.Children.Add(new TranslateTransform(padding.Left + area_w - offset, padding.Top));
                    geometry.Transform = t;
                    geometry = geometry.GetFlattenedPathGeometry();
                }
                else
                {
                    geometry = text.BuildGeometry(new Point(padding.Left, padding.Top + offset));
                }
                set.Add(new DrawFormattedTextGeometryInfo { geometry = geometry, drawPage = page });
                advance += size;
            }
            return set;
        }

        static FormattedText formatBlock(Block block, CultureInfo culture, double max_width)
        {
            List<Run> runs = GetTextElements<Run>(block).ToList();
            string all = string.Concat(runs.Select(r => r.Text));
            if (all.Length == 0)
                all = " ";
            FormattedText text = new FormattedText(all, culture, block.FlowDirection,
                new Typeface(block.FontFamily, block.FontStyle, block.FontWeight, block.FontStretch),
                block.FontSize, block.Foreground);
            text.MaxTextWidth = max_width;
            Paragraph paragraph = block as Paragraph;
            if (paragraph != null)
                text.TextAlignment = paragraph.TextAlignment;
            int start = 0;
            foreach (Run run in runs)
            {
                int count = run.Text.Length;
                if (count > 0)
                {
                    text.SetFontFamily(run.FontFamily, start, count);
                    text.SetFontSize(run.FontSize, start, count);
                    text.SetFontStyle(run.FontStyle, start, count);
                    text.SetFontWeight(run.FontWeight, start, count);
                    text.SetFontStretch(run.FontStretch, start, count);
                    text.SetForegroundBrush(run.Foreground, start, count);
                    if (run.TextDecorations != null)
                        text.SetTextDecorations(run.TextDecorations, start, count);
                }
                start += count;
            }
            return text;
        }
    }
}
