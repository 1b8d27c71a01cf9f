// Stand-in for iTextSharp's XML worker (iTextSharp.tool.xml.*), which no registry serves here.
// Written from its callers (DataFrontEnd.CreatePDF) only: the parsed HTML is handed on to
// iTextSharp.LGPLv2.Core's HTML parser, which fills the document of the PdfWriterPipeline.
using System;
using System.IO;
using System.Text;
using iTextSharp.text;
using iTextSharp.text.html.simpleparser;
using iTextSharp.text.pdf;
using iTextSharp.tool.xml.html;
using iTextSharp.tool.xml.parser;
using iTextSharp.tool.xml.pipeline.css;
using iTextSharp.tool.xml.pipeline.end;
using iTextSharp.tool.xml.pipeline.html;

namespace iTextSharp.tool.xml
{
    public interface IPipeline
    {
        IPipeline Next { get; }
    }

    public class XMLWorker : IXMLParserListener
    {
        private readonly IPipeline _pipeline;

        public XMLWorker(IPipeline pipeline, bool parseHtml)
        {
            _pipeline = pipeline;
        }

        /// <summary>Parses the HTML text and adds its elements to the document at the pipeline's end.</summary>
        public void Content(string text)
        {
            var pipeline = _pipeline;
            while (!(pipeline is PdfWriterPipeline))
            {
                pipeline = pipeline.Next;
            }
            var document = ((PdfWriterPipeline)pipeline).Document;
            // HtmlWorker takes a heading's number for its size (5 pt for h2); the report's title is
            // an h2, set at 1.5 times the 12 pt text as a browser's default style sheet sets it.
            var styles = new StyleSheet();
            styles.LoadTagStyle("h2", "size", "18pt");
            foreach (var element in HtmlWorker.ParseToList(new StringReader(text), styles))
            {
                document.Add(element);
            }
        }
    }

    public class XMLWorkerHelper
    {
        private static readonly XMLWorkerHelper Instance = new XMLWorkerHelper();

        public static XMLWorkerHelper GetInstance()
        {
            return Instance;
        }

        public ICSSResolver GetDefaultCssResolver(bool addDefaultCss)
        {
            return new CssResolver();
        }

        private class CssResolver : ICSSResolver
        {
        }
    }
}

namespace iTextSharp.tool.xml.html
{
    public interface ITagProcessorFactory
    {
    }

    public static class Tags
    {
        private class HtmlTagProcessorFactory : ITagProcessorFactory
        {
        }

        public static ITagProcessorFactory GetHtmlTagProcessorFactory()
        {
            return new HtmlTagProcessorFactory();
        }
    }
}

namespace iTextSharp.tool.xml.parser
{
    public interface IXMLParserListener
    {
        void Content(string text);
    }

    public class XMLParser
    {
        private readonly IXMLParserListener _listener;

        public XMLParser(bool isHtml, IXMLParserListener listener, Encoding charset)
        {
            _listener = listener;
        }

        /// <summary>Reads the whole text and hands it to the listener; the reader is closed.</summary>
        public void Parse(TextReader reader)
        {
            string text;
            using (reader)
            {
                text = reader.ReadToEnd();
            }
            _listener.Content(text);
        }
    }
}

namespace iTextSharp.tool.xml.pipeline.css
{
    public interface ICSSResolver
    {
    }

    public class CssResolverPipeline : IPipeline
    {
        public CssResolverPipeline(ICSSResolver cssResolver, IPipeline next)
        {
            Next = next;
        }

        public IPipeline Next { get; private set; }
    }
}

namespace iTextSharp.tool.xml.pipeline.html
{
    public class HtmlPipelineContext
    {
        public HtmlPipelineContext(object cssAppliers)
        {
        }

        /// <summary>HtmlWorker knows the HTML tags itself, so the factory is not kept.</summary>
        public HtmlPipelineContext SetTagFactory(ITagProcessorFactory factory)
        {
            return this;
        }
    }

    public class HtmlPipeline : IPipeline
    {
        public HtmlPipeline(HtmlPipelineContext hpc, IPipeline next)
        {
            Next = next;
        }

        public IPipeline Next { get; private set; }
    }
}

namespace iTextSharp.tool.xml.pipeline.end
{
    public class PdfWriterPipeline : IPipeline
    {
        public PdfWriterPipeline(Document doc, PdfWriter writer)
        {
            Document = doc;
        }

        public Document Document { get; private set; }

        public IPipeline Next
        {
            get { return null; }
        }
    }
}
