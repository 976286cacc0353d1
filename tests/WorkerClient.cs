using System;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using System.Threading;

namespace SolreVia.Tests
{
    /// <summary>
    /// Runs a worker's own Main on a thread with a fresh pipe name and talks to it as the main app
    /// does: one request line, one reply line.
    /// </summary>
    internal sealed class WorkerClient : IDisposable
    {
        public readonly Thread Worker;
        private readonly NamedPipeClientStream _pipe;
        private readonly StreamReader _reader;
        private readonly StreamWriter _writer;

        public WorkerClient(string assemblyName)
        {
            string pipeName = Guid.NewGuid().ToString("N");
            MethodInfo main = Assembly.Load(assemblyName).EntryPoint;
            Worker = new Thread(() => main.Invoke(null, new object[] { new[] { pipeName } })) { IsBackground = true };
            Worker.Start();
            _pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            _pipe.Connect(10000);
            _reader = new StreamReader(_pipe, new UTF8Encoding(false));
            _writer = new StreamWriter(_pipe, new UTF8Encoding(false)) { AutoFlush = true };
        }

        public string Ask(string line)
        {
            _writer.WriteLine(line);
            return _reader.ReadLine();
        }

        public void Dispose() => _pipe.Dispose();
    }
}
