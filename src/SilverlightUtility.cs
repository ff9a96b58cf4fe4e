/*
 * Locates the CRM organization service from the hosting page's address, opens a SOAP channel to
 * it, and renders exceptions as text.
 */
using System;
using System.ServiceModel;
using System.Windows.Browser;
using OBDEZA.CRM.Summary.CrmSdk;

namespace OBDEZA.CRM.Summary
{
    public static class SilverlightUtility
    {
        /// <summary>
        /// Keeps everything before the first /WebResources/, matched ignoring case, so any
        /// organization path ahead of it survives; a page outside that folder gives only scheme,
        /// host and port.
        /// </summary>
        public static string GetServerBaseUrl()
        {
            string pageUrl = HtmlPage.Document.DocumentUri.ToString();
            int webResources = pageUrl.IndexOf("/WebResources/", StringComparison.OrdinalIgnoreCase);

            return webResources == -1 ? HtmlPage.Document.DocumentUri.GetLeftPart(UriPartial.Authority) : pageUrl.Substring(0, webResources);
        }

        public static IOrganizationService GetSoapService()
        {
            BasicHttpBinding binding = new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue, MaxBufferSize = int.MaxValue };
            EndpointAddress address = new EndpointAddress(GetServerBaseUrl() + "/XRMServices/2011/Organization.svc/web");

            return new ChannelFactory<IOrganizationService>(binding, address).CreateChannel();
        }

        public static string ConvertToString(Exception exception)
        {
            string text = string.Empty;

            // Lists the outermost exception first, then each inner one, three lines apiece.
            for (Exception ex = exception; ex != null; ex = ex.InnerException)
            {
                text += ex.Message + "\r\n" + ex.GetType().FullName + "\r\n" + ex.StackTrace + "\r\n";
            }

            return text;
        }
    }
}
