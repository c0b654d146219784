// Stand-in for ClickOnce (System.Deployment.Application.ApplicationDeployment), which Mono lacks.
// The URL a ClickOnce launch would pass comes from the environment variable
// CLICKONCE_ACTIVATION_URI; where it is unset, the program isn't network-deployed.
namespace System.Deployment.Application
{
    /// <summary>
    /// The deployment the program was launched from.
    /// </summary>
    public class ApplicationDeployment
    {
        private const string ActivationUriVariable = "CLICKONCE_ACTIVATION_URI";

        private ApplicationDeployment()
        {
        }

        public static bool IsNetworkDeployed
        {
            get { return Environment.GetEnvironmentVariable(ActivationUriVariable) != null; }
        }

        public static ApplicationDeployment CurrentDeployment
        {
            get { return new ApplicationDeployment(); }
        }

        /// <summary>
        /// The URL, with its query, that launched the program.
        /// </summary>
        public Uri ActivationUri
        {
            get
            {
                string url = Environment.GetEnvironmentVariable(ActivationUriVariable);
                return url == null ? null : new Uri(url);
            }
        }
    }
}
