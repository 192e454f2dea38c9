/*
 * Sends one HTML email over SMTP. It logs in with the sender address and password, awaits the
 * send, and disposes the client and the message once the method ends.
 */
using System.Net;
using System.Net.Mail;

namespace Common.Helper
{
    public static class MailHelper
    {
        /// <summary>
        /// 发送 HTML 邮件
        /// </summary>
        public static async Task SendEmail(string server, int port, bool isSSL, string from, string password, string to, string subject, string htmlBody)
        {
            using var client = new SmtpClient(server, port)
            {
                EnableSsl = isSSL,
                Credentials = new NetworkCredential(from, password)
            };
            using var message = new MailMessage(from, to, subject, htmlBody) { IsBodyHtml = true };
            await client.SendMailAsync(message);
        }
    }
}
