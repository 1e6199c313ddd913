using System;

namespace SyriVan.Shared.Logging
{
    /// <summary>
    /// Named console logger: one line per call, "HH:mm:ss.fff [LEVEL] [name] message".
    /// </summary>
    public sealed class Logger
    {
        private readonly string _name;

        internal Logger(string name) => _name = name;

        public void Debug(string message) => Write("DEBUG", message);
        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);

        /// <summary>The exception, when given, follows the message on its own lines.</summary>
        public void Error(string message, Exception? ex = null) =>
            Write("ERROR", ex is null ? message : $"{message}{Environment.NewLine}{ex}");

        private void Write(string level, string message) =>
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{level}] [{_name}] {message}");
    }

    public static class LoggerFactory
    {
        public static Logger Create(string name) => new(name);
    }
}
