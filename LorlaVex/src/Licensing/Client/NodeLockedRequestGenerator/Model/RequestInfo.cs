using System;

namespace LorlaVex.Licensing.Client.NodeLockedRequestGenerator.Model
{
    /// <summary>
    /// Who requests a license, and for which product.
    /// </summary>
    public class RequestInfo
    {
        #region Fields

        private string userName;
        private string company;
        private string email;
        /// <summary>
        /// Created in the constructor and never replaced; callers fill it in.
        /// </summary>
        private Product product;

        #endregion Fields

        #region API

        /// <summary>
        /// The requestor's details start empty, never null.
        /// </summary>
        public RequestInfo()
        {
            userName = String.Empty;
            company = String.Empty;
            email = String.Empty;
            product = new Product();
        }

        /// <summary>
        /// Requestor's name.
        /// </summary>
        public string UserName
        {
            get { return userName; }
            set { userName = value; }
        }

        /// <summary>
        /// Requestor's company.
        /// </summary>
        public string Company
        {
            get { return company; }
            set { company = value; }
        }

        /// <summary>
        /// Address the license is to be sent to.
        /// </summary>
        public string Email
        {
            get { return email; }
            set { email = value; }
        }

        /// <summary>
        /// The product the license is requested for.
        /// </summary>
        public Product Product
        {
            get { return product; }
        }

        #endregion API
    }
}
