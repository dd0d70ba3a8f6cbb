using System;
using System.IO;

namespace TalroLia.Util.Logger
{
    /// <summary>
    /// Where the entity library reports errors, warnings and (with ShowSql) its SQL.
    /// </summary>
    public interface IEntityLogger
    {
        void Error(string message, Exception exception, string source);

        void Error(Exception exception, string source);

        void Info(string message, string source);
    }

    /// <summary>
    /// Writes each entry as a line with its time, level and source to a text writer, standard
    /// error unless another is given.
    /// </summary>
    public class EntityLogger : IEntityLogger
    {
        private readonly TextWriter writer;

        public EntityLogger(TextWriter writer = null)
        {
            this.writer = writer ?? Console.Error;
        }

        public void Error(string message, Exception exception, string source)
        {
            Write("ERROR", source, message + Environment.NewLine + exception);
        }

        public void Error(Exception exception, string source)
        {
            Write("ERROR", source, exception?.ToString());
        }

        public void Info(string message, string source)
        {
            Write("INFO", source, message);
        }

        internal void Warning(string message)
        {
            Write("WARNING", null, message);
        }

        private void Write(string level, string source, string text)
        {
            lock (writer)
                writer.WriteLine($"{DateTime.Now:O} {level} [{source}] {text}");
        }
    }

    /// <summary>
    /// The library's own log, for the classes that have no logger of their own.
    /// </summary>
    public static class Log
    {
        private static readonly EntityLogger logger = new EntityLogger();

        public static void Error(Exception exception, string source = null)
        {
            logger.Error(exception, source);
        }

        public static void Warning(string message)
        {
            logger.Warning(message);
        }
    }
}
