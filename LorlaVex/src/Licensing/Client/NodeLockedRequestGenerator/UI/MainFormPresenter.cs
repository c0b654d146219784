using System;
using System.Collections.Specialized;
using System.Threading.Tasks;
using System.Xml;

using LorlaVex.Licensing.Client.MachineInformation;
using LorlaVex.Licensing.Client.NodeLockedRequestGenerator.Model;
using LorlaVex.Licensing.Client.NodeLockedRequestGenerator.Services;

namespace LorlaVex.Licensing.Client.NodeLockedRequestGenerator.UI
{
    /// <summary>
    /// Drives the main form: fills it on load, and saves or sends the license request.
    /// </summary>
    public class MainFormPresenter
    {
        #region Fields

        private readonly IMainForm view;

        #endregion Fields

        #region API

        public MainFormPresenter(IMainForm view)
        {
            this.view = view;
            this.view.Load += new EventHandler(this.View_Load);
        }

        /// <summary>
        /// Writes the request to the file the user picks; nothing when the user cancels.
        /// </summary>
        public void Save()
        {
            XmlDocument request = BuildRequest(this.view.DataContext);
            string fileName = this.view.ShowSaveDialog();
            if (fileName != String.Empty)
            {
                request.Save(fileName);
                this.view.ShowRequestSavedDialog();
            }
        }

        /// <summary>
        /// Sends the request by e-mail; the work runs off the UI thread, and the form is updated
        /// on it. On success the form closes; on failure the error is shown and the fields unlock.
        /// </summary>
        public async Task Send()
        {
            this.view.DisableEntryControls();
            try
            {
                this.view.SetStatusText("Collecting machine information...");
                this.view.SetProgress(10);
                RequestInfo requestInfo = this.view.DataContext;
                XmlDocument request = await Task.Run(() => BuildRequest(requestInfo));

                this.view.SetStatusText("Sending request...");
                this.view.SetProgress(50);
                await Task.Run(() => RequestSender.Send(requestInfo, request));

                this.view.SetStatusText("Request sent.");
                this.view.SetProgress(100);
                this.view.ShowRequestSentDialog();
                this.view.Close();
            }
            catch (Exception ex)
            {
                this.view.ShowErrorDialog(ex);
                this.view.EnableEntryControls();
                this.view.SetStatusText(String.Empty);
                this.view.SetProgress(0);
            }
        }

        #endregion API

        #region Private

        /// <summary>
        /// Takes the product from the launch URL's query: product, version and any number of
        /// feature.
        /// </summary>
        private void View_Load(object sender, EventArgs e)
        {
            NameValueCollection query = Program.GetQueryStringParameters();
            RequestInfo requestInfo = new RequestInfo();
            requestInfo.Product.Name = query["product"];
            Version version;
            Version.TryParse(query["version"], out version);
            requestInfo.Product.Version = version;
            foreach (string feature in query.GetValues("feature") ?? new string[0])
            {
                requestInfo.Product.Features.Add(feature);
            }
            this.view.DataContext = requestInfo;
        }

        /// <summary>
        /// The request: the requestor, the product and this machine's identity.
        /// </summary>
        private static XmlDocument BuildRequest(RequestInfo requestInfo)
        {
            XmlDocument request = new XmlDocument();
            XmlElement xeRequest = request.CreateElement("license_request");
            request.AppendChild(xeRequest);

            XmlElement xeRequestor = AddElement(xeRequest, "requestor", null);
            AddElement(xeRequestor, "name", requestInfo.UserName);
            AddElement(xeRequestor, "company", requestInfo.Company);
            AddElement(xeRequestor, "email", requestInfo.Email);

            XmlElement xeProduct = AddElement(xeRequest, "product", null);
            AddElement(xeProduct, "name", requestInfo.Product.Name);
            AddElement(xeProduct, "version", Convert.ToString(requestInfo.Product.Version));
            foreach (string feature in requestInfo.Product.Features)
            {
                AddElement(xeProduct, "feature", feature);
            }

            new MachineInfo().GenerateIdentity(AddElement(xeRequest, "machine_info", null));
            return request;
        }

        private static XmlElement AddElement(XmlElement parent, string name, string text)
        {
            XmlElement element = parent.OwnerDocument.CreateElement(name);
            if (!String.IsNullOrEmpty(text))
            {
                element.InnerText = text;
            }
            parent.AppendChild(element);
            return element;
        }

        #endregion Private
    }
}
