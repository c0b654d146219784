using System;
using System.Configuration;
using System.Net;
using System.Net.Mail;

namespace LorlaVex.Developer
{
    /// <summary>
    /// Sends a message, with attachments, from the sender of an <see cref="SmtpConfig"/> to its
    /// recipient.
    /// </summary>
    public class EmailFeedback
    {
        #region Fields

        private readonly string subject;
        private readonly string body;
        private readonly SmtpConfig smtpConfig;
        private readonly Attachment[] attachments;

        #endregion Fields

        #region API

        public EmailFeedback(string subject, string body, SmtpConfig smtpConfig, Attachment[] attachments)
        {
            this.subject = subject;
            this.body = body;
            this.smtpConfig = smtpConfig;
            this.attachments = attachments;
        }

        /// <summary>
        /// Raised once a send attempt is over, whether the message went or not.
        /// </summary>
        public event EventHandler SendCompleted;

        /// <summary>
        /// Sends the message, signing in as the sender. The program's appSettings SmtpServer,
        /// SmtpPort and SmtpEnableSsl point it at another server; where they aren't set, the
        /// server and port of the SmtpConfig stay, with SSL.
        /// </summary>
        /// <returns>"" when the message went, else the error's message.</returns>
        public string Send()
        {
            string result = "";
            try
            {
                // Read from the file rather than through ConfigurationManager.AppSettings, which
                // Mono points elsewhere once System.Web's HttpUtility has been used.
                KeyValueConfigurationCollection settings =
                    ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings;
                using (MailMessage message = new MailMessage(
                    new MailAddress(this.smtpConfig.FromAddress, this.smtpConfig.DisplayName),
                    new MailAddress(this.smtpConfig.ToAddress)))
                using (SmtpClient client = new SmtpClient(settings["SmtpServer"]?.Value ?? this.smtpConfig.SmtpServer,
                    settings["SmtpPort"] == null ? this.smtpConfig.Port : int.Parse(settings["SmtpPort"].Value)))
                {
                    message.Subject = this.subject;
                    message.Body = this.body;
                    foreach (Attachment attachment in this.attachments)
                    {
                        message.Attachments.Add(attachment);
                    }
                    client.EnableSsl = settings["SmtpEnableSsl"] == null || bool.Parse(settings["SmtpEnableSsl"].Value);
                    client.Credentials = new NetworkCredential(this.smtpConfig.FromAddress, this.smtpConfig.Password);
                    client.Send(message);
                }
            }
            catch (Exception ex)
            {
                result = ex.Message;
            }

            EventHandler sendCompleted = this.SendCompleted;
            if (sendCompleted != null)
            {
                sendCompleted(this, EventArgs.Empty);
            }
            return result;
        }

        #endregion API
    }
}
