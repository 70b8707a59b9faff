using System;

namespace Logger
{
    public class LogWriter
    {
        // Each call writes one line to standard output, where a console or a scheduled task
        // that keeps the output shows the run.
        public void Info(string message)
        {
            Write("INFO", message);
        }

        public void Error(string message)
        {
            Write("ERROR", message);
        }

        private void Write(string level, string message)
        {
            Console.WriteLine(String.Format("{0} {1} {2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), level, message));
        }
    }
}
