// Stand-in for the outside library Telderix.Applications.Common: EmailSender sends a real message
// through System.Net.Mail, delivered to the pickup folder DATALOADER_MAIL_DIR (no mail server runs).
using System;
using System.IO;
using System.Net.Mail;

namespace Telderix.Applications.Common
{
    public class EmailSender
    {
        public static readonly EmailSender Singleton = new EmailSender();
        private const string FromAddress = "dataloader@localhost";

        private EmailSender()
        {
        }

        public void SendEmail(string to, string subject, string body)
        {
            var folder = Environment.GetEnvironmentVariable("DATALOADER_MAIL_DIR") ?? Path.GetTempPath();
            Directory.CreateDirectory(folder);
            using (var message = new MailMessage(FromAddress, to, subject, body))
            using (var client = new SmtpClient())
            {
                client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                client.PickupDirectoryLocation = folder;
                client.Send(message);
            }
        }
    }
}
