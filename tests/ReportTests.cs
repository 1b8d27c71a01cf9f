using System.IO;
using System.Text;
using iTextSharp.text.pdf;
using VelviDor.Common.DataManipulation;
using Xunit;

namespace VelviDor.Tests
{
    public class ReportTests
    {
        [Fact]
        public void CreatePdfWritesTheHtmlReportAsPdf()
        {
            var dir = Path.Combine(Path.GetTempPath(), "VelviDorReportTests");
            Directory.CreateDirectory(dir);
            var html = Path.Combine(dir, "in.html");
            var pdf = Path.Combine(dir, "out.pdf");
            File.WriteAllText(html, "<html><body><h2>Identification results</h2><table border=\"1\"><tr><th>Cell</th><th>Species</th></tr>"
                + "<tr><td bgcolor=\"#90EE90\">A01</td><td>Escherichia coli LT1</td></tr></table></body></html>");

            DataFrontEnd.CreatePDF(html, pdf);

            var bytes = File.ReadAllBytes(pdf);
            Assert.Equal("%PDF", Encoding.ASCII.GetString(bytes, 0, 4));
            var reader = new PdfReader(bytes);
            var text = Encoding.ASCII.GetString(reader.GetPageContent(1));
            Assert.Contains("Escherichia coli LT1", text);
        }

        [Fact]
        public void AboutDialogOpensItsBox()
        {
            using (var closer = new DialogCloser())
            {
                DataFrontEnd.AboutDialog();
                Assert.Single(closer.Captions);
            }
        }

        [Fact]
        public void SelectXmlFileInDirGivesNullWhenThePickerIsClosed()
        {
            var dir = Path.Combine(Path.GetTempPath(), "VelviDorReportTests", "lis");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "a.xml"), "<a/>");
            File.WriteAllText(Path.Combine(dir, "b.xml"), "<b/>");
            using (var closer = new DialogCloser())
            {
                Assert.Null(DataFrontEnd.SelectXmlFileInDir(dir));
                Assert.Single(closer.Captions);
            }
        }
    }
}
