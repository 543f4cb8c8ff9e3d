/*
 * Exposes typed DataSet reads and writes as generic calls and hands the database work to SqlUtil.
 * Each GetData overload creates an empty instance of the requested DataSet type, lets SqlUtil fill
 * it from the parameter set and returns it. Each UpdateData overload passes changed DataSets to
 * SqlUtil, which saves them inside a transaction. Every method records an entry trace with a start
 * time and an exit trace in a finally block, so the exit is logged even when the call throws.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using ePractice.AdapterRepository;
using Minotia.Configuration;
using System.Reflection;
using System.Transactions;
using MinoTia.Tracing;

namespace MinoTia.EIS.DAL
{
    public static class EisDAL
    {
        /// <summary>
        /// D is constructed here and filled in place, so the type of D decides which tables and
        /// queries SqlUtil uses; P carries the query parameter values, which are read from its
        /// first table's first row.
        /// </summary>
        public static D GetData<D, P>(P parameters) where D : DataSet, new()
                                                    where P : DataSet
        {
            bool _traceEnter = IWTrace.IsEntryEnabled;
            DateTime _start = DateTime.UtcNow;
            if (_traceEnter)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), _start);

            try
            {
                D dsData = new D();

                SqlUtil.FillData(parameters, dsData);
                return dsData;
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, _start);
            }
        }

        /// <summary>
        /// All tables of the one DataSet are saved in a single transaction scope.
        /// </summary>
        public static void UpdateData<D>(D dataSet) where D : DataSet
        {
            bool _traceEnter = IWTrace.IsEntryEnabled;
            DateTime _start = DateTime.UtcNow;
            if (_traceEnter)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), _start);

            try
            {
                SqlUtil.ExecuteUpdate(dataSet);
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, _start);
            }
        }

        /// <summary>
        /// timeOut is in milliseconds; SqlUtil turns it into whole seconds for this fill only, and
        /// a value of zero or less keeps the adapter's current timeout.
        /// </summary>
        public static D GetData<D, P>(P parameters, Int32 timeOut) where D : DataSet, new()
                                                    where P : DataSet
        {
            bool _traceEnter = IWTrace.IsEntryEnabled;
            DateTime _start = DateTime.UtcNow;
            if (_traceEnter)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), _start);

            try
            {
                D dsData = new D();

                SqlUtil.FillData(parameters, dsData, timeOut);
                return dsData;
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, _start);
            }
        }

        /// <summary>
        /// Every table of every DataSet in the list is saved under one shared transaction scope, so
        /// if any update fails, none is committed.
        /// </summary>
        public static void UpdateData(List<DataSet> dataSets)
        {
            bool _traceEnter = IWTrace.IsEntryEnabled;
            DateTime _start = DateTime.UtcNow;
            if (_traceEnter)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), _start);

            try
            {
            SqlUtil.ExecuteUpdate(dataSets);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, _start);
            }
        }   
     }
}
