using System;
using System.IO;
using System.Threading;
using SolreVia.Shell;

namespace ReadTags
{
    /// <summary>
    /// Reads the tags, rating and comments of each file given on the command line through one
    /// FileTagReaderService.
    /// </summary>
    internal static class Program
    {
        private class ConsoleLogger : ILogger
        {
            public void WriteLine(string message) => Console.Error.WriteLine(message);

            public void WriteLine(Exception ex) => Console.Error.WriteLine(ex);
        }

        private static void Main(string[] args)
        {
            var service = new FileTagReaderService { Logger = new ConsoleLogger() };
            foreach (string path in args)
            {
                // The Shell opens folders by their full path.
                bool found = service.ReadTags(Path.GetFullPath(path), CancellationToken.None);
                Console.WriteLine($"{path}: {found}");
                Console.WriteLine($"  Tags: {string.Join(", ", service.Tags)}");
                Console.WriteLine($"  RatingNum: {service.RatingNum}  RatingString: {service.RatingString}");
                Console.WriteLine($"  Comments: {service.Comments}");
            }
            service.StopService();
        }
    }
}
