/*
 * Runs SQL Server reads and writes for typed DataSets through data adapters kept in an adapter
 * repository that is located by this assembly's path. The DataSet's string form is the key that
 * gives both its list of table names and the SqlDataAdapter for each table. FillData uses one
 * adapter for every table: it sets the select parameters positionally from a parameter row, maps
 * each result set to a table name, then fills. ExecuteUpdate runs adapter updates table by table
 * inside a TransactionScope. When the UseSecurityContext setting is on, each database call is
 * wrapped in ContextWriter.WriteContext before and ClearContext after, with the clear in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Transactions;
using System.Data;
using ePractice.AdapterRepository;
using System.Reflection;
using MinoTia.Security.Authorization.ContextWriter;
using Minotia.Configuration;
using MinoTia.Tracing;
using IsolationLevel = System.Transactions.IsolationLevel;

namespace MinoTia.EIS.DAL
{
    public static class SqlUtil
    {
        // this value is used to locate the adapter repository
        private static readonly string _assemblyPath = Assembly.GetExecutingAssembly().Location;

        // detetmine if the application should use the security context or not
        private static bool UseSecurityContext
        {
            // Reads the configuration on every access, so FillData and ExecuteUpdate look it up
            // twice, once before the database call and once in the finally block.
            get
            {
                bool _traceEnter = IWTrace.IsEntryEnabled;
                DateTime _start = DateTime.UtcNow;
                if (_traceEnter)
                    IWTrace.Entry(MethodBase.GetCurrentMethod(), _start);

                try
                {
                    string _useSecurityContext = ConfigurationManager.ServiceAppSettings["UseSecurityContext"];
                    // A missing or empty setting counts as "1", so the context is on by default;
                    // any other value, such as "0" or "true", turns it off.
                    if (String.IsNullOrEmpty(_useSecurityContext))
                        _useSecurityContext = "1";

                    return _useSecurityContext == "1";
                }
                finally
                {
                        if (IWTrace.IsExitEnabled)
                            IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, _start);                  
                }
            }
        }

        public static void FillData(DataSet dsParameters, DataSet dsData, Int32 timeOut)
        {
            bool _traceEnter = IWTrace.IsEntryEnabled;
            DateTime _start = DateTime.UtcNow;
            if (_traceEnter)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), _start);

            try
            {
                AdapterRepository adapterRepository = AdapterRepository.Instance(_assemblyPath);

                // get the table name
                string sReference = dsData.ToString();
                // The first table name selects the adapter, and that adapter's select command must
                // return one result set for each name in the list.
                string[] tableNames = adapterRepository.GetTableNames(sReference);
                SqlDataAdapter adapter = adapterRepository.GetDataAdapter(sReference, tableNames[0]);

                if (adapter.SelectCommand.Parameters.Count > 0)
                {
                    // Parameters are matched by position, not by name: parameter i gets column i
                    // of the first row, so the parameter table's column order must follow the
                    // command's parameter order. If the adapter has parameters and this table has
                    // no rows, the lookup throws.
                    DataRow dataRow = dsParameters.Tables[0].Rows[0];
                    for (int i = 0; i < adapter.SelectCommand.Parameters.Count; i++)
                        adapter.SelectCommand.Parameters[i].Value = dataRow[i];
                }

                // A DataAdapter names the result sets it reads "Table", "Table1", "Table2" and so
                // on; these mappings send, for example, the second result set into tableNames[1].
                for (int i = 0; i < tableNames.Length; i++)
                    adapter.TableMappings.Add("Table" + (i == 0 ? String.Empty : i.ToString()), tableNames[i]);

                // Holds the adapter's own timeout so the finally block below can put it back and
                // the caller's value does not stay on the adapter object.
                Int32 commandTimeout = adapter.SelectCommand.CommandTimeout;
                try
                {
                    if (UseSecurityContext)
                        ContextWriter.WriteContext(adapter.SelectCommand.Connection);

                    // for long pools of days
                    if (timeOut > 0)
                        adapter.SelectCommand.CommandTimeout = (timeOut / 1000) + 1;

                    adapter.Fill(dsData);
                }
                finally
                {
                    // Runs even when Fill throws, so the connection is never left holding the
                    // context written above.
                    if (UseSecurityContext)
                        ContextWriter.ClearContext(adapter.SelectCommand.Connection);

                    // Reset it!!!
                    adapter.SelectCommand.CommandTimeout = commandTimeout;
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, _start);
            }
        }

        /// <summary>
        /// Works like the overload with a timeout, except that the select timeout comes from the
        /// connection's settings.
        /// </summary>
        internal static void FillData(DataSet dsParameters, DataSet dsData)
        {
            bool _traceEnter = IWTrace.IsEntryEnabled;
            DateTime _start = DateTime.UtcNow;
            if (_traceEnter)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), _start);

            try
            {
            // get the table name
            string sReference = dsData.ToString();
            AdapterRepository adapterRepository = AdapterRepository.Instance(_assemblyPath);
            string[] tableNames = adapterRepository.GetTableNames(sReference);
            SqlDataAdapter adapter = adapterRepository.GetDataAdapter(sReference, tableNames[0]);
 
            if (adapter.SelectCommand.Parameters.Count > 0)
            {
                DataRow dataRow = dsParameters.Tables[0].Rows[0];
                for (int i = 0; i < adapter.SelectCommand.Parameters.Count; i++)
                        adapter.SelectCommand.Parameters[i].Value = dataRow[i];
                }

            for (int i = 0; i < tableNames.Length; i++)
                    adapter.TableMappings.Add("Table" + (i == 0 ? String.Empty : i.ToString()), tableNames[i]);

                // The command timeout is set to the connection's ConnectionTimeout value and is
                // not put back after the fill.
                adapter.SelectCommand.CommandTimeout = adapter.SelectCommand.Connection.ConnectionTimeout;
                try
                {
                    if (UseSecurityContext)
                        ContextWriter.WriteContext(adapter.SelectCommand.Connection);

                adapter.Fill(dsData);
                }
                finally
                {
                    if (UseSecurityContext)
                        ContextWriter.ClearContext(adapter.SelectCommand.Connection);
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, _start);
            }
        }

        /// <summary>
        /// Saves every table listed for this DataSet's type, in list order, each with its own
        /// adapter.
        /// </summary>
        internal static void ExecuteUpdate(DataSet dsData)
        {
            bool _traceEnter = IWTrace.IsEntryEnabled;
            DateTime _start = DateTime.UtcNow;
            if (_traceEnter)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), _start);

            try
            {
                TransactionOptions txOptions = new TransactionOptions();
                // The net effect is to use the ambient transaction's isolation level when there is
                // one and ReadCommitted otherwise. A Required scope that joins an ambient
                // transaction must ask for the same level, so copying it avoids a mismatch.
                if ((Transaction.Current != null) && (Transaction.Current.IsolationLevel != IsolationLevel.ReadCommitted))
                    txOptions.IsolationLevel = Transaction.Current.IsolationLevel;
                else
                    txOptions.IsolationLevel = IsolationLevel.ReadCommitted;

                // Required joins a transaction the caller already has open, or starts a new one
                // when there is none.
                using (TransactionScope txScope = new TransactionScope(TransactionScopeOption.Required, txOptions))
                {
                    // get the table
                    string _sReference = dsData.ToString();
                    AdapterRepository repository = AdapterRepository.Instance(_assemblyPath);
                    string[] tableNames = repository.GetTableNames(_sReference);
                    foreach (string tableName in tableNames)
                    {
                        SqlDataAdapter adapter = repository.GetDataAdapter(_sReference, tableName);
                        SqlConnection connection = null;
                        // With OutputParameters set, output parameter values such as generated
                        // keys are copied back into each saved row after its command runs.
                        if (adapter.UpdateCommand != null)
                        {
                            adapter.UpdateCommand.UpdatedRowSource = UpdateRowSource.OutputParameters;
                            adapter.UpdateCommand.CommandTimeout = adapter.UpdateCommand.Connection.ConnectionTimeout;
                            connection = adapter.UpdateCommand.Connection;
                        }

                        if (adapter.InsertCommand != null)
                        {
                            adapter.InsertCommand.UpdatedRowSource = UpdateRowSource.OutputParameters;
                            adapter.InsertCommand.CommandTimeout = adapter.InsertCommand.Connection.ConnectionTimeout;
                            connection = adapter.InsertCommand.Connection;
                        }

                        if (adapter.DeleteCommand != null)
                        {
                            adapter.DeleteCommand.UpdatedRowSource = UpdateRowSource.OutputParameters;
                            adapter.DeleteCommand.CommandTimeout = adapter.DeleteCommand.Connection.ConnectionTimeout;
                            // Each block overwrites connection, so the context goes to one
                            // connection only: the delete command's if it has one, else the insert
                            // command's, else the update command's.
                            connection = adapter.DeleteCommand.Connection;
                        }

                        try
                        {
                            if (UseSecurityContext)
                        ContextWriter.WriteContext(connection);

                    // Sends only the inserted, changed and deleted rows of this one table;
                    // unchanged rows are skipped.
                    adapter.Update(dsData, tableName);
                }
                        finally
                        {
                            if (UseSecurityContext)
                                ContextWriter.ClearContext(connection);
                        }
                    }

                    // Reached only when every table has saved; if any update throws, the scope is
                    // disposed without completing and its work is rolled back or marks the ambient
                    // transaction to fail.
                    txScope.Complete();
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, _start);
            }
        }

        /// <summary>
        /// Works like the single DataSet version, but with one scope around every DataSet in the
        /// list, and the context is written to each command's connection rather than to one of
        /// them.
        /// </summary>
        internal static void ExecuteUpdate(List<DataSet> _dSetsData)
        {
            bool _traceEnter = IWTrace.IsEntryEnabled;
            DateTime _start = DateTime.UtcNow;
            if (_traceEnter)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), _start);

            try
            {
                TransactionOptions txOptions = new TransactionOptions();
                if ((Transaction.Current != null) && (Transaction.Current.IsolationLevel != IsolationLevel.ReadCommitted))
                    txOptions.IsolationLevel = Transaction.Current.IsolationLevel;
                else
                    txOptions.IsolationLevel = IsolationLevel.ReadCommitted;

                using (TransactionScope txScope = new TransactionScope(TransactionScopeOption.Required, txOptions))
                {
            // DataSets are saved in list order, so a DataSet whose rows others depend on should
            // come earlier in the list.
            foreach (DataSet _dSetData in _dSetsData)
            {
                // get the table
                string _sReference = _dSetData.ToString();
                        AdapterRepository repository = AdapterRepository.Instance(_assemblyPath);
                string[] tableNames = repository.GetTableNames(_sReference);
                        foreach (string tableName in tableNames)
                        {
                            SqlDataAdapter adapter = repository.GetDataAdapter(_sReference, tableName);

                            SqlConnection connectionUpd = null;
                            SqlConnection connectionIns = null;
                            SqlConnection connectionDel = null;

                            // Each command's connection is kept in its own variable, so the
                            // context can be written to and cleared from every connection that a
                            // non-null command uses.
                            if (adapter.UpdateCommand != null)
                            {
                                adapter.UpdateCommand.UpdatedRowSource = UpdateRowSource.OutputParameters;
                                adapter.UpdateCommand.CommandTimeout = adapter.UpdateCommand.Connection.ConnectionTimeout;
                                connectionUpd = adapter.UpdateCommand.Connection;
                            }

                            if (adapter.InsertCommand != null)
                            {
                                adapter.InsertCommand.UpdatedRowSource = UpdateRowSource.OutputParameters;
                                adapter.InsertCommand.CommandTimeout = adapter.InsertCommand.Connection.ConnectionTimeout;
                                connectionIns = adapter.InsertCommand.Connection;
                            }

                            if (adapter.DeleteCommand != null)
                            {
                                adapter.DeleteCommand.UpdatedRowSource = UpdateRowSource.OutputParameters;
                                adapter.DeleteCommand.CommandTimeout = adapter.DeleteCommand.Connection.ConnectionTimeout;
                                connectionDel = adapter.DeleteCommand.Connection;
                            }

                            try
                            {
                                // Only connections of non-null commands get the context; a command
                                // that shares one connection with another leads to that connection
                                // being written more than once.
                                if (UseSecurityContext)
                                {
                                    if (connectionUpd != null)
                                        ContextWriter.WriteContext(connectionUpd);
                                    if (connectionIns != null)
                                        ContextWriter.WriteContext(connectionIns);
                                    if (connectionDel != null)
                                        ContextWriter.WriteContext(connectionDel);
                                }

                                adapter.Update(_dSetData, tableName);
                            }
                            finally
                            {
                                if (UseSecurityContext)
                                {
                                    if (connectionUpd != null)
                                        ContextWriter.ClearContext(connectionUpd);
                                    if (connectionIns != null)
                                        ContextWriter.ClearContext(connectionIns);
                                    if (connectionDel != null)
                                        ContextWriter.ClearContext(connectionDel);
                                }
                            }
                        }
                    }

                    // Not reached if any table of any DataSet fails, so one failure leaves every
                    // DataSet in the list uncommitted.
                    txScope.Complete();
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, _start);
            }
        }
    }
}
