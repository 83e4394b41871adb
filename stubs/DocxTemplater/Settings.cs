// Stand-in for the DocxTemplater library (not served here): the settings, formatter and
// syntax-error types that PullingView's ReportForm uses. See DocxTemplate.cs for the template syntax.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

namespace DocxTemplater
{
    public enum BindingErrorHandling
    {
        /// <summary>A placeholder whose value can't be found in the bound models stops Save with an exception.</summary>
        Strict,
    }

    public class ProcessSettings
    {
        internal readonly List<IFormatter> Formatters = new List<IFormatter>();

        public BindingErrorHandling BindingErrorHandling { get; set; }
        /// <summary>Formats numbers and dates put into the document.</summary>
        public CultureInfo Culture { get; set; }
        /// <summary>The user interface's language; kept with the settings.</summary>
        public CultureInfo UiCulture { get; set; }

        public void RegisterFormatter(IFormatter formatter)
        {
            Formatters.Add(formatter ?? throw new ArgumentNullException(nameof(formatter)));
        }
    }

    /// <summary>
    /// Turns a value into document content for placeholders written as {{path:Name}}.
    /// </summary>
    public interface IFormatter
    {
        string Name { get; }
        bool CanHandle(object value);
        /// <summary>Returns the w:r elements that replace the placeholder's run.</summary>
        IEnumerable<XElement> Format(FormatterContext context, object value);
    }

    /// <summary>What a formatter may do to the document it writes into.</summary>
    public sealed class FormatterContext
    {
        private readonly DocxTemplate.Output output;

        internal FormatterContext(DocxTemplate.Output output, XElement runProperties)
        {
            this.output = output;
            RunProperties = runProperties;
        }

        /// <summary>The placeholder run's w:rPr, or null.</summary>
        public XElement RunProperties { get; }

        /// <summary>Stores an image in word/media and returns its relationship id for a:blip/@r:embed.</summary>
        public string AddImagePart(byte[] data, string extension) => output.AddImagePart(data, extension);

        /// <summary>A document-wide unique id for wp:docPr.</summary>
        public int NextDrawingId() => output.NextDrawingId();
    }

    public enum TemplateSyntaxErrorSeverity
    {
        Error,
        Warning,
    }

    public sealed class TemplateSyntaxError
    {
        internal TemplateSyntaxError(TemplateSyntaxErrorSeverity severity, string message, string text)
        {
            Severity = severity;
            Message = message;
            Text = text;
        }

        public TemplateSyntaxErrorSeverity Severity { get; }
        public string Message { get; }
        /// <summary>The placeholder or paragraph text it was found in.</summary>
        public string Text { get; }

        public override string ToString() => Severity + ": " + Message + " (" + Text + ")";
    }

    public sealed class TemplateSchema
    {
        internal TemplateSchema(List<string> roots)
        {
            Roots = roots;
        }

        /// <summary>The model names the placeholders start with, e.g. "ds" for {{ds.Name}}.</summary>
        public IReadOnlyList<string> Roots { get; }
    }
}
