// STAND-IN: the EvbeVan reporting engine on SharePoint, which cannot be had here.
// XML files stand in for SharePoint: a page is an XML file holding <WebPart ID="..."> elements, each with the
// <Data> report that it shows; a site is a folder, each web a folder and its sub-webs its subfolders, and a list
// is <ListName>.xml in a web's folder, holding <Rows><Row>...</Row></Rows>. A query file is <Query List="ListName" />.

using System;
using System.IO;
using System.Net;
using System.Xml;

namespace EvbeVan.Utility
{
    /// <summary>
    /// Where a query file is read from: the file system, or a document in the SharePoint site.
    /// </summary>
    public enum FileSourceType
    {
        FileSystem,
        SharePoint
    }

    /// <summary>
    /// The webs that a query reads: the root web only, or it and every web below it.
    /// </summary>
    public enum QueryScope
    {
        Web,
        Recursive
    }

    public static class ReporterUtility
    {
        /// <summary>
        /// The report that the web part with the given ID shows on the page, as XML.
        /// </summary>
        public static string GenerateReportAsXml(string pageUrl, string webPartId, ICredentials credentials)
        {
            XmlUrlResolver resolver = new XmlUrlResolver();
            resolver.Credentials = credentials;

            XmlReaderSettings settings = new XmlReaderSettings();
            settings.XmlResolver = resolver;

            XmlDocument page = new XmlDocument();

            using (XmlReader reader = XmlReader.Create(pageUrl, settings))
            {
                page.Load(reader);
            }

            foreach (XmlElement webPart in page.GetElementsByTagName("WebPart"))
            {
                if (webPart.GetAttribute("ID") == webPartId)
                {
                    XmlElement data = webPart["Data"];

                    return data == null ? string.Empty : data.OuterXml;
                }
            }

            throw new ArgumentException("The web part \"" + webPartId + "\" was not found on the page " + pageUrl);
        }

        /// <summary>
        /// Runs the query file against the site at rootHref and returns the rows of its list as a report.
        /// </summary>
        public static string GenerateReportAsXml(string filePath, string rootHref, FileSourceType fileSourceType, QueryScope scope, ICredentials credentials)
        {
            string rootFolder = new Uri(new Uri(Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar), rootHref).LocalPath;

            XmlDocument query = new XmlDocument();
            query.Load(fileSourceType == FileSourceType.SharePoint ? Path.Combine(rootFolder, filePath) : filePath);

            XmlDocument report = new XmlDocument();
            XmlNode rows = report.AppendChild(report.CreateElement("Data")).AppendChild(report.CreateElement("Rows"));

            AppendListRows(rows, rootFolder, query.DocumentElement.GetAttribute("List"), scope == QueryScope.Recursive);

            return report.OuterXml;
        }

        private static void AppendListRows(XmlNode rows, string webFolder, string listName, bool recursive)
        {
            string listFile = Path.Combine(webFolder, listName + ".xml");

            if (File.Exists(listFile))
            {
                XmlDocument list = new XmlDocument();
                list.Load(listFile);

                foreach (XmlNode row in list.SelectNodes("/Rows/Row"))
                {
                    rows.AppendChild(rows.OwnerDocument.ImportNode(row, true));
                }
            }

            if (!recursive)
            {
                return;
            }

            string[] subWebs = Directory.GetDirectories(webFolder);
            Array.Sort(subWebs, StringComparer.Ordinal);

            foreach (string subWeb in subWebs)
            {
                AppendListRows(rows, subWeb, listName, true);
            }
        }
    }
}
