/*
 * Holds a parsed thermal print template: page settings (font sizes in points, margins in
 * millimetres, separator text, body alignment) and an ordered list of operations.
 * ReceiptTemplateStore fills it through the internal setters, and the renderer walks Operations in
 * order.
 */
using System.Collections.Generic;

namespace SambaPOSExt
{
    /// <summary>
    /// One template element. Tag is header, line, separator, item or detail, and Text keeps its
    /// placeholders unexpanded. When Center and Right are both false, the line is left-aligned.
    /// </summary>
    public sealed class ReceiptTemplateOperation
    {
        public string Tag { get; internal set; }
        public string Text { get; internal set; }
        public bool Center { get; internal set; }
        public bool Right { get; internal set; }
    }

    // The template contains only fixed labels and opaque placeholders. Cloud
    // values remain runtime data and are never parsed as executable expressions.
    public sealed class ReceiptTemplateDefinition
    {
        public float HeaderSize { get; internal set; }
        public float BodySize { get; internal set; }
        public float TypeSize { get; internal set; }
        public bool TypeBold { get; internal set; }
        public float TopMarginMm { get; internal set; }
        public float BottomMarginMm { get; internal set; }
        public float LeftMarginMm { get; internal set; }
        public float RightMarginMm { get; internal set; }
        public string Separator { get; internal set; }
        public bool BodyCenter { get; internal set; }
        public List<ReceiptTemplateOperation> Operations { get; private set; }

        public ReceiptTemplateDefinition()
        {
            Operations = new List<ReceiptTemplateOperation>();
        }
    }
}
