/*
 * Builds SqlDataAdapters for a named DataSet from AdapterRepository.xml, found in the directory of
 * a given assembly path. Instance caches one repository per file path, so each file is parsed once
 * and later edits to it are not seen. Lookups find the DataSet element by its name attribute and
 * the Table element by its name. GetDataAdapter opens no connection. It creates one SqlConnection
 * from the ServiceAppSettings entry named by the DataSet's connection attribute and shares it
 * among the select, insert, update and delete commands. A missing command element leaves that
 * command null.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Minotia.Configuration;

namespace ePractice.AdapterRepository
{
    // the SqlDataAdapters of each typed DataSet, read from AdapterRepository.xml beside the given assembly
    public class AdapterRepository
    {
        /// <summary>
        /// Keyed by the XML file's path; under a race GetOrAdd may run the loader twice, but only
        /// one repository is kept per path.
        /// </summary>
        private static readonly ConcurrentDictionary<string, AdapterRepository> _repositories = new ConcurrentDictionary<string, AdapterRepository>();
        private readonly XElement _root;

        private AdapterRepository(XElement root)
        {
            _root = root;
        }

        public static AdapterRepository Instance(string assemblyPath)
        {
            // For an assemblyPath like "bin/Lib.dll" this gives "bin/AdapterRepository.xml".
            string _path = Path.Combine(Path.GetDirectoryName(assemblyPath), "AdapterRepository.xml");
            return _repositories.GetOrAdd(_path, p => new AdapterRepository(XElement.Load(p)));
        }

        public string[] GetTableNames(string reference)
        {
            // Names come back in document order; a Table without a name attribute yields null.
            return GetDataSet(reference).Elements("Table").Select(t => (string)t.Attribute("name")).ToArray();
        }

        public SqlDataAdapter GetDataAdapter(string reference, string tableName)
        {
            XElement dataSet = GetDataSet(reference);
            // Single throws InvalidOperationException when no table, or more than one, has this
            // name.
            XElement table = dataSet.Elements("Table").Single(t => (string)t.Attribute("name") == tableName);
            SqlConnection connection = new SqlConnection(ConfigurationManager.ServiceAppSettings[(string)dataSet.Attribute("connection")]);

            SqlDataAdapter adapter = new SqlDataAdapter();
            adapter.SelectCommand = CreateCommand(table.Element("Select"), connection);
            adapter.InsertCommand = CreateCommand(table.Element("Insert"), connection);
            adapter.UpdateCommand = CreateCommand(table.Element("Update"), connection);
            adapter.DeleteCommand = CreateCommand(table.Element("Delete"), connection);
            return adapter;
        }

        private XElement GetDataSet(string reference)
        {
            // Two DataSet elements with the same name make SingleOrDefault throw; none gives the
            // ArgumentException below, which ends with the reference asked for.
            XElement dataSet = _root.Elements("DataSet").SingleOrDefault(d => (string)d.Attribute("name") == reference);
            if (dataSet == null)
                throw new ArgumentException("The adapter repository has no DataSet " + reference);
            return dataSet;
        }

        private static SqlCommand CreateCommand(XElement element, SqlConnection connection)
        {
            if (element == null)
                return null;

            SqlCommand command = new SqlCommand((string)element.Attribute("text"), connection);
            foreach (XElement p in element.Elements("Parameter"))
            {
                // Each parameter's type is parsed by its SqlDbType name (an unknown name throws),
                // size defaults to 0, and the column attribute is the source column, from which
                // the adapter takes each row's value during Update.
                SqlParameter parameter = command.Parameters.Add((string)p.Attribute("name"), Enum.Parse<SqlDbType>((string)p.Attribute("type")), (int?)p.Attribute("size") ?? 0, (string)p.Attribute("column"));
                // The version defaults to Current; "Original" makes the parameter read the row's
                // value from before it was changed, such as an old key in an update's WHERE.
                parameter.SourceVersion = Enum.Parse<DataRowVersion>((string)p.Attribute("version") ?? "Current");
            }
            return command;
        }
    }
}
