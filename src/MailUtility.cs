/*
 * Sends notification mail through SendGrid with an API key and host from app settings, always from
 * one fixed sender to the PRReceiverDL address under the subject Raise Pull Request.
 * SendEmail_PullReqNotification sends fixed text, while SendEmail sends the caller's text and
 * attaches a file read from disk. Both throw when SendGrid returns a non-success status.
 */
using System;
using System.IO;
using System.Text;
using System.Configuration;
using System.Threading.Tasks;
using SendGrid;
using SendGrid.Helpers.Mail;

namespace SAPATCApiInvoke
{
    public static class MailUtility
    {
        /// <summary>
        /// Logs the status code and response headers before checking them, so the console shows the
        /// outcome even when the method then throws.
        /// </summary>
        public static async Task SendEmail_PullReqNotification()
        {
            var apikey = ConfigurationManager.AppSettings["sendgridapi"];
            var client = new SendGridClient(apikey, ConfigurationManager.AppSettings["sendgridHost"]);
            var from = new EmailAddress("devops.admin@mail.example", "Devops Administrator");
            var subject = "Raise Pull Request";
            var to = new EmailAddress(ConfigurationManager.AppSettings["PRReceiverDL"], "Developer");
            var plainTextContent = "Build pipeline execution is completed. Please proceed to raise pull request to Master branch.";
            var htmlContent = "<strong>Build pipeline execution is completed. Please proceed to raise pull request to Master branch.</strong>";
            var msg = MailHelper.CreateSingleEmail(from, to, subject, plainTextContent, htmlContent);
            var response = await client.SendEmailAsync(msg).ConfigureAwait(false);
            Console.WriteLine($"Response: {response.StatusCode}");
            Console.WriteLine(response.Headers);
            if (!response.IsSuccessStatusCode) throw new Exception("Mail not sent: " + response.StatusCode);
        }

        /// <summary>
        /// strMessage becomes both the plain text and the bold HTML body, and the subject stays the
        /// same whatever the message; fileName is both the file read from filePath and the
        /// attachment name.
        /// </summary>
        public static async Task SendEmail(string strMessage, string fileName, string filePath)
        {
            var apikey = ConfigurationManager.AppSettings["sendgridapi"];
            var client = new SendGridClient(apikey, ConfigurationManager.AppSettings["sendgridHost"]);
            var from = new EmailAddress("devops.admin@mail.example", "Devops Administrator");
            var subject = "Raise Pull Request";
            var to = new EmailAddress(ConfigurationManager.AppSettings["PRReceiverDL"], "Developer");
            var plainTextContent = strMessage;
            var htmlContent = "<strong>"+ strMessage + "</strong>";
            var msg = MailHelper.CreateSingleEmail(from, to, subject, plainTextContent, htmlContent);
             // The file is read as text and re-encoded as UTF-8 before Base64, since SendGrid
             // takes attachment content as Base64; a missing file throws before anything is sent.
             var  byteData = System.Text.Encoding.UTF8.GetBytes(File.ReadAllText(filePath+"/" + fileName));
            // Attached as text/html with no content id, whatever the file holds.
            msg.AddAttachment(fileName,Convert.ToBase64String(byteData), "text/html", "attachment", null);
            var response = await client.SendEmailAsync(msg).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) throw new Exception("Mail not sent: " + response.StatusCode);
        }
    }
}
