/*
 * Command-line entry point that copies the rows of a generated report into a SQL Server table, as
 * described by a manifest. Main checks the licence, takes the manifest path from -m and builds an
 * ExportManifest. ExportFileManifest then runs the steps in order: confirm that every mapped
 * target column exists, truncate the table if asked, generate the report XML, insert each Row
 * through one parameterised INSERT, and finally report on any cube section. The INSERT text is
 * built once from the column mappings, and its parameters are reset and refilled for each row,
 * with values converted by the target column's type. Failures are written to the console rather
 * than returned as exit codes.
 */
using System;
using EvbeVan.CommandLine;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Xml;
using EvbeVan.Utility;

namespace EvbeVan.ExportReportToDb
{

    internal class ExportReportToDb
    {

        [STAThread]
        static void Main(string[] args)
        {
            // The licence check comes before argument handling, so without a licence even the
            // usage text is not shown.
            if(!CommandLineUtility.HasValidEnterpriseLicense())
            {
                Console.WriteLine("You do not have a valid Enterprise Licence. Please e-mail sales@vendor.example, or go to http://www.vendor.example/eval for more information.");
                return;
            }


            if (args.Length == 0)
            {
                Console.WriteLine("Example usage: ExportReportToDb.exe -m manifest.xml");
                return;
            }

            string manifestXmlFile = null;
            // Only -m is recognised and other arguments are ignored. If -m appears more than once
            // the last one wins, and -m as the final argument ends the program.
            for (int counter = 0; counter < args.Length; counter++)
            {
                switch (args[counter])
                {
                    case "-m":
                        {
                            if (counter == args.Length - 1)
                            {
                                Console.WriteLine("No manifest specified. " + Environment.NewLine + "Example usage: ExportReportToDb.exe -m manifest.xml");
                                return;
                            }

                            manifestXmlFile = args[counter + 1];
                            break;
                        }
                }
            }

            if (string.IsNullOrEmpty(manifestXmlFile))
            {
                Console.WriteLine("No manifest specified. " + Environment.NewLine + "Example usage: ExportReportToDb.exe -m manifest.xml");
                return;
            }

            // The path goes through the sanitising helper before it reaches the manifest loader.
            manifestXmlFile = CommandLineUtility.SanitizeInputManifestXmlFilename(manifestXmlFile);

            //Process the manifest XML File
            try
            {
                // Construction loads and validates the whole manifest and reads the target schema,
                // so any failure there skips the export entirely and is printed below.
                ExportManifest manifestSettings = new ExportManifest(manifestXmlFile);
                ExportFileManifest(manifestSettings);
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR reading manifest: " + ex.Message);
            }

        }

