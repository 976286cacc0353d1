/*
 * Builds JPEGs that carry only an XMP packet, each in a new folder, and reads them through
 * FileTagReader and FileTagReaderService. The tests check split keywords, the star text appended
 * as the last tag, the comment, missing files and folders, the timeout log line, reads after
 * StopService, and a cancelled read.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using SolreVia.Shell;
using Xunit;

namespace SolreVia.Tests
{
    internal static class XmpJpeg
    {
        /// <summary>
        /// Writes a JPEG holding only an APP1 XMP packet with the keywords, rating and comment, in
        /// a new folder of its own.
        /// </summary>
        public static string Make(string name, int rating, string comment, params string[] keywords)
        {
            // Keywords and comment go into the XML as they are, so they must not contain markup
            // characters.
            string xmp = "<x:xmpmeta xmlns:x='adobe:ns:meta/'><rdf:RDF xmlns:rdf='http://www.w3.org/1999/02/22-rdf-syntax-ns#'>"
                + "<rdf:Description rdf:about='' xmlns:dc='http://purl.org/dc/elements/1.1/' xmlns:xmp='http://ns.adobe.com/xap/1.0/'"
                + $" xmlns:exif='http://ns.adobe.com/exif/1.0/' xmp:Rating='{rating}'><dc:subject><rdf:Bag>"
                + string.Concat(keywords.Select(k => $"<rdf:li>{k}</rdf:li>")) + "</rdf:Bag></dc:subject>"
                + $"<exif:UserComment><rdf:Alt><rdf:li xml:lang='x-default'>{comment}</rdf:li></rdf:Alt></exif:UserComment>"
                + "</rdf:Description></rdf:RDF></x:xmpmeta>";
            // The APP1 data begins with the XMP namespace name and a null byte, then the packet;
            // the length adds the two bytes of the length field itself.
            byte[] app1 = Encoding.UTF8.GetBytes("http://ns.adobe.com/xap/1.0/\0" + xmp);
            int length = app1.Length + 2;
            // Each call makes a GUID-named folder, so two files from Make are in different
            // folders.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, new byte[] { 0xFF, 0xD8, 0xFF, 0xE1, (byte)(length >> 8), (byte)length }
                .Concat(app1).Concat(new byte[] { 0xFF, 0xD9 }).ToArray());
            return path;
        }
    }

    public class FileTagReaderTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own file and folder.
        /// </summary>
        private readonly string _path = XmpJpeg.Make("oslo.jpg", 4, "Harbour at dusk", "Places|Europe|Oslo", "boats");

        [Fact]
        public void Reads_split_keywords_rating_and_comment()
        {
            using (var reader = new FileTagReader())
            {
                reader.ReadFileTags(_path);
                Assert.True(reader.HasData);
                // The hierarchical keyword splits at each '|' into three tags, and the four-star
                // text follows the keywords as the last tag.
                Assert.Equal(new[] { "Places", "Europe", "Oslo", "boats", "★★★★☆" }, reader.Tags);
                Assert.Equal(4, reader.RatingNum);
                Assert.Equal("★★★★☆", reader.RatingString);
                Assert.Equal("Harbour at dusk", reader.Comments);

                // With splitting off, the same keyword comes back whole.
                reader.SplitHierarchicalKeywords = false;
                reader.ReadFileTags(_path);
                Assert.Equal("Places|Europe|Oslo", reader.Tags[0]);
            }
        }

        [Fact]
        public void Missing_file_and_missing_folder_give_no_data_and_a_late_read_times_out()
        {
            using (var reader = new FileTagReader())
            {
                // The first path names a missing file in an existing folder, the second a missing
                // folder.
                reader.ReadFileTags(Path.Combine(Path.GetDirectoryName(_path), "none.jpg"));
                Assert.False(reader.HasData);
                reader.ReadFileTags(Path.Combine(Path.GetDirectoryName(_path), "none", "oslo.jpg"));
                Assert.False(reader.HasData);

                // The aborted read may still be writing the results, so the caller's own log line
                // shows the limit.
                var logger = new QueueLogger();
                reader.Logger = logger;
                // A wait time of zero gives the read no time, so the timeout line is logged.
                reader.MaxWaitTime = 0;
                reader.ReadFileTags(_path);
                Assert.Contains("Reading tags for .jpg timed out.", logger.Lines);
            }
        }

        private sealed class QueueLogger : ILogger
        {
            /// <summary>
            /// This is a concurrent queue because the aborted read can still log from its own
            /// thread while the test reads Lines.
            /// </summary>
            public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

            public void WriteLine(string message) => Lines.Enqueue(message);

            public void WriteLine(Exception ex) => Lines.Enqueue(ex.Message);
        }
    }

    public class FileTagReaderServiceTests
    {
        [Fact]
        public void Reads_files_in_two_folders_and_again_after_stop()
        {
            string first = XmpJpeg.Make("a.jpg", 2, "first", "cats");
            string second = XmpJpeg.Make("b.jpg", 5, "second", "dogs");
            var service = new FileTagReaderService();

            // Each file is in its own folder, so the second read opens a different folder than the
            // first.
            Assert.True(service.ReadTags(first, CancellationToken.None));
            Assert.Equal(new[] { "cats", "★★☆☆☆" }, service.Tags);
            Assert.True(service.ReadTags(second, CancellationToken.None));
            Assert.Equal(new[] { "dogs", "★★★★★" }, service.Tags);
            Assert.Equal("second", service.Comments);

            service.StopService();
            // A read after StopService still succeeds, and the test expects RunCount to be 3 after
            // these three reads.
            Assert.True(service.ReadTags(first, CancellationToken.None));
            Assert.Equal(3, service.RunCount);
            service.StopService();
        }

        /// <summary>
        /// Notes whether the thread of the last logged line is a background thread.
        /// </summary>
        private sealed class ThreadLogger : ILogger
        {
            /// <summary>
            /// This field is written on whichever thread logs and is read by the test after
            /// StopService.
            /// </summary>
            public bool LastOnBackground;

            public void WriteLine(string message) => LastOnBackground = Thread.CurrentThread.IsBackground;

            public void WriteLine(Exception ex) => LastOnBackground = Thread.CurrentThread.IsBackground;
        }

        [Fact]
        public void Cancelled_token_gives_false_and_the_worker_does_not_keep_the_process_alive()
        {
            // A background thread does not keep a .NET process running, which is why the test
            // checks the thread of the last log line.
            var logger = new ThreadLogger();
            var service = new FileTagReaderService { Logger = logger };
            // A token created already cancelled makes ReadTags return false.
            Assert.False(service.ReadTags(XmpJpeg.Make("a.jpg", 1, "c", "k"), new CancellationToken(true)));
            service.StopService();
            // The worker logged the cancellation last.
            Assert.True(logger.LastOnBackground);
        }
    }
}
