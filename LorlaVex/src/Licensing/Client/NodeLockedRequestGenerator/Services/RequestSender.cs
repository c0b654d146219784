/*
 * Emails a license request. The request XML is written into an in-memory attachment, a body is
 * built from the requestor details, and EmailFeedback sends both using a fixed SMTP configuration.
 * Send blocks until EmailFeedback raises SendCompleted or twenty seconds pass, and reports a
 * timeout or failure by throwing.
 */
using System;
using System.Text;
using System.Net.Mail;
using System.Xml;

using System.IO;
using System.Threading;

using LorlaVex.Licensing.Client.NodeLockedRequestGenerator.Model;


namespace LorlaVex.Licensing.Client.NodeLockedRequestGenerator.Services
{
    /// <summary>
    /// Performs the actual request sending.
    /// </summary>
    public static class RequestSender
    {
        #region Constants

        private const int SEND_TIMEOUT = 20000; // ms
        #endregion Constants

        #region API

        /// <summary>
        /// Sends the specified request by e-mail.
        /// </summary>
        /// <param name="requestInfo">Requestor information.</param>
        /// <param name="request">The request.</param>
 		public static void Send(RequestInfo requestInfo, XmlDocument request)
		{
			// Supplies the recipient, sender, display name, credential, host and port that
			// EmailFeedback uses.
			LorlaVex.Developer.SmtpConfig serverSmtpConfig = new LorlaVex.Developer.SmtpConfig(
			"license-desk@vendor.example",
			"request-sender@vendor.example", "License Request",
			"<SMTP_PASSWORD>", "smtp.gmail.com",587
			);

            // format the request as XML
            Attachment xmlRequest;
            MemoryStream ms = new MemoryStream(1024);
            XmlTextWriter xtw = new XmlTextWriter(ms, Encoding.UTF8);
            xtw.Formatting = Formatting.Indented;
            xtw.Indentation = 3;
            xtw.IndentChar = ' ';
            xtw.WriteStartDocument();
            request.Save(xtw);
            // Rewinds the stream so the attachment reads the saved XML from its start rather than
            // from its end.
            ms.Position = 0;
            // Company and UserName must be non-null because both are trimmed. The suffix is the
            // current UTC time as twelve digits: year, month, day, hour and minute.
            string fileName = string.Format("LicenseRequest_{0}_{1}_{2}.xml",
                requestInfo.Company.Trim(), requestInfo.UserName.Trim(),
                DateTime.Now.ToUniversalTime().ToString("yyyyMMddHHmm"));
            xmlRequest = new Attachment(ms, fileName, "text/xml");

            // compose the message
            string bodyString = string.Format("License request for {0} at {1}." +
                "  Send license file to {2}.\n\nLicense request is attached.",
                requestInfo.UserName, requestInfo.Company, requestInfo.Email);

            // send the message
            ManualResetEvent evt = new ManualResetEvent(false);
            
            LorlaVex.Developer.EmailFeedback feedback = new LorlaVex.Developer.EmailFeedback(
                "License Request", bodyString,
                serverSmtpConfig,
                new Attachment[] { xmlRequest });
            
            // The handler is subscribed before Send is called, so a completion raised during Send
            // has already set the event and the wait returns at once.
            feedback.SendCompleted += delegate(object sender, EventArgs args) {evt.Set();};

            string result = feedback.Send();
            
            // Wait for the completion event.
            if (!evt.WaitOne(SEND_TIMEOUT, true)) {
                throw new TimeoutException("Request send timed out");
           }
            // This check runs only after the wait has completed. A non-empty string from Send is
            // taken as error text and raised as an Exception.
            if (!String.IsNullOrEmpty(result))
            {
                throw new Exception(result);
            }
        }

        #endregion API
    }
}
