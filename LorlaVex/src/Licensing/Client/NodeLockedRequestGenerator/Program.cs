using System;
using System.Windows.Forms;
using System.Deployment.Application;
using System.Collections.Specialized;
using System.Web;

using LorlaVex.Licensing.Client.NodeLockedRequestGenerator.UI;

namespace LorlaVex.Licensing.Client.NodeLockedRequestGenerator
{
    /// <summary>
    /// Top-level program.
    /// </summary>
    public static class Program
    {
        #region API

        /// <summary>
        /// Main program entry.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            MainForm mainForm = new MainForm();
            Application.Run(mainForm);
        }

        /// <summary>
        /// Parses the query string passed via ClickOnce parameter.
        /// </summary>
        /// <returns>NameValueCollection of the parameter text.</returns>
        public static NameValueCollection GetQueryStringParameters()
        {
            // Never returns null; outside a ClickOnce network launch, or with no activation URI,
            // callers get an empty collection.
            NameValueCollection nvc = null;
            if (ApplicationDeployment.IsNetworkDeployed &&
                ApplicationDeployment.CurrentDeployment.ActivationUri != null)
            { // clickonce
                // Query keeps its leading "?", which the parser skips, so "?product=A" yields
                // product = A.
                string queryString = ApplicationDeployment.CurrentDeployment.ActivationUri.Query;
                nvc = HttpUtility.ParseQueryString(queryString);
            }
            else
            { // not clickonce
                nvc = new NameValueCollection();
            }
            return nvc;
        }

        #endregion API
    }
}
