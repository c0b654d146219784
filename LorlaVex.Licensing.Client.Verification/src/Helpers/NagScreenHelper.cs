/*
 * Collects product names with their maintenance expiration dates and shows them in a NagScreen
 * dialog. Products accumulate across AddProduct calls until ClearProducts is called. The two
 * public display methods share one private Display routine and differ only in caption, header and
 * footer, so both show whatever list is current at the time.
 */
using System;
using System.Collections.Generic;
using System.Text;

using LorlaVex.Licensing.Client.Verification.UI;

namespace LorlaVex.Licensing.Client.Verification.Helpers
{
    /// <summary>
    /// Constructs and displays a nag screen for the verifier
    /// </summary>
    public class NagScreenHelper : INagScreenHelper
    {
        internal class Product
        {
            /// <summary>
            /// Product name as given to AddProduct, shown in the dialog together with the date.
            /// </summary>
            public string Name
            {
                get;
                set;
            }

            public DateTime MaintExpDate
            {
                get;
                set;
            }

            internal Product(string name, DateTime maintExpDate)
            {
                Name = name;
                MaintExpDate = maintExpDate;
            }

            /// <summary>
            /// Renders the name followed by the date in year-month-day form in parentheses, with
            /// the time of day dropped.
            /// </summary>
            public override string ToString()
            {
                return string.Format("{0} ({1:yyyy-MM-dd})", Name, MaintExpDate);
            }
        }

        /// <summary>
        /// Shared by AddProduct, ClearProducts and Display; it keeps insertion order and allows
        /// duplicates.
        /// </summary>
        private List<Product> products;



        public NagScreenHelper()
        {
            products = new List<Product>();

        }

        public void AddProduct(string productName, DateTime maintExpDate)
        {
            products.Add(new Product(productName, maintExpDate));
        }

        public void ClearProducts()
        {
            products.Clear();
        }

        public void DisplayExpired()
        {
            Display("Evaluation Expired", "The evaluation licenes for the following products have expired:",
                    "Please contact LorlaVex to purchase a license.");
        }

        public void DisplayEvaluationWarning()
        {
            Display("Evaluation Expiration", "The evaluation licenses for the following products will expire soon:",
                    "Please contact LorlaVex to purchase a license");
        }

        private void Display(string caption, string header, string footer)
        {
            StringBuilder sb = new StringBuilder(header);
            sb.AppendLine();
            sb.AppendLine(); 
            foreach (Product p in products)
            {
                sb.AppendLine("\t" + p.ToString());
            }
            sb.AppendLine();
            sb.AppendLine(footer);



            // The dialog receives the caption, header, footer and every collected product before
            // it is shown.
            NagScreen ns = new NagScreen();
            ns.Text = caption;
            ns.HeaderText = header;
            ns.FooterText = footer;
            foreach (Product p in products)
            {
                // The Product objects themselves are passed, not their formatted strings.
                ns.AddProduct(p);
            }
            ns.ShowDialog();
        }
    }

    /// <summary>
    /// Callers fill the product list with AddProduct or ClearProducts, then call one of the two
    /// display methods.
    /// </summary>
    public interface INagScreenHelper
    {
         void AddProduct(string productName, DateTime maintExpDate);
         void ClearProducts();
         void DisplayExpired();
         void DisplayEvaluationWarning();

    }
}
