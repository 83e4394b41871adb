// Stand-in for the DocxTemplater library (fills .docx templates), which no registry here serves.
// Only what PullingView's report uses: DocxTemplate(Stream, ProcessSettings), GetTemplateSchema,
// ValidateTemplateSyntax, BindModel, Save, Dispose.
//
// Template syntax, in the text of word/document.xml:
//   {{ds.Name.Value}}        the value of a member path of a bound model ("ds" = BindModel's name)
//   {{.Text}}, {{.}}         a member of (or) the current item of the innermost block
//   {{ds.Image:img}}         a value written by a registered formatter (ImageFormatter: "img")
//   {{#ds.List}} … {{/ds.List}}
//                            a block: repeated for each item of a collection, kept once for true
//                            or a non-null object, removed for false, null or an empty collection.
//                            Both markers in one paragraph repeat the runs between them; markers in
//                            two cells of one table row repeat the row; otherwise the paragraphs
//                            (or table rows) from the start marker's to the end marker's are
//                            repeated. A paragraph left empty by a marker is removed.
// A placeholder split by Word over several runs is joined into the run it starts in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace DocxTemplater
{
    public sealed class DocxTemplate : IDisposable
    {
        internal static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        private static readonly XNamespace Rels = "http://schemas.openxmlformats.org/package/2006/relationships";
        private static readonly XNamespace ContentTypes = "http://schemas.openxmlformats.org/package/2006/content-types";
        private static readonly XName TagAttribute = XNamespace.Get("urn:docxtemplater-stand-in") + "tag";
        private const string DocumentPartName = "word/document.xml";
        private const string DocumentRelsPartName = "word/_rels/document.xml.rels";
        private const string ContentTypesPartName = "[Content_Types].xml";

        private static readonly Regex TagRegex = new Regex(@"\{\{(.*?)\}\}", RegexOptions.Singleline);
        private static readonly Regex TagContentRegex = new Regex(
            @"^\s*(?<kind>[#/]?)\s*(?<path>\.|\.?[A-Za-z_]\w*(?:\.[A-Za-z_]\w*)*)?\s*(?::\s*(?<format>[A-Za-z_]\w*)\s*)?$");

        private readonly ProcessSettings settings;
        private readonly Dictionary<string, object> models = new Dictionary<string, object>(StringComparer.Ordinal);
        private readonly List<TemplateSyntaxError> syntaxErrors = new List<TemplateSyntaxError>();
        private byte[] templateBytes;
        private XDocument document;

        /// <summary>
        /// Reads the whole template, so the stream may be closed afterwards. Throws when it is no
        /// .docx (no zip, or no word/document.xml).
        /// </summary>
        public DocxTemplate(Stream stream, ProcessSettings settings)
        {
            this.settings = settings;
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                templateBytes = copy.ToArray();
            }
            using (var zip = new ZipArchive(new MemoryStream(templateBytes), ZipArchiveMode.Read))
            {
                var entry = zip.GetEntry(DocumentPartName) ?? throw new InvalidDataException("The file has no " + DocumentPartName + ", it is not a .docx document.");
                using (var entryStream = entry.Open())
                    document = XDocument.Load(entryStream, LoadOptions.PreserveWhitespace);
            }
            foreach (var paragraph in document.Descendants(W + "p").ToList())
                NormalizeParagraph(paragraph);
            CheckBlocks();
        }

        public TemplateSchema GetTemplateSchema()
        {
            var roots = TaggedRuns(document.Root)
                .Select(run => ParseTag(run).Path)
                .Where(path => !string.IsNullOrEmpty(path) && !path.StartsWith(".", StringComparison.Ordinal))
                .Select(path => path.Split('.')[0])
                .Distinct(StringComparer.Ordinal)
                .ToList();
            return new TemplateSchema(roots);
        }

        /// <summary>
        /// Malformed or unclosed placeholders and unmatched block markers are errors; an unknown
        /// formatter name or a lone "}}" is a warning.
        /// </summary>
        public List<TemplateSyntaxError> ValidateTemplateSyntax() => syntaxErrors.ToList();

        public void BindModel(string name, object model)
        {
            models[name] = model;
        }

        /// <summary>
        /// Fills the template with the bound models and writes the resulting .docx to the stream.
        /// The template stays unchanged, so Save can be called again.
        /// </summary>
        public void Save(Stream target)
        {
            if (document == null)
                throw new ObjectDisposedException(nameof(DocxTemplate));
            var output = new Output();
            var body = new XElement(document.Root);
            Expand(body, new Scope(null, null, false), output);
            if (output.Images.Count > 0)
            {
                foreach (var (prefix, ns) in Output.DrawingNamespaces)
                {
                    if (body.Attribute(XNamespace.Xmlns + prefix) == null)
                        body.SetAttributeValue(XNamespace.Xmlns + prefix, ns.NamespaceName);
                }
            }
            var result = new XDocument(document.Declaration, body);

            using (var source = new ZipArchive(new MemoryStream(templateBytes), ZipArchiveMode.Read))
            using (var zip = new ZipArchive(target, ZipArchiveMode.Create, true))
            {
                bool hasRels = false;
                foreach (var entry in source.Entries)
                {
                    if (entry.FullName == DocumentPartName)
                        WriteXml(zip, entry.FullName, result);
                    else if (entry.FullName == DocumentRelsPartName)
                    {
                        hasRels = true;
                        WriteXml(zip, entry.FullName, AddImageRelationships(LoadXml(entry), output));
                    }
                    else if (entry.FullName == ContentTypesPartName)
                        WriteXml(zip, entry.FullName, AddImageContentTypes(LoadXml(entry), output));
                    else
                    {
                        using (var input = entry.Open())
                        using (var copy = zip.CreateEntry(entry.FullName).Open())
                            input.CopyTo(copy);
                    }
                }
                if (!hasRels && output.Images.Count > 0)
                    WriteXml(zip, DocumentRelsPartName, AddImageRelationships(new XDocument(new XElement(Rels + "Relationships")), output));
                foreach (var image in output.Images)
                {
                    using (var stream = zip.CreateEntry("word/" + image.Target, CompressionLevel.NoCompression).Open())
                        stream.Write(image.Data, 0, image.Data.Length);
                }
            }
        }

        public void Dispose()
        {
            document = null;
            templateBytes = null;
            models.Clear();
        }

        // ---- template preparation ----

        /// <summary>
        /// Puts every placeholder of the paragraph into a run of its own (keeping the formatting
        /// of the run it starts in), marks it with TagAttribute and records syntax errors.
        /// </summary>
        private void NormalizeParagraph(XElement paragraph)
        {
            var paragraphText = string.Concat(paragraph.Descendants(W + "t").Select(t => t.Value));
            if (paragraphText.IndexOf("{{", StringComparison.Ordinal) < 0 && paragraphText.IndexOf("}}", StringComparison.Ordinal) < 0)
                return;
            // Word's spelling marks may sit between the parts of a placeholder.
            paragraph.Elements(W + "proofErr").Remove();

            // Groups of neighbouring runs that hold only text; a placeholder can't span other content.
            var groups = new List<List<XElement>>();
            List<XElement> group = null;
            foreach (var node in paragraph.Elements())
            {
                bool isTextRun = node.Name == W + "r" && node.Elements().All(e => e.Name == W + "rPr" || e.Name == W + "t");
                if (isTextRun)
                {
                    if (group == null)
                        groups.Add(group = new List<XElement>());
                    group.Add(node);
                }
                else if (node.Name != W + "bookmarkStart" && node.Name != W + "bookmarkEnd")
                    group = null;
            }

            foreach (var runs in groups)
            {
                var texts = runs.Select(r => string.Concat(r.Elements(W + "t").Select(t => t.Value))).ToList();
                var full = string.Concat(texts);
                if (full.IndexOf("{{", StringComparison.Ordinal) < 0 && full.IndexOf("}}", StringComparison.Ordinal) < 0)
                    continue;
                var starts = new List<int>();
                for (int i = 0, pos = 0; i < texts.Count; pos += texts[i].Length, i++)
                    starts.Add(pos);
                int RunAt(int index)
                {
                    int i = starts.Count - 1;
                    while (i > 0 && (starts[i] > index || texts[i].Length == 0 && starts[i] == index))
                        i--;
                    return i;
                }

                var newRuns = new List<XElement>();
                void AddLiteral(int from, int to)
                {
                    while (from < to)
                    {
                        int i = RunAt(from);
                        int end = Math.Min(to, starts[i] + texts[i].Length);
                        newRuns.Add(MakeTextRun(runs[i].Element(W + "rPr"), full.Substring(from, end - from)));
                        from = end;
                    }
                }

                int last = 0;
                foreach (Match match in TagRegex.Matches(full))
                {
                    AddLiteral(last, match.Index);
                    last = match.Index + match.Length;
                    var tagRun = MakeTextRun(runs[RunAt(match.Index)].Element(W + "rPr"), match.Value);
                    var content = TagContentRegex.Match(match.Groups[1].Value);
                    var kind = content.Groups["kind"].Value;
                    var path = content.Groups["path"].Value;
                    var format = content.Groups["format"].Value;
                    if (!content.Success || path.Length == 0 && kind != "/")
                        syntaxErrors.Add(new TemplateSyntaxError(TemplateSyntaxErrorSeverity.Error, "Malformed placeholder", match.Value));
                    else if (kind.Length > 0 && format.Length > 0)
                        syntaxErrors.Add(new TemplateSyntaxError(TemplateSyntaxErrorSeverity.Error, "A block marker can't have a formatter", match.Value));
                    else
                    {
                        if (format.Length > 0 && !settings.Formatters.Any(f => f.Name == format))
                            syntaxErrors.Add(new TemplateSyntaxError(TemplateSyntaxErrorSeverity.Warning, "Unknown formatter \"" + format + "\"", match.Value));
                        tagRun.SetAttributeValue(TagAttribute, "1");
                    }
                    newRuns.Add(tagRun);
                }
                AddLiteral(last, full.Length);

                var rest = TagRegex.Replace(full, string.Empty);
                if (rest.IndexOf("{{", StringComparison.Ordinal) >= 0)
                    syntaxErrors.Add(new TemplateSyntaxError(TemplateSyntaxErrorSeverity.Error, "Unclosed placeholder", full));
                else if (rest.IndexOf("}}", StringComparison.Ordinal) >= 0)
                    syntaxErrors.Add(new TemplateSyntaxError(TemplateSyntaxErrorSeverity.Warning, "\"}}\" without \"{{\"", full));

                runs[0].AddBeforeSelf(newRuns);
                foreach (var run in runs)
                    run.Remove();
            }
        }

        private void CheckBlocks()
        {
            var open = new Stack<Tag>();
            foreach (var run in TaggedRuns(document.Root))
            {
                var tag = ParseTag(run);
                if (tag.Kind == '#')
                    open.Push(tag);
                else if (tag.Kind == '/')
                {
                    if (open.Count == 0)
                        syntaxErrors.Add(new TemplateSyntaxError(TemplateSyntaxErrorSeverity.Error, "Block end without a start", tag.Text));
                    else if (tag.Path.Length > 0 && tag.Path != open.Peek().Path)
                        syntaxErrors.Add(new TemplateSyntaxError(TemplateSyntaxErrorSeverity.Error, "Block end doesn't match " + open.Pop().Text, tag.Text));
                    else
                        open.Pop();
                }
            }
            foreach (var tag in open.Reverse())
                syntaxErrors.Add(new TemplateSyntaxError(TemplateSyntaxErrorSeverity.Error, "Block is not closed", tag.Text));
        }

        private static XElement MakeTextRun(XElement runProperties, string text)
        {
            return new XElement(W + "r",
                runProperties == null ? null : new XElement(runProperties),
                new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), text));
        }

        private sealed class Tag
        {
            public char Kind;   // '#', '/' or '\0' for a value
            public string Path;
            public string Format;
            public string Text;
        }

        private static IEnumerable<XElement> TaggedRuns(XElement root) =>
            root.DescendantsAndSelf(W + "r").Where(r => r.Attribute(TagAttribute) != null);

        private static Tag ParseTag(XElement run)
        {
            var text = string.Concat(run.Elements(W + "t").Select(t => t.Value));
            var content = TagContentRegex.Match(TagRegex.Match(text).Groups[1].Value);
            var kind = content.Groups["kind"].Value;
            return new Tag
            {
                Kind = kind.Length == 0 ? '\0' : kind[0],
                Path = content.Groups["path"].Value,
                Format = content.Groups["format"].Value,
                Text = text,
            };
        }

        // ---- filling ----

        private sealed class Scope
        {
            public Scope(Scope parent, object item, bool hasItem)
            {
                Parent = parent;
                Item = item;
                HasItem = hasItem;
            }

            public Scope Parent { get; }
            public object Item { get; }
            public bool HasItem { get; }
        }

        private void Expand(XElement container, Scope scope, Output output)
        {
            while (true)
            {
                var run = TaggedRuns(container).FirstOrDefault();
                if (run == null)
                    return;
                var tag = ParseTag(run);
                if (tag.Kind == '#')
                    ExpandBlock(container, run, tag, scope, output);
                else if (tag.Kind == '/')
                    throw new InvalidOperationException("Template block end without a start: " + tag.Text);
                else
                    FillValue(run, tag, scope, output);
            }
        }

        private void FillValue(XElement run, Tag tag, Scope scope, Output output)
        {
            if (!TryResolve(tag.Path, scope, out var value))
            {
                // Strict is the only binding mode: an unknown name stops the rendering.
                throw new InvalidOperationException("Template placeholder " + tag.Text + " names nothing in the bound models.");
            }

            var runProperties = run.Element(W + "rPr");
            if (tag.Format.Length > 0)
            {
                var formatter = settings.Formatters.FirstOrDefault(f => f.Name == tag.Format && f.CanHandle(value));
                if (formatter == null && value != null)
                    throw new InvalidOperationException("No formatter \"" + tag.Format + "\" for the value of " + tag.Text);
                if (formatter != null)
                    run.AddBeforeSelf(formatter.Format(new FormatterContext(output, runProperties), value));
                run.Remove();
                return;
            }
            if (value is byte[])
                throw new InvalidOperationException("Binary value needs a formatter, e.g. " + tag.Text.Replace("}}", ":img}}"));

            var lines = FormatValue(value).Replace("\r\n", "\n").Split('\n');
            var newRun = new XElement(W + "r", runProperties == null ? null : new XElement(runProperties));
            for (int i = 0; i < lines.Length; i++)
            {
                if (i > 0)
                    newRun.Add(new XElement(W + "br"));
                newRun.Add(new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), lines[i]));
            }
            run.ReplaceWith(newRun);
        }

        private string FormatValue(object value)
        {
            var culture = settings.Culture ?? CultureInfo.CurrentCulture;
            switch (value)
            {
                case null: return string.Empty;
                case string s: return s;
                case IFormattable formattable: return formattable.ToString(null, culture);
                case IEnumerable items: return string.Join(", ", items.Cast<object>().Select(FormatValue));
                default: return value.ToString();
            }
        }

        private void ExpandBlock(XElement container, XElement startRun, Tag tag, Scope scope, Output output)
        {
            // The matching end marker: the first one after the start at the same depth.
            XElement endRun = null;
            int depth = 0;
            foreach (var run in TaggedRuns(container).SkipWhile(r => r != startRun).Skip(1))
            {
                var kind = ParseTag(run).Kind;
                if (kind == '#')
                    depth++;
                else if (kind == '/' && depth-- == 0)
                {
                    endRun = run;
                    break;
                }
            }
            if (endRun == null)
                throw new InvalidOperationException("Template block is not closed: " + tag.Text);

            var startAncestors = startRun.AncestorsAndSelf().ToList();
            var common = endRun.Ancestors().First(a => startAncestors.Contains(a));
            List<XElement> range;
            if (common.Name == W + "tr")
                range = new List<XElement> { common };
            else
            {
                var startTop = startAncestors[startAncestors.IndexOf(common) - 1];
                var endTop = endRun.AncestorsAndSelf().First(a => a.Parent == common);
                range = common.Elements().SkipWhile(e => e != startTop).TakeWhile(e => e != endTop).Concat(new[] { endTop }).ToList();
            }

            if (!TryResolve(tag.Path, scope, out var value))
                throw new InvalidOperationException("Template block " + tag.Text + " names nothing in the bound models.");
            var scopes = new List<Scope>();
            if (value is bool flag)
            {
                if (flag)
                    scopes.Add(scope);
            }
            else if (value is IEnumerable items && !(value is string) && !(value is byte[]))
                scopes.AddRange(items.Cast<object>().Select(item => new Scope(scope, item, true)));
            else if (value != null)
                scopes.Add(new Scope(scope, value, true));

            var runsInRange = range.SelectMany(e => e.DescendantsAndSelf(W + "r")).ToList();
            int startIndex = runsInRange.IndexOf(startRun);
            int endIndex = runsInRange.IndexOf(endRun);
            var paragraph = common.Name == W + "p" ? common : null;

            var anchor = new XElement("anchor");
            range[0].AddBeforeSelf(anchor);
            foreach (var element in range)
                element.Remove();

            foreach (var itemScope in scopes)
            {
                var copy = new XElement("copy", range.Select(e => new XElement(e)));
                var copyRuns = copy.Descendants(W + "r").ToList();
                var markers = new[] { copyRuns[startIndex], copyRuns[endIndex] };
                foreach (var marker in markers)
                {
                    var markerParagraph = marker.Parent;
                    marker.Remove();
                    if (markerParagraph != null && markerParagraph.Name == W + "p" && paragraph == null)
                        RemoveIfEmpty(markerParagraph);
                }
                Expand(copy, itemScope, output);
                var elements = copy.Elements().ToList();
                copy.RemoveNodes();
                anchor.AddBeforeSelf(elements);
            }

            var parent = anchor.Parent;
            anchor.Remove();
            if (paragraph != null)
                RemoveIfEmpty(paragraph);
            else if (parent != null && parent.Name == W + "tbl" && !parent.Elements(W + "tr").Any())
                parent.Remove();
        }

        /// <summary>
        /// Removes a paragraph that has no text or drawing left, except the last one of a table
        /// cell, which Word needs.
        /// </summary>
        private static void RemoveIfEmpty(XElement paragraph)
        {
            if (paragraph.Parent == null)
                return;
            bool hasContent = paragraph.Descendants(W + "t").Any(t => t.Value.Length > 0)
                || paragraph.Descendants().Any(e => e.Name == W + "drawing" || e.Name == W + "pict" || e.Name == W + "object" || e.Name == W + "br" || e.Name == W + "tab")
                || paragraph.Descendants(W + "r").Any(r => r.Attribute(TagAttribute) != null);
            if (hasContent)
                return;
            if (paragraph.Parent.Name == W + "tc" && paragraph.Parent.Elements(W + "p").Count() <= 1)
                return;
            paragraph.Remove();
        }

        private bool TryResolve(string path, Scope scope, out object value)
        {
            value = null;
            string[] parts;
            if (path.StartsWith(".", StringComparison.Ordinal))
            {
                var itemScope = scope;
                while (itemScope != null && !itemScope.HasItem)
                    itemScope = itemScope.Parent;
                if (itemScope == null)
                    return false;
                value = itemScope.Item;
                parts = path.Substring(1).Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            }
            else
            {
                parts = path.Split('.');
                if (!models.TryGetValue(parts[0], out value))
                    return false;
                parts = parts.Skip(1).ToArray();
            }

            foreach (var part in parts)
            {
                if (value == null)
                    return true;
                var type = value.GetType();
                var property = type.GetProperty(part, BindingFlags.Public | BindingFlags.Instance);
                if (property != null && property.GetIndexParameters().Length == 0)
                    value = property.GetValue(value);
                else if (type.GetField(part, BindingFlags.Public | BindingFlags.Instance) is FieldInfo field)
                    value = field.GetValue(value);
                else
                    return false;
            }
            return true;
        }

        // ---- package parts ----

        internal sealed class Output
        {
            internal static readonly XNamespace WP = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
            internal static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
            internal static readonly XNamespace PIC = "http://schemas.openxmlformats.org/drawingml/2006/picture";
            internal static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            internal static readonly (string prefix, XNamespace ns)[] DrawingNamespaces = { ("wp", WP), ("a", A), ("pic", PIC), ("r", R) };

            internal sealed class Image
            {
                public string RelationshipId;
                public string Target;
                public string Extension;
                public byte[] Data;
            }

            internal readonly List<Image> Images = new List<Image>();
            private int drawingId = 1000;

            internal string AddImagePart(byte[] data, string extension)
            {
                var number = (Images.Count + 1).ToString(CultureInfo.InvariantCulture);
                var image = new Image
                {
                    RelationshipId = "rIdTplImg" + number,
                    Target = "media/template_image" + number + "." + extension,
                    Extension = extension,
                    Data = data,
                };
                Images.Add(image);
                return image.RelationshipId;
            }

            internal int NextDrawingId() => ++drawingId;
        }

        private static XDocument LoadXml(ZipArchiveEntry entry)
        {
            using (var stream = entry.Open())
                return XDocument.Load(stream, LoadOptions.PreserveWhitespace);
        }

        private static void WriteXml(ZipArchive zip, string name, XDocument xml)
        {
            using (var stream = zip.CreateEntry(name).Open())
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                xml.Save(writer, SaveOptions.DisableFormatting);
        }

        private static XDocument AddImageRelationships(XDocument rels, Output output)
        {
            foreach (var image in output.Images)
            {
                rels.Root.Add(new XElement(Rels + "Relationship",
                    new XAttribute("Id", image.RelationshipId),
                    new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/image"),
                    new XAttribute("Target", image.Target)));
            }
            return rels;
        }

        private static XDocument AddImageContentTypes(XDocument types, Output output)
        {
            foreach (var extension in output.Images.Select(i => i.Extension).Distinct())
            {
                if (types.Root.Elements(ContentTypes + "Default").Any(d => string.Equals((string)d.Attribute("Extension"), extension, StringComparison.OrdinalIgnoreCase)))
                    continue;
                types.Root.AddFirst(new XElement(ContentTypes + "Default",
                    new XAttribute("Extension", extension),
                    new XAttribute("ContentType", extension == "jpeg" ? "image/jpeg" : "image/" + extension)));
            }
            return types;
        }
    }
}
