/*
 * Serves PDF text extraction over the worker pipe. Each request line is JSON naming a file and an
 * optional text limit. The file is opened with PdfPig, its document information and page count are
 * copied into a result, and the words of its pages are joined with single spaces. WorkerHost.Run
 * serializes the returned object into the reply and turns any exception thrown here into an error
 * reply.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using UglyToad.PdfPig;

namespace PdfWorker
{
    internal class PdfRequest
    {
        public string Path { get; set; }
        public bool TextLimitEnabled { get; set; }
        public int TextLimitSize { get; set; }
    }

    /// <summary>
    /// Json.NET serializes public fields as well as properties, so each of these becomes a key in
    /// the reply JSON.
    /// </summary>
    internal class PdfTextResult
    {
        public string Author;
        public string Title;
        public string Subject;
        public string Keywords;
        public string CreationDate;
        public string ModifiedDate;
        public string Creator;
        public string Producer;
        public int NumberOfPages;
        public string Content;
    }

    internal static class Program
    {
        private static void Main(string[] args)
        {
            SolreVia.Workers.WorkerHost.Run(args, ProcessRequest);
        }

        private static object ProcessRequest(string requestLine)
        {
            PdfRequest request = JsonConvert.DeserializeObject<PdfRequest>(requestLine);
            PdfTextResult pdfTextResult = new PdfTextResult();

            using (PdfDocument pdfDocument = PdfDocument.Open(request.Path))
            {
                pdfTextResult.Author = pdfDocument.Information.Author;
                pdfTextResult.Title = pdfDocument.Information.Title;
                pdfTextResult.Subject = pdfDocument.Information.Subject;
                pdfTextResult.Keywords = pdfDocument.Information.Keywords;
                pdfTextResult.CreationDate = pdfDocument.Information.CreationDate;
                pdfTextResult.ModifiedDate = pdfDocument.Information.ModifiedDate;
                pdfTextResult.Creator = pdfDocument.Information.Creator;
                pdfTextResult.Producer = pdfDocument.Information.Producer;
                pdfTextResult.NumberOfPages = pdfDocument.NumberOfPages;

                StringBuilder pdfText = new StringBuilder();
                bool limitReached = false;
                foreach (UglyToad.PdfPig.Content.Page page in pdfDocument.GetPages())
                {
                    foreach (UglyToad.PdfPig.Content.Word pdfWord in page.GetWords())
                    {
                        string text = pdfWord.Text.Trim();
                        pdfText.Append(text);
                        // The limit is checked after a word is appended, so the text can exceed
                        // TextLimitSize by one word plus the ellipsis: with a limit of 10, "Hello
                        // " reaches 6, then "world" makes 11, giving "Hello world...".
                        if (request.TextLimitEnabled && pdfText.Length > request.TextLimitSize)
                        {
                            pdfText.Append("...");
                            limitReached = true;
                            break;
                        }
                        // A word that trims to empty adds nothing, not even a separator.
                        if (text.Length > 0)
                            pdfText.Append(' ');
                    }
                    // The inner break only leaves the word loop, so this flag is needed to stop
                    // reading further pages.
                    if (limitReached)
                        break;
                }
                pdfTextResult.Content = pdfText.ToString();
            }

            return pdfTextResult;
        }
    }
}
