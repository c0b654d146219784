/*
 * Drives MainFormPresenter through a recording fake of IMainForm in place of the real form. Each
 * view call is logged as a string, so the tests can assert the order of calls. LoadedView raises
 * Load with a ClickOnce activation URL naming the product, then fills in the requestor. Save is
 * checked on the written XML, and Send on the mail captured by a loopback SMTP sink. The sink's
 * port has to match the SMTP setting the presenter reads, or Send fails as in the no-server test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;

using LorlaVex.Licensing.Client.NodeLockedRequestGenerator.Model;
using LorlaVex.Licensing.Client.NodeLockedRequestGenerator.UI;
using Xunit;

namespace LorlaVex.Tests
{
    /// <summary>
    /// The request generator's presenter, driving a view that records what it is asked to do.
    /// </summary>
    public class RequestGeneratorTests
    {
        /// <summary>
        /// The port the tests' App.config points the SMTP setting at.
        /// </summary>
        private const int SmtpPort = 2526;

        /// <summary>
        /// SetProgress records nothing, so the number of progress steps never changes the call
        /// sequences asserted.
        /// </summary>
        private class RecordingView : IMainForm
        {
            public readonly List<string> Calls = new List<string>();
            /// <summary>
            /// Left empty, this makes ShowSaveDialog act as if the user cancelled.
            /// </summary>
            public string SaveFileName = String.Empty;
            public Exception Error;

            public RequestInfo DataContext { get; set; }

            public event EventHandler Load;

            public void RaiseLoad()
            {
                // Load is null unless the presenter subscribed in its constructor, so this call
                // needs that subscription.
                this.Load(this, EventArgs.Empty);
            }

            public void Close() { this.Calls.Add("Close"); }
            public void ShowRequestSentDialog() { this.Calls.Add("ShowRequestSentDialog"); }
            public void ShowErrorDialog(Exception ex) { this.Error = ex; this.Calls.Add("ShowErrorDialog"); }
            public void DisableEntryControls() { this.Calls.Add("DisableEntryControls"); }
            public void EnableEntryControls() { this.Calls.Add("EnableEntryControls"); }
            public void SetStatusText(string status) { this.Calls.Add("SetStatusText " + status); }
            public void SetProgress(int progress) { }
            public string ShowSaveDialog() { this.Calls.Add("ShowSaveDialog"); return this.SaveFileName; }
            public void ShowRequestSavedDialog() { this.Calls.Add("ShowRequestSavedDialog"); }
        }

        /// <summary>
        /// A minimal SMTP server on this machine that keeps the data of the one message it gets.
        /// </summary>
        private sealed class SmtpSink : IDisposable
        {
            /// <summary>
            /// Listens on loopback only, at the port the presenter is configured to send to.
            /// </summary>
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, SmtpPort);
            public readonly Task<string> Received;

            public SmtpSink()
            {
                this.listener.Start();
                // Receiving starts on a pool thread as soon as the listener is up, so the sink is
                // ready before Send connects.
                this.Received = Task.Run(() => this.Receive());
            }

            private string Receive()
            {
                StringBuilder data = new StringBuilder();
                // Accepts exactly one client and serves a single session.
                using (TcpClient client = this.listener.AcceptTcpClient())
                using (StreamReader reader = new StreamReader(client.GetStream()))
                using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
                {
                    writer.WriteLine("220 localhost");
                    // Replies 250 to every command, greetings and addresses included. The session
                    // ends on QUIT or when the client disconnects.
                    for (string line = reader.ReadLine(); line != null && line != "QUIT"; line = reader.ReadLine())
                    {
                        if (line == "DATA")
                        {
                            writer.WriteLine("354 end with .");
                            // Message lines are kept until the lone dot that ends DATA; lines that
                            // start with a dot are kept as sent.
                            for (line = reader.ReadLine(); line != "."; line = reader.ReadLine())
                            {
                                data.AppendLine(line);
                            }
                        }
                        writer.WriteLine("250 OK");
                    }
                    writer.WriteLine("221 bye");
                }
                return data.ToString();
            }

            public void Dispose()
            {
                // Stopping the listener also ends a pending AcceptTcpClient, which then faults
                // Received if no client ever connected.
                this.listener.Stop();
            }
        }

        private static RecordingView LoadedView(out MainFormPresenter presenter)
        {
            RecordingView view = new RecordingView();
            presenter = new MainFormPresenter(view);
            try
            {
                // The query names the product and version, and repeats feature, giving features A
                // and B. The variable is cleared in the finally block because it is process-wide.
                Environment.SetEnvironmentVariable("CLICKONCE_ACTIVATION_URI",
                    "http://localhost/app.application?product=Tool&version=3.0&feature=A&feature=B");
                view.RaiseLoad();
            }
            finally
            {
                Environment.SetEnvironmentVariable("CLICKONCE_ACTIVATION_URI", null);
            }
            // The spaces around " jo " are kept in the request XML but dropped from the
            // attachment's file name, and both cases are checked.
            view.DataContext.UserName = " jo ";
            view.DataContext.Company = "Acme";
            view.DataContext.Email = "jo@acme.example";
            return view;
        }

        /// <summary>
        /// Checks the requestor, the product and that machine_info holds this machine's identity.
        /// </summary>
        private static void AssertRequest(XmlDocument request)
        {
            // The requestor children are compared in order: name, company, e-mail.
            Assert.Equal(" jo |Acme|jo@acme.example", string.Join("|",
                request.SelectNodes("/license_request/requestor/*").Cast<XmlNode>().Select(n => n.InnerText)));
            Assert.Equal("Tool|3.0|A|B", string.Join("|",
                request.SelectNodes("/license_request/product/*").Cast<XmlNode>().Select(n => n.InnerText)));
            Assert.NotNull(request.SelectSingleNode("/license_request/machine_info"));
            // The null-conditional makes a missing processor entry compare as null, so the test
            // fails instead of throwing.
            Assert.Equal(MachineInfoTests.ProcessorName(),
                request.SelectSingleNode("//identity[class='Win32_Processor' and property='Name']/value")?.InnerText);
        }

        [Fact]
        public void LoadTakesTheProductFromTheActivationUrl()
        {
            MainFormPresenter presenter;
            RequestInfo requestInfo = LoadedView(out presenter).DataContext;

            Assert.Equal("Tool", requestInfo.Product.Name);
            Assert.Equal(new Version(3, 0), requestInfo.Product.Version);
            Assert.Equal(new[] { "A", "B" }, requestInfo.Product.Features);
        }

        [Fact]
        public void SaveWritesTheRequestUnlessCancelled()
        {
            MainFormPresenter presenter;
            RecordingView view = LoadedView(out presenter);
            // With the save name empty, only the dialog is shown and nothing is written.
            presenter.Save();
            Assert.Equal(new[] { "ShowSaveDialog" }, view.Calls);

            view.SaveFileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            presenter.Save();
            XmlDocument saved = new XmlDocument();
            saved.Load(view.SaveFileName);
            File.Delete(view.SaveFileName);

            AssertRequest(saved);
            Assert.Equal(new[] { "ShowSaveDialog", "ShowSaveDialog", "ShowRequestSavedDialog" }, view.Calls);
        }

        [Fact]
        public async Task SendMailsTheRequestAndCloses()
        {
            MainFormPresenter presenter;
            RecordingView view = LoadedView(out presenter);
            using (SmtpSink server = new SmtpSink())
            {
                await presenter.Send();

                Assert.Null(view.Error);
                // Racing the mail against a five-second delay makes a missing mail fail the test
                // instead of hanging it.
                Assert.Same(server.Received, await Task.WhenAny(server.Received, Task.Delay(5000)));
                string mail = await server.Received;
                Match attachment = Regex.Match(mail,
                    @"filename=""?LicenseRequest_Acme_jo_\d{12}\.xml""?\r?\n\r?\n(?<body>[A-Za-z0-9+/=\r\n]+)");
                Assert.True(attachment.Success, mail);
                XmlDocument request = new XmlDocument();
                // The decoded bytes start with a UTF-8 byte order mark, which LoadXml would
                // reject, so it is trimmed first.
                request.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(attachment.Groups["body"].Value)).TrimStart('\uFEFF'));
                AssertRequest(request);
            }
            Assert.Equal(new[] { "DisableEntryControls", "SetStatusText Collecting machine information...",
                "SetStatusText Sending request...", "SetStatusText Request sent.", "ShowRequestSentDialog", "Close" }, view.Calls);
        }

        [Fact]
        public async Task SendWithNoServerShowsTheErrorAndUnlocks()
        {
            MainFormPresenter presenter;
            RecordingView view = LoadedView(out presenter);

            // No sink is listening, so the connection to the SMTP port is refused.
            await presenter.Send();

            Assert.NotNull(view.Error);
            // Only the calls from ShowErrorDialog onward are compared, since the earlier ones
            // depend on how far Send got. The last call clears the status text.
            Assert.Equal(new[] { "ShowErrorDialog", "EnableEntryControls", "SetStatusText " },
                view.Calls.Skip(view.Calls.IndexOf("ShowErrorDialog")));
            Assert.DoesNotContain("Close", view.Calls);
        }
    }
}
