using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using DocxTemplater;
using DocxTemplater.Images;
using Xunit;

namespace Tests.MakerLibs
{
    public class DocxTemplaterTests
    {
        public class Pair { public string Text { get; set; } public string Value { get; set; } }
        public class Model
        {
            public Pair Name { get; set; }
            public Pair[] Inputs { get; set; }
            public bool HasImage => Image != null;
            public byte[] Image { get; set; }
        }

        private static readonly byte[] Png = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

        /// <summary>A .docx holding the given w:body content, as Word writes it (minimal parts).</summary>
        private static MemoryStream Docx(string body)
        {
            var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                void Add(string name, string xml)
                {
                    using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
                        w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml);
                }
                Add("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
                Add("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
                Add("word/_rels/document.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"/>");
                Add("word/document.xml", "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>" + body + "<w:sectPr/></w:body></w:document>");
            }
            ms.Position = 0;
            return ms;
        }

        private static string P(string text) => "<w:p><w:r><w:t xml:space=\"preserve\">" + text + "</w:t></w:r></w:p>";

        private static ProcessSettings Settings()
        {
            var settings = new ProcessSettings { BindingErrorHandling = BindingErrorHandling.Strict, Culture = CultureInfo.InvariantCulture };
            settings.RegisterFormatter(new ImageFormatter());
            return settings;
        }

        [Fact]
        public void TemplateIsRenderedWithValuesRepeatedRowsAndImage()
        {
            // Word split the first placeholder over two runs.
            var body = "<w:p><w:r><w:t>Project: {{ds.Na</w:t></w:r><w:r><w:t>me.Value}}</w:t></w:r></w:p>"
                + "<w:tbl><w:tr><w:tc><w:p><w:r><w:t>{{#ds.Inputs}}{{.Text}}</w:t></w:r></w:p></w:tc>"
                + "<w:tc><w:p><w:r><w:t>{{.Value}}{{/ds.Inputs}}</w:t></w:r></w:p></w:tc></w:tr></w:tbl>"
                + P("{{#ds.HasImage}}") + P("{{ds.Image:img}}") + P("{{/ds.HasImage}}");
            var model = new Model
            {
                Name = new Pair { Text = "Name", Value = "Oak 7" },
                Inputs = new[] { new Pair { Text = "Rope height", Value = "8.5 m" }, new Pair { Text = "Distance", Value = "20 m" } },
                Image = Png,
            };

            var output = new MemoryStream();
            using (var template = new DocxTemplate(Docx(body), Settings()))
            {
                Assert.Equal(new[] { "ds" }, template.GetTemplateSchema().Roots);
                Assert.Empty(template.ValidateTemplateSyntax());
                template.BindModel("ds", model);
                template.Save(output);
            }

            using (var zip = new ZipArchive(new MemoryStream(output.ToArray())))
            {
                var xml = new StreamReader(zip.GetEntry("word/document.xml").Open()).ReadToEnd();
                Assert.Contains(">Oak 7<", xml);
                Assert.Equal(2, xml.Split(new[] { "<w:tr>" }, StringSplitOptions.None).Length - 1);
                Assert.Contains(">Rope height<", xml);
                Assert.Contains(">20 m<", xml);
                Assert.DoesNotContain("{{", xml);
                var media = zip.Entries.Single(e => e.FullName.StartsWith("word/media/", StringComparison.Ordinal));
                Assert.Equal(Png.Length, media.Length);
                var rels = new StreamReader(zip.GetEntry("word/_rels/document.xml.rels").Open()).ReadToEnd();
                Assert.Contains(media.FullName.Substring("word/".Length), rels);
            }
        }

        [Fact]
        public void BrokenPlaceholdersAreReportedAsTemplateIssues()
        {
            using (var template = new DocxTemplate(Docx(P("{{ds.Na me}}") + P("{{#ds.Inputs}}") + P("{{ds.Name.Value")), Settings()))
            {
                var issues = template.ValidateTemplateSyntax();
                Assert.Equal(3, issues.Count(i => i.Severity == TemplateSyntaxErrorSeverity.Error));
                Assert.Contains("{{ds.Na me}}", issues.First().ToString());
            }
        }
    }
}
