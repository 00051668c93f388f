/*
 * Reads an XML export manifest, bound to the v2 manifest namespace under the prefix bw, and turns
 * it into typed settings: where report data comes from (a web part or a query file), which
 * database table receives it, how source fields map to its columns, and optional cube details. The
 * ExportManifest constructor loads the file, then reads SourceData, TargetData, the target table's
 * column types and OlapData in that order. Each step fills fields that a later step or a caller
 * reads. Each element class parses one node in its constructor and then exposes read-only values.
 * Missing files, missing required attributes and invalid values surface as exceptions from the
 * constructor chain.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Specialized;
using System.IO;
using System.Xml;

using EvbeVan.CommandLine;

using EvbeVan.Utility;

namespace EvbeVan.ExportReportToDb
{
    internal class ExportManifest
    {
        /// <summary>
        /// XPath queries against the manifest resolve the bw prefix to this URI, so Column and
        /// Dimensions elements must be in this namespace to be found.
        /// </summary>
        public const string CubeFeedManifestFileNamespace = @"http://schemas.evbevan.com/CubeFeedManifest/v2";
        public const string ManifestNamespacePrefix = "bw";

        #region "INITIALIZE"
        /// <summary>
        /// Loaded once by InitializeManifestFile and read by every Load method; the namespace
        /// manager is built on this document's name table.
        /// </summary>
        private XmlDocument m_manifestDoc;
        private XmlNamespaceManager m_nsManager;

        private TargetDataElement m_targetData;
        internal TargetDataElement TargetData
        {
            get
            {
                return m_targetData;
            }
        }

        private OlapDataElement m_olapData;
        /// <summary>
        /// Maps each target column name to the .NET type name of that column, such as System.Int32.
        /// LoadTargetTableSchema fills it, and it is read when row values are converted before
        /// insert.
        /// </summary>
        private NameValueCollection m_targetFieldTypes;

        /// <summary>
        /// Only the element that matches SourceType is created; the other stays null.
        /// </summary>
        private QueryFileElement m_queryFileElement;
        private WebPartElement m_webPartElement;

        private SourceDataType m_sourceType;
        internal SourceDataType SourceType
        {
            get
            {
                return m_sourceType;
            }
        }

        internal QueryFileElement QueryFileElement
        {
            get
            {
                return m_queryFileElement;
            }
        }
        internal WebPartElement WebPartElement
        {
            get
            {
                return m_webPartElement;
            }
        }

        internal OlapDataElement OlapData
        {
            get
            {
                return m_olapData;
            }
        }

        internal NameValueCollection TargetFieldTypes
        {
            get
            {
                return m_targetFieldTypes;
            }
        }

        /// <summary>
        /// The calls run in a fixed order. The document must be loaded before any node is read, and
        /// LoadTargetTableSchema needs the connection string and table name that LoadTargetData
        /// sets. Any exception ends construction, so a caller never receives a partly read
        /// manifest.
        /// </summary>
        public ExportManifest(string manifestFileName)
        {
            m_targetFieldTypes = new NameValueCollection();
            InitializeManifestFile(manifestFileName);
            LoadSourceData();
            LoadTargetData();
            LoadTargetTableSchema();
            LoadOlapData();
        }

        private void LoadTargetTableSchema()
        {
            ExportReportToDb.PrintHeading("Building Target Schema");
            Console.WriteLine("Accessing target table...");

            SqlConnection cn = new SqlConnection(m_targetData.ConnectionString);
            // TOP 1 keeps the query small because only the column schema is used, not row data.
            // The table name is placed into the SQL text exactly as written in the manifest.
            SqlDataAdapter da = new SqlDataAdapter("SELECT TOP 1 * FROM " + m_targetData.TableName + ";", cn);

            cn.Open();

            DataSet ds = new DataSet();
            // SchemaType.Source takes column types from the database as they are; the first
            // returned table holds the columns of the query's single result set.
            DataTable[] dts = da.FillSchema(ds, SchemaType.Source);

            foreach (DataColumn col in dts[0].Columns)
            {
                // Values are strings such as System.Int32 or System.DateTime, which
                // CreateAndExecuteDataRowQuery matches case by case to pick a conversion.
                m_targetFieldTypes.Add(col.ColumnName, col.DataType.ToString());
            }

            Console.WriteLine("Schema built with "
                + dts[0].Columns.Count.ToString() + " columns");
        }

        private void InitializeManifestFile(string manifestFileName)
        {
            FileInfo fi = new FileInfo(manifestFileName);

            // Existence is checked first so that a missing path gives a message naming the file.
            if (!fi.Exists)
            {
                throw new FileNotFoundException("Manifest file [" + manifestFileName + "] not found");
            }

            m_manifestDoc = new XmlDocument();
            m_manifestDoc.Load(fi.FullName);

            m_nsManager = new XmlNamespaceManager(m_manifestDoc.NameTable);
            // Registers the bw prefix that the SelectNodes calls in TargetDataElement and
            // OlapDataElement depend on; the manager is passed to them.
            m_nsManager.AddNamespace(ExportManifest.ManifestNamespacePrefix, CubeFeedManifestFileNamespace);

            Console.WriteLine("Manifest initialized");
        }

        private void LoadTargetData()
        {
            XmlNode xmlTargetDataNode = XmlUtilityMethods.GetRequiredNode(m_manifestDoc.DocumentElement, "TargetData");

            // A null result is also rejected here, with a message that names the node.
            if(xmlTargetDataNode == null)
            {
                throw new Exception("The TargetData node is required in the manifest file.");
            }

            Console.WriteLine("Loading target data...");
            m_targetData = new TargetDataElement(xmlTargetDataNode, m_nsManager);
            // Count is the number of distinct sourceName keys; the TargetDataElement constructor
            // has already required at least one Column node.
            Console.WriteLine("Loaded " + m_targetData.ColumnMappings.Count.ToString() + " mappings");

        }

        private void LoadOlapData()
        {
            // OlapData is optional. When it is absent, OlapData stays null and the export skips
            // the cube notice.
            XmlNode xmlOlapNode = CommandLineUtility.GetElementByName(m_manifestDoc.DocumentElement, "OlapData");

            if (xmlOlapNode == null)
            {
                m_olapData = null;
                return;
            }

            m_olapData = new OlapDataElement(xmlOlapNode, m_nsManager);
        }

        private void LoadSourceData()
        {
            XmlNode sourceData = XmlUtilityMethods.GetRequiredNode(m_manifestDoc.DocumentElement, "SourceData");

            string sourceTypeValue = XmlUtilityMethods.GetRequiredAttributeValue(sourceData, "type");

            try
            {
                // Parsing ignores case, so type="webpart" selects WebPart. Enum.Parse also accepts
                // a numeric string such as "1", which gives QueryFile.
                m_sourceType = (SourceDataType)Enum.Parse(typeof(SourceDataType), sourceTypeValue, true);
            }
            catch(ArgumentNullException)
            {
                throw new ArgumentException("SourceData attribute type does not contain a valid value");
            }
            catch (ArgumentException)
            {
                throw new ArgumentException("SourceData attribute type does not contain a valid value : " + sourceTypeValue);
            }

            // Only the child element for the chosen type is read and required. A parsed value that
            // matches neither case leaves both source elements null.
            switch (m_sourceType)
            {
                case SourceDataType.WebPart:
                    {
                        XmlNode xmlWpNode = XmlUtilityMethods.GetRequiredNode(sourceData, "WebPart");
                        m_webPartElement = new WebPartElement(xmlWpNode);
                        break;
                    }
                case SourceDataType.QueryFile:
                    {
                        XmlNode queryFileNode = XmlUtilityMethods.GetRequiredNode(sourceData, "QueryFile");
                        m_queryFileElement = new QueryFileElement(queryFileNode);
                        break;
                    }
            }
        }
        #endregion
    }

    /// <summary>
    /// Names accepted in the SourceData type attribute, compared without regard to case.
    /// </summary>
    internal enum SourceDataType
    {
        WebPart,
        QueryFile
    }

    /// <summary>
    /// The web part on a SharePoint page whose report is exported.
    /// </summary>
    internal class WebPartElement
    {
        /// <summary>
        /// pageUrl and webPartId are passed together to report generation when the source type is
        /// WebPart.
        /// </summary>
        internal WebPartElement(XmlNode webPartNode)
        {
            m_pageUrl = XmlUtilityMethods.GetRequiredAttributeValue(webPartNode, "pageUrl");
            m_webPartId = XmlUtilityMethods.GetRequiredAttributeValue(webPartNode, "webPartId");
        }

        private string m_pageUrl;
        internal string PageUrl
        {
            get
            {
                return m_pageUrl;
            }
        }

        private string m_webPartId;
        internal string WebPartId
        {
            get
            {
                return m_webPartId;
            }
        }
    }

    /// <summary>
    /// The query file that is run against a SharePoint site for the exported report.
    /// </summary>
    internal class QueryFileElement
    {
        internal QueryFileElement(XmlNode queryFileNode)
        {
            m_filePath = XmlUtilityMethods.GetRequiredAttributeValue(queryFileNode, "filePath");
            m_rootHref = XmlUtilityMethods.GetRequiredAttributeValue(queryFileNode, "rootHref");
            // Both enum attributes are parsed ignoring case. An unknown name makes Enum.Parse
            // throw ArgumentException, which propagates out of the ExportManifest constructor.
            m_fileSourceType = (FileSourceType)Enum.Parse(typeof(FileSourceType), XmlUtilityMethods.GetRequiredAttributeValue(queryFileNode, "fileSourceType"), true);
            m_scope = (QueryScope)Enum.Parse(typeof(QueryScope), XmlUtilityMethods.GetRequiredAttributeValue(queryFileNode, "scope"), true);
        }

        private string m_filePath;
        internal string FilePath
        {
            get
            {
                return m_filePath;
            }
        }

        private string m_rootHref;
        internal string RootHref
        {
            get
            {
                return m_rootHref;
            }
        }

        private FileSourceType m_fileSourceType;
        internal FileSourceType FileSourceType
        {
            get
            {
                return m_fileSourceType;
            }
        }

        private QueryScope m_scope;
        internal QueryScope Scope
        {
            get
            {
                return m_scope;
            }
        }
    }

    /// <summary>
    /// Class containing the details of the reporting database connection.
    /// </summary>
    internal class TargetDataElement
    {
        internal TargetDataElement(XmlNode targetDataNode, XmlNamespaceManager nsManager)
        {
            // clearTable must be present even though a default of false is passed to the reader
            // below, because presence is checked separately from the value.
            if (!CommandLineUtility.HasAttribute(targetDataNode, "clearTable"))
            {
                throw new ArgumentException("The clearTable attribute is required in Target Data node.");
            }

            m_clearTable = CommandLineUtility.GetAttributeBooleanValue(targetDataNode, "clearTable", false);
            m_connectionString = XmlUtilityMethods.GetRequiredAttributeValue(targetDataNode, "connection");
            m_tableName = XmlUtilityMethods.GetRequiredAttributeValue(targetDataNode, "tableName");

            XmlNode columnMappingsNode = CommandLineUtility.GetElementByName(targetDataNode, "ColumnMappings");

            // If a sourceName repeats, its target is added to the same key, and
            // NameValueCollection then returns the targets joined by commas.
            m_columnMappings = new NameValueCollection();

            if (columnMappingsNode == null)
            {
                throw new ArgumentException("The manifest file must contain a ColumnMappings node.");
            }

            // Only direct Column children in the bw namespace count; Column elements outside that
            // namespace are not matched.
            XmlNodeList xmlFieldMappings = columnMappingsNode.SelectNodes("bw:Column", nsManager);

            if (xmlFieldMappings == null)
            {
                throw new ArgumentException("The manifest file ColumnMappings node must contain Column nodes.");
            }

            // At least one mapping is required, so the INSERT built later always has one or more
            // columns.
            if (xmlFieldMappings.Count == 0)
            {
                throw new ArgumentException("No column mappings exist in the manifest.");
            }

            foreach (XmlNode xmlFieldMapping in xmlFieldMappings)
            {
                string source = XmlUtilityMethods.GetRequiredAttributeValue(xmlFieldMapping, "sourceName");
                string target = XmlUtilityMethods.GetRequiredAttributeValue(xmlFieldMapping, "targetName");
                // Keys are source field names from the report XML and values are target column
                // names. The keys also become INSERT parameter names with the prefix @Src.
                m_columnMappings.Add(source, target);
            }
        }

        private string m_connectionString;
        internal string ConnectionString
        {
            get
            {
                return m_connectionString;
            }
        }

        private string m_tableName;
        internal string TableName
        {
            get
            {
                return m_tableName;
            }
        }

        private bool m_clearTable;
        internal bool ClearTable
        {
            get
            {
                return m_clearTable;
            }
        }

        private NameValueCollection m_columnMappings;
        internal NameValueCollection ColumnMappings
        {
            get
            {
                return m_columnMappings;
            }
        }
    }

    /// <summary>
    /// Cube settings read from the optional OlapData node. When this is present, the export only
    /// prints that the cube was not refreshed.
    /// </summary>
    internal class OlapDataElement
    {
        internal OlapDataElement(XmlNode xmlOlapNode, XmlNamespaceManager nsManager)
        {
            // These three attributes are read without a presence check.
            this.m_serverName = CommandLineUtility.GetAttributeValue(xmlOlapNode, "serverName");
            this.m_databaseName = CommandLineUtility.GetAttributeValue(xmlOlapNode, "databaseName");
            this.m_cubeName = CommandLineUtility.GetAttributeValue(xmlOlapNode, "cubeName");

            if (!CommandLineUtility.HasAttribute(xmlOlapNode, "refreshCube"))
            {
                throw new ArgumentException("The refreshCube attribute is required in Olap Data node.");
            }

            // The refreshCube attribute is stored as ProcessCube.
            this.m_processCube = CommandLineUtility.GetAttributeBooleanValue(xmlOlapNode, "refreshCube", false);

            // Each matching Dimensions child adds its whole inner text as one entry. With no
            // matches the collection is empty; it stays null only if SelectNodes returns null.
            XmlNodeList dimensions = xmlOlapNode.SelectNodes("bw:Dimensions", nsManager);

            if (dimensions == null)
            {
                return;
            }

            this.m_dimensions = new StringCollection();

            foreach (XmlNode dimensionNode in dimensions)
            {
                m_dimensions.Add(dimensionNode.InnerText);
            }

        }

        private string m_serverName;
        internal string ServerName
        {
            get
            {
                return m_serverName;
            }
        }

        private string m_databaseName;
        internal string DatabaseName
        {
            get
            {
                return m_databaseName;
            }
        }

        private string m_cubeName;
        internal string CubeName
        {
            get
            {
                return m_cubeName;
            }
        }

        private bool m_processCube;
        internal bool ProcessCube
        {
            get
            {
                return m_processCube;
            }
        }

        private StringCollection m_dimensions;
        internal StringCollection Dimensions
        {
            get
            {
                return m_dimensions;
            }
        }

    }
}
