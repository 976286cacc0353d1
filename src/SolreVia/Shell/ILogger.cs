using System;

namespace SolreVia.Shell
{
    /// <summary>
    /// This is the logging interface expected by these classes. You should implement it
    /// and assign an instance to the Logger properties.
    /// </summary>
    ///
    /// <example>
    /// Here's an example of a basic implementation:
    ///
    /// <code language="csharp">
    /// public class MyLogger : ILogger
    /// {
    ///     public void WriteLine(string line)
    ///     {
    ///         // Write a line to the error log file
    ///     }
    ///
    ///     public void WriteLine(Exception exception)
    ///     {
    ///         // Write the exception details to the log file
    ///     }
    /// }
    /// </code>
    ///
    /// Assign to the thread with a line like this:
    ///
    /// <code language="csharp">
    /// service.Logger = myLogger;
    /// </code>
    /// </example>

    public interface ILogger
    {
        /// <summary>
        /// Receives one line of text per call, such as a timeout or error message.
        /// </summary>
        void WriteLine(string message);

        /// <summary>
        /// Receives the full exception after its message has been logged as a line.
        /// </summary>
        void WriteLine(Exception ex);
    }
}
