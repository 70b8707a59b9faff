/*
 * Sends mail through System.Net.Mail: ConfigurateSMTPServer must run before Send, which uses the
 * client it creates, while BuildMessage keeps its message in msg until CleanMessage clears it.
 */
using System.Text;
using System.Timers;
using System.Net.Mail;
using System.Configuration;

namespace CRLData
{
    public class MailSender
    {
        public MailMessage msg;
        public SmtpClient client;
        public MailSender()
        {

        }

        public void ConfigurateSMTPServer()
        {
            client = new SmtpClient(ConfigurationManager.AppSettings["MailServer"]);
        }

        public MailMessage BuildMessage(string from, string to, string subject, string body)
        {
            msg = new MailMessage(from, to, subject, body);
            msg.BodyEncoding = Encoding.GetEncoding(1255);
            return msg;
        }

        public void Send(MailMessage message)
        {
            // If ConfigurateSMTPServer was never called, client is null and this throws.
            client.Send(message);
        }
        public void CleanMessage()
        {
            msg = null;
        }
    }
}
