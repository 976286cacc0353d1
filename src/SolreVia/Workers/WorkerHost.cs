using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using Newtonsoft.Json;

namespace SolreVia.Workers
{
    // The helper process side. Creates the named pipe given as the first argument, waits for
    // the main app to connect, answers request lines with OK:<json> / ERR:<message>, and exits
    // once the pipe closes or an "exit" line arrives.
    public static class WorkerHost
    {
        public static void Run(string[] args, Func<string, object> handler)
        {
            // Without a pipe name there is nothing to serve, so the process exits at once.
            if (args.Length == 0)
                return;

            // Only one instance is allowed, so exactly one client is served per process.
            using (NamedPipeServerStream pipe = new NamedPipeServerStream(args[0],
                PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.None))
            {
                pipe.WaitForConnection();

                // The encoding omits a BOM so the first reply starts with "OK:" or "ERR:" and no
                // prefix bytes.
                UTF8Encoding utf8 = new UTF8Encoding(false);
                // leaveOpen lets the outer using own and dispose the pipe.
                using (StreamReader reader = new StreamReader(pipe, utf8, false, 4096, true))
                using (StreamWriter writer = new StreamWriter(pipe, utf8, 4096, true) { AutoFlush = true })
                {
                    while (true)
                    {
                        string line;
                        try
                        {
                            line = reader.ReadLine();
                        }
                        catch (IOException)
                        {
                            // host went away without sending "exit"
                            break;
                        }

                        // A null line means the client closed its end.
                        if (line == null || line == "exit")
                            break;

                        string reply;
                        try
                        {
                            // The handler runs inside the try, so its exceptions, IOExceptions
                            // such as a file that cannot be opened included, become ERR replies.
                            reply = "OK:" + JsonConvert.SerializeObject(handler(line));
                        }
                        catch (Exception ex)
                        {
                            // Line breaks are replaced because the client reads replies line by
                            // line, and it ends a line at a carriage return too.
                            reply = "ERR:" + ex.Message.Replace('\r', ' ').Replace('\n', ' ');
                        }

                        try
                        {
                            writer.WriteLine(reply);
                        }
                        catch (IOException)
                        {
                            // host went away while we were writing
                            break;
                        }
                    }
                }
            }
        }
    }
}