        private static void ExportFileManifest(ExportManifest manifestSettings)
        {
            //Check to make sure all target columns in the column mappings exist:
            string missingFieldName;

            // Each step returns early on failure, so later steps never run against a table whose
            // columns did not match or could not be cleared.
            if (!AllTargetFieldsExist(manifestSettings, out missingFieldName))
            {
                Console.WriteLine("The field \"" + missingFieldName + "\" does not exist in the target table \"" + manifestSettings.TargetData.TableName + "\"");
                return;
            }

            //If the target Db table needs to be cleared; we will do that.
            if (manifestSettings.TargetData.ClearTable)
            {
                // Truncation happens after the column check and before any data is fetched, so if
                // report retrieval fails afterwards the table is left empty.
                if (!ClearTable(manifestSettings.TargetData.TableName, manifestSettings.TargetData.ConnectionString))
                {
                    Console.WriteLine("Failed to clear data from table " + manifestSettings.TargetData.TableName +
                        " at " +
                        DateTime.Now.ToShortTimeString() + " on " + DateTime.Now.ToShortDateString());
                    return;
                }
            }

            //Transfer the xmldata into the database:
            try
            {
                // An error during retrieval, parsing or inserting ends the export here. Rows
                // inserted before the error are not removed.
                TransferXmlData(manifestSettings);
            }
            catch (Exception ex)
            {
                Console.WriteLine("There was an error tranferring the XML data: " + ex.Message);
                return;
            }

            //Process the cube if specified:
            try
            {
                // Cube processing is not performed; when an OlapData node exists, only a notice is
                // printed.
                if (manifestSettings.OlapData != null)
                {
                    Console.WriteLine("The OLAP processing is no longer supported - the cube has not been refreshed!");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("There was an error processing the cube. More Info: " + Environment.NewLine + ex.Message);
            }
        }

        /// <summary>
        /// Delete the data from the target database table
        /// </summary>
        private static bool ClearTable(string tableName, string connectionString)
        {
            ExportReportToDb.PrintHeading("Clearing data from table " + tableName);

            Console.WriteLine("Clearing table: " + tableName);

            // TRUNCATE removes every row. The table name from the manifest is placed into the
            // statement text as written.
            string clearTableText = "TRUNCATE TABLE " + tableName + ";";

            SqlConnection cn = new SqlConnection(connectionString);
            SqlCommand cmd = new SqlCommand(clearTableText, cn);

            try
            {
                // Any failure opening the connection or running the statement is printed and
                // turned into false, which makes the caller stop before transferring data.
                cmd.Connection.Open();
                cmd.ExecuteNonQuery();
                cmd.Connection.Close();
                Console.WriteLine("Table:" + tableName + " cleared");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Check to make sure all target columns in the column mappings exist:
        /// </summary>
        private static bool AllTargetFieldsExist(ExportManifest manifestSettings, out string missingFieldName)
        {
            //Check to make sure all target columns in the column mappings exist:
            StringCollection existingFieldCollection = new StringCollection();

            //Get the names of all the fields on the specified table.

            SqlConnection cn = new SqlConnection(manifestSettings.TargetData.ConnectionString);
            // The table name is matched against INFORMATION_SCHEMA.COLUMNS.TABLE_NAME, so it must
            // equal the bare table name. A schema-qualified name such as dbo.Sales matches no
            // rows, and the first mapped column is reported missing.
            SqlDataAdapter da = new SqlDataAdapter(
                @"SELECT column_name FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @tableName", cn);
            // A null table name is replaced with an empty string so the parameter always has a
            // value, which then matches no rows.
            da.SelectCommand.Parameters.AddWithValue("@tableName", manifestSettings.TargetData.TableName ?? string.Empty);
            DataTable dt = new DataTable();

            da.Fill(dt);

            foreach (DataRow dr in dt.Rows)
            {
                existingFieldCollection.Add(dr["column_name"].ToString());
            }

            cn.Close();

            //Now check to make sure they typed in their field names right:
            foreach (string key in manifestSettings.TargetData.ColumnMappings.Keys)
            {
                // StringCollection.IndexOf compares strings exactly, so a manifest targetName must
                // match the column name's case as stored. The first name not found is returned
                // through missingFieldName.
                if (existingFieldCollection.IndexOf(manifestSettings.TargetData.ColumnMappings[key]) < 0)
                {
                    missingFieldName = manifestSettings.TargetData.ColumnMappings[key];
                    return false;
                }
            }

            // The empty name only accompanies success; the caller reads missingFieldName only when
            // false is returned.
            missingFieldName = String.Empty;
            return true;
        }

        /// <summary>
        /// Copies the Xml Webpart data into a database table.
        /// </summary>
        private static void TransferXmlData(ExportManifest manifestSettings)
        {
            PrintHeading("Copying data from XML to table: " + manifestSettings.TargetData.TableName);

            SqlConnection cn = new SqlConnection(manifestSettings.TargetData.ConnectionString);
            // The INSERT text is fixed before any data is read. Its parameters are added below,
            // once the data is known to contain rows.
            SqlCommand cmd = new SqlCommand(GetCommandTextTemplate(manifestSettings), cn);

            Console.WriteLine("Reading EvbeVan Xml Data...");

            string xmlString = string.Empty;
            DateTime xmlRetrieveStart = DateTime.Now;

            switch (manifestSettings.SourceType)
            {
                case SourceDataType.WebPart:
                    {
                        try
                        {
                            // A failure for the WebPart source is printed and returns normally, so
                            // ExportFileManifest carries on. A QueryFile failure instead
                            // propagates to that method's catch.
                            xmlString = ReporterUtility.GenerateReportAsXml(manifestSettings.WebPartElement.PageUrl, manifestSettings.WebPartElement.WebPartId, null);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + ex.StackTrace);
                            return;
                        }

                        break;
                    }
                case SourceDataType.QueryFile:
                    {
                        xmlString = ReporterUtility.GenerateReportAsXml(manifestSettings.QueryFileElement.FilePath, manifestSettings.QueryFileElement.RootHref, manifestSettings.QueryFileElement.FileSourceType, manifestSettings.QueryFileElement.Scope, null);
                        break;
                    }
            }

            // Null or empty XML means nothing is inserted, and the table, possibly already
            // truncated, is left as it is.
            if (String.IsNullOrEmpty(xmlString))
            {
                Console.WriteLine("The EvbeVan Report returned no data. ");
                return;
            }

            XmlDocument xmlData = new XmlDocument();
            xmlData.LoadXml(xmlString);

            // The measured time covers both report generation and XML parsing.
            TimeSpan xmlRetrieveTime = DateTime.Now - xmlRetrieveStart;

            // Prints whole seconds, a dot, then milliseconds padded to three digits: 2 seconds and
            // 45 ms prints as 2.045.
            Console.WriteLine("Total time to load webpart data : " + ((long)xmlRetrieveTime.TotalSeconds).ToString()
                + "." + PadInt(xmlRetrieveTime.Milliseconds, 3) + " seconds");

            XmlNamespaceManager nsManager = new XmlNamespaceManager(xmlData.NameTable);

            // The XPath has no prefix, so it matches only Row elements in no namespace under
            // Data/Rows, wherever Data sits in the document. The namespace manager adds no
            // namespaces.
            XmlNodeList dataRows = xmlData.SelectNodes("//Data/Rows/Row", nsManager);

            if (dataRows.Count == 0)
            {
                Console.WriteLine("There are no data rows present in the xml data.");
                return;
            }

            DateTime insertStartTime = DateTime.Now;

            try
            {
                foreach (string key in manifestSettings.TargetData.ColumnMappings.Keys)
                {
                    // One parameter per mapping key, named @Src plus the source field name,
                    // matching the names that GetCommandTextTemplate writes into the VALUES list.
                    cmd.Parameters.Add("@Src" + key, DBNull.Value);
                }

                // The connection is opened once and reused for every row, and finally closes it
                // even when an insert fails.
                cn.Open();

                foreach (XmlNode webPartDataRowNode in dataRows)
                {
                    // Each row is inserted with its own ExecuteNonQuery, so a failure stops at
                    // that row while earlier rows remain in the table.
                    CreateAndExecuteDataRowQuery(manifestSettings, cmd, webPartDataRowNode);
                }
            }
            catch (Exception ex)
            {
                // The original exception's message and stack trace are folded into the text of a
                // new exception, which ExportFileManifest prints.
                throw new Exception("Failed to execute the prepared statement: " + Environment.NewLine + "Message: " + ex.Message + Environment.NewLine + Environment.NewLine + "StackTrace: " + ex.StackTrace);
            }
            finally
            {
                cn.Close();
            }

            TimeSpan insertTime = DateTime.Now - insertStartTime;

            // The count is the number of Row nodes processed, one INSERT each.
            Console.WriteLine(dataRows.Count.ToString() + " data items transferred in " + ((long)insertTime.TotalSeconds).ToString()
                + "." + PadInt(insertTime.Milliseconds, 3) + " seconds");
        }

        /// <summary>
        /// Fills the shared command's parameters from one Row node and runs the INSERT; the command
        /// must already be connected, with one parameter per mapping.
        /// </summary>
        private static void CreateAndExecuteDataRowQuery(ExportManifest manifestSettings, SqlCommand sqlCommand, XmlNode webPartDataRowNode)
        {
            //First set the defaults
            foreach (SqlParameter param in sqlCommand.Parameters)
            {
                // Clearing every parameter first stops the previous row's values from carrying
                // into this one, so mapped fields absent from this row are inserted as NULL.
                param.Value = DBNull.Value;
            }

            DateTime dateTimeValue = DateTime.MinValue;

            //Now loop through the fields in the row, looking for the ones we want:
            foreach (XmlNode webpartFieldNode in webPartDataRowNode.ChildNodes)
            {
                // Only child elements named Field carry values; other children are skipped.
                if (webpartFieldNode.Name == "Field")
                {
                    // The Name attribute selects the mapping. A name with no mapping gives null
                    // from the collection below, and that field is skipped.
                    string sourceFieldName = webpartFieldNode.Attributes["Name"].Value;

                    //Set the param value ONLY if this is a field we are interested in retrieving:
                    if (manifestSettings.TargetData.ColumnMappings[sourceFieldName] != null)
                    {
                        string fieldValue = webpartFieldNode.InnerText;

                        string targetFieldName = manifestSettings.TargetData.ColumnMappings[sourceFieldName];
                        // The type string comes from the schema read by ExportManifest, keyed by
                        // target column name, and chooses the conversion below.
                        string targetFieldType = manifestSettings.TargetFieldTypes[targetFieldName];

                        // Each typed branch passes a fallback to its conversion helper: 0 for
                        // Int32, false for Boolean, and 0 for Decimal and Double. Any other type,
                        // such as System.String or System.Int64, is sent as the raw text.
                        switch (targetFieldType)
                        {
                            case "System.Int32":
                                sqlCommand.Parameters["@Src" + sourceFieldName].Value = CommandLineUtility.ToInt32(fieldValue, 0);
                                break;
                            case "System.Boolean":
                                sqlCommand.Parameters["@Src" + sourceFieldName].Value = CommandLineUtility.ToBoolean(fieldValue, false);
                                break;
                            case "System.DateTime":
                                {
                                    // DateTime.MinValue is both the fallback and the marker for no
                                    // value. Whenever the helper returns it, the parameter keeps
                                    // DBNull and NULL is inserted.
                                    dateTimeValue = CommandLineUtility.ToDateTimeFromISO8601(fieldValue, DateTime.MinValue);

                                    if (dateTimeValue != DateTime.MinValue)
                                    {
                                        sqlCommand.Parameters["@Src" + sourceFieldName].Value = dateTimeValue;
                                    }

                                    break;
                                }
                            case "System.Decimal":
                            case "System.Double":
                                // Decimal columns also receive a double value from this branch.
                                sqlCommand.Parameters["@Src" + sourceFieldName].Value = CommandLineUtility.ToDouble(fieldValue, 0);
                                break;
                            default:
                                sqlCommand.Parameters["@Src" + sourceFieldName].Value = fieldValue;

                                break;
                        }
                    }
                }
            }

            sqlCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Left-pads a number with zeros to the given width. PadInt(45, 3) builds one "0" and
        /// returns "045"; a number already as wide or wider, such as 1234, is returned unchanged.
        /// The millisecond values passed here lie between 0 and 999.
        /// </summary>
        private static string PadInt(int numberToWiden, int width)
        {
            string retVal;

            if (numberToWiden.ToString().Length >= width)
            {
                return numberToWiden.ToString();
            }

            int padLength = width - numberToWiden.ToString().Length;

            retVal = String.Empty;

            for (int counter = 0; counter < padLength; counter++)
            {
                retVal += "0";
            }

            return retVal + numberToWiden.ToString();
        }

        private static string GetCommandTextTemplate(ExportManifest manifestSettings)
        {

            /*

            INSERT INTO tableName (field1, field2, field3, field4)
            VALUES (@Source_name1, @Source_name2, @Source_name3, @Source_name4);
             

             */

            StringBuilder commandText = new StringBuilder();
            int targetFields = manifestSettings.TargetData.ColumnMappings.Keys.Count;

            commandText.Append("INSERT INTO ");
            commandText.Append(manifestSettings.TargetData.TableName);
            commandText.Append(" (");

            //Add target field names      
            for (int counter = 0; counter < targetFields; counter++)
            {
                // The integer indexer returns the value at that position, the target column name;
                // GetKey below returns the matching source name.
                commandText.Append(manifestSettings.TargetData.ColumnMappings[counter]);

                // The last pass writes the closing parenthesis, so the loop needs at least one
                // mapping, which the TargetDataElement constructor enforces.
                if (counter < targetFields - 1)
                {
                    commandText.Append(", ");
                }
                else
                {
                    commandText.Append(") ");
                }
            }

            //Add the params
            commandText.Append(" VALUES ( ");
            for (int counter = 0; counter < targetFields; counter++)
            {
                commandText.Append("@Src");
                commandText.Append(manifestSettings.TargetData.ColumnMappings.GetKey(counter));

                if (counter < targetFields - 1)
                {
                    commandText.Append(", ");
                }
                else
                {
                    commandText.Append(");");
                }
            }

            return commandText.ToString();
        }

        /// <summary>
        /// Used by both ExportManifest and this class to set off console sections between lines of
        /// stars.
        /// </summary>
        public static void PrintHeading(string headingStr)
        {
            Console.WriteLine("*******************************************************************************");
            Console.WriteLine("*   " + headingStr);
            Console.WriteLine("*******************************************************************************");
        }
    }
}
