// Stand-in for the TechHub agent's logging: every message goes to standard error, tagged with the
// log id and the level.
using System;

namespace Torritix.TechHub.Logging.interfaces
{
    public interface IDtpLog
    {
        void Verbose(string message);

        void Debug(string message);

        void Debug(Exception exception);

        void Debug(Exception exception, string where);

        void Info(string message);

        /// <summary>
        /// Returns the log so that details can follow with Debug.
        /// </summary>
        IDtpLog Error(string message);
    }

    public class DtpLog : IDtpLog
    {
        private readonly string _logId;

        public DtpLog(string logId)
        {
            _logId = logId;
        }

        public void Verbose(string message) => Write("VERBOSE", message);

        public void Debug(string message) => Write("DEBUG", message);

        public void Debug(Exception exception) => Write("DEBUG", exception.ToString());

        public void Debug(Exception exception, string where) => Write("DEBUG", where + ": " + exception);

        public void Info(string message) => Write("INFO", message);

        public IDtpLog Error(string message)
        {
            Write("ERROR", message);
            return this;
        }

        private void Write(string level, string message) => Console.Error.WriteLine($"[{_logId}] {level} {message}");
    }
}
