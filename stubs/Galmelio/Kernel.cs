// Stand-in for the reading side of the Galmelio PDF library, which no registry serves: only what
// SignatureHelper calls. PdfPig reads the pages and their words.
using System;
using System.Collections.Generic;
using System.Linq;
using Galmelio.Kernel.Geom;
using Galmelio.Kernel.Pdf.Canvas.Parser.Listener;
using UglyToad.PdfPig.Content;

namespace Galmelio.Kernel.Pdf
{
    public record PdfReader(string Path);

    public class PdfDocument(PdfReader reader) : IDisposable
    {
        private readonly UglyToad.PdfPig.PdfDocument document = UglyToad.PdfPig.PdfDocument.Open(reader.Path);

        public int GetNumberOfPages() => document.NumberOfPages;

        public Page GetPage(int number) => document.GetPage(number);

        public void Dispose() => document.Dispose();
    }

    public class StampingProperties
    {
    }
}

namespace Galmelio.Kernel.Geom
{
    /// <summary>In PDF user space, with the origin at the bottom left.</summary>
    public record Rectangle(double X, double Y, double Width, double Height);

    /// <summary>vals holds x, then y.</summary>
    public record Vector(params double[] vals);
}

namespace Galmelio.Kernel.Pdf.Canvas.Parser
{
    public class PdfCanvasProcessor(IEventListener listener)
    {
        /// <summary>Hands each word of the page to the listener, with its baseline.</summary>
        public void ProcessPageContent(Page page)
        {
            foreach (Word word in page.GetWords())
            {
                var start = word.Letters.First().StartBaseLine;
                var end = word.Letters.Last().EndBaseLine;
                listener.EventOccurred(new TextChunk(word.Text, new TextChunkLocation(new Vector(start.X, start.Y), new Vector(end.X, end.Y))));
            }
        }
    }
}

namespace Galmelio.Kernel.Pdf.Canvas.Parser.Listener
{
    public interface IEventListener
    {
        void EventOccurred(TextChunk chunk);
    }

    public class FilteredEventListener : IEventListener
    {
        public readonly List<IEventListener> delegates = new List<IEventListener>();

        public T AttachEventListener<T>(T listener) where T : IEventListener
        {
            delegates.Add(listener);
            return listener;
        }

        public void EventOccurred(TextChunk chunk) => delegates.ForEach(listener => listener.EventOccurred(chunk));
    }

    public class LocationTextExtractionStrategy : IEventListener
    {
        public readonly List<TextChunk> locationalResult = new List<TextChunk>();

        public void EventOccurred(TextChunk chunk) => locationalResult.Add(chunk);
    }

    public record TextChunk(string text, TextChunkLocation location);

    public record TextChunkLocation(Vector Start, Vector End)
    {
        public Vector GetStartLocation() => Start;

        public Vector GetEndLocation() => End;
    }
}

namespace Galmelio.IO.Image
{
    public static class ImageDataFactory
    {
        public static PdfSharp.Drawing.XImage Create(string path) => PdfSharp.Drawing.XImage.FromFile(path);
    }
}
