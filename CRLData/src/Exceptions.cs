/*
 * Appends one entry (a line break, then the time, a space and the message) to Exceptions.txt in a
 * logs folder under the application's base directory; CRLAccess calls it from its catch blocks.
 */
using Logger;
using System;
using System.Text;

namespace CRLData
{
    public class Exceptions
    {
        public void WriteException(string message, string time)
        {

            string log_path = AppDomain.CurrentDomain.BaseDirectory + "\\logs\\Exceptions.txt";

            // Append creates the file if it is missing, but a missing logs folder makes this
            // constructor throw, and nothing here catches that.
            System.IO.FileStream fs = new System.IO.FileStream(log_path, System.IO.FileMode.Append, System.IO.FileAccess.Write);
            // UTF-8 keeps every character of the message and time.
            byte[] data = System.Text.Encoding.UTF8.GetBytes(Environment.NewLine + time + " " + message + Environment.NewLine);
            fs.Write(data, 0, data.Length);
            fs.Close();
        }
    }
}
