// Stand-in for AMP's SDK (ModuleShared): loggers that write one line a message to a text writer.
// TextWriterLogger over Console.Out is the console logger of the example host.
using System;
using System.IO;
using System.Threading.Tasks;

namespace ModuleShared
{
    public class TextWriterLogger : ILogger
    {
        private readonly TextWriter writer;

        public TextWriterLogger(TextWriter writer)
        {
            this.writer = writer;
        }

        private void Write(string level, string message)
        {
            lock (writer)
            {
                writer.WriteLine($"[{DateTime.Now:HH:mm:ss}] [{level}] {message}");
                writer.Flush();
            }
        }

        public void Info(string message) => Write("Info", message);
        public void Debug(string message) => Write("Debug", message);
        public void Warning(string message) => Write("Warning", message);
        public void Error(string message) => Write("Error", message);
        public void WriteException(Exception ex) => Write("Error", ex.ToString());
        public void ConsoleOutput(string line) => Write("Console", line);
        public void Chat(string user, string message) => Write("Chat", $"{user}: {message}");
    }

    public class StringWriterLogger : TextWriterLogger
    {
        public StringWriterLogger(StringWriter writer) : base(writer) { }
    }

    public class BasicLocalFileLogger : TextWriterLogger, IAsyncDisposable
    {
        private readonly StreamWriter file;

        public BasicLocalFileLogger(string path) : this(new StreamWriter(path, true)) { }

        private BasicLocalFileLogger(StreamWriter file) : base(file)
        {
            this.file = file;
        }

        public ValueTask DisposeAsync() => file.DisposeAsync();
    }
}
