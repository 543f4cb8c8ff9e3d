using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Transactions;
using EisExample;
using MinoTia.EIS.DAL;
using Minotia.Configuration;
using Xunit;

namespace EISDataAccess.Tests
{
    // the library's jobs, called as a caller does, with the example's DataSets and repository file, on the SQL Server stand-in
    public class EisDALTests
    {
        private static readonly SqlServerStandIn Server = new SqlServerStandIn(0, Path.Combine(AppContext.BaseDirectory, "schema.sql"));

        public EisDALTests()
        {
            ConfigurationManager.ServiceAppSettings["EisExample"] = "Data Source=127.0.0.1," + Server.Port + ";Encrypt=false";
            ConfigurationManager.ServiceAppSettings.Remove("UseSecurityContext");
            ConfigurationManager.ServiceAppSettings.Remove("TraceEnabled");
        }

        private static CustomerData Get(int id)
        {
            return EisDAL.GetData<CustomerData, CustomerParameters>(new CustomerParameters(id));
        }

        private static CustomerData Add(int id, string name, params string[] items)
        {
            // Loading first gives the tables and columns that positional Rows.Add needs; rows
            // added afterwards are in the Added state, ready to be inserted.
            CustomerData data = Get(id);
            data.Tables["Customer"].Rows.Add(id, name);
            for (int i = 0; i < items.Length; i++)
                data.Tables["Orders"].Rows.Add(id, i + 1, items[i]);
            return data;
        }

        // "Table:values" of every row, ChangedBy left out
        private static string[] Rows(DataSet data)
        {
            // Byte arrays and DBNull values are dropped, which removes ChangedBy whether it is set
            // or not; customer 1 gives "Customer:1,Ann".
            return data.Tables.Cast<DataTable>().SelectMany(t => t.Rows.Cast<DataRow>())
                .Select(r => r.Table.TableName + ":" + String.Join(",", r.ItemArray.Where(v => !(v is byte[] || v is DBNull)))).ToArray();
        }

        [Fact]
        public void GetDataFillsBothTablesWithTheGivenCustomerOnly()
        {
            EisDAL.UpdateData(Add(1, "Ann", "apples", "pears"));
            EisDAL.UpdateData(Add(2, "Bob", "plums"));

            // Bob's rows are saved but must not appear, so the select has to filter by the given
            // id.
            Assert.Equal(new[] { "Customer:1,Ann", "Orders:1,1,apples", "Orders:1,2,pears" }, Rows(Get(1)));
        }

        [Fact]
        public void GetDataWithTimeOutReturnsTheSameRows()
        {
            EisDAL.UpdateData(Add(3, "Cy", "figs"));

            // The extra argument, 5000, must not change which rows come back.
            Assert.Equal(new[] { "Customer:3,Cy", "Orders:3,1,figs" }, Rows(EisDAL.GetData<CustomerData, CustomerParameters>(new CustomerParameters(3), 5000)));
        }

        [Fact]
        public void UpdateDataSavesAddedChangedAndDeletedRowsOfEachTable()
        {
            EisDAL.UpdateData(Add(10, "Dee", "apples", "pears"));
            EisDAL.UpdateData(Add(11, "Eve"));
            CustomerData data = Get(10);
            data.Merge(Get(11));
            DataTable customer = data.Tables["Customer"], orders = data.Tables["Orders"];

            customer.Rows[0]["Name"] = "Dora";
            customer.Rows[1].Delete();
            customer.Rows.Add(12, "Fay");
            orders.Rows[0]["Item"] = "lemons";
            orders.Rows[1].Delete();
            orders.Rows.Add(10, 3, "limes");
            EisDAL.UpdateData(data);

            Assert.Equal(new[] { "Customer:10,Dora", "Orders:10,1,lemons", "Orders:10,3,limes" }, Rows(Get(10)));
            Assert.Empty(Rows(Get(11)));
            Assert.Equal(new[] { "Customer:12,Fay" }, Rows(Get(12)));
        }

        [Fact]
        public void UpdateDataOfAListSavesAllOrNothing()
        {
            EisDAL.UpdateData(new List<DataSet> { Add(20, "Gus"), Add(22, "Ivy") });
            // Both copies are loaded before the delete, so stale still holds customer 20's row
            // after it is gone from the database.
            CustomerData stale = Get(20);
            CustomerData deleted = Get(20);
            deleted.Tables["Customer"].Rows[0].Delete();
            EisDAL.UpdateData(deleted);
            // Renaming a row that no longer exists affects 0 rows, which a DataAdapter reports as
            // DBConcurrencyException.
            stale.Tables["Customer"].Rows[0]["Name"] = "Gil";

            // Customer 21 comes first in the list and is inserted before stale fails; the
            // assertion below expects it to be gone, so the whole list must save or fail as one.
            Assert.Throws<DBConcurrencyException>(() => EisDAL.UpdateData(new List<DataSet> { Add(21, "Hal", "nuts"), stale }));

            Assert.Equal(new[] { "Customer:22,Ivy" }, Rows(Get(22)));
            Assert.Empty(Rows(Get(21)));
        }

        [Fact]
        public void UpdateDataInsideAnUncompletedOuterScopeKeepsNothing()
        {
            CustomerData data = Add(30, "Ida", "oats");

            // The scope is disposed without Complete, so its transaction rolls back and nothing
            // for customer 30 may remain.
            using (new TransactionScope(TransactionScopeOption.Required, new TransactionOptions { IsolationLevel = System.Transactions.IsolationLevel.Serializable }))
                EisDAL.UpdateData(data);

            Assert.Empty(Rows(Get(30)));
        }

        [Fact]
        public void SecurityContextWritesTheUsersNameUnlessTurnedOff()
        {
            Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity("tester"), null);
            EisDAL.UpdateData(Add(40, "Jo"));
            // "0" turns the security context off; it is removed again right after, so later calls
            // in this test use the default.
            ConfigurationManager.ServiceAppSettings["UseSecurityContext"] = "0";
            EisDAL.UpdateData(Add(41, "Kim"));
            ConfigurationManager.ServiceAppSettings.Remove("UseSecurityContext");

            // The saved ChangedBy must hold the principal's name as UTF-16 bytes.
            Assert.Equal("tester", Encoding.Unicode.GetString((byte[])Get(40).Tables["Customer"].Rows[0]["ChangedBy"]));
            Assert.Equal(DBNull.Value, Get(41).Tables["Customer"].Rows[0]["ChangedBy"]);
        }

        [Fact]
        public void TracingWritesEntryAndExitOnlyWhenTurnedOn()
        {
            StringWriter trace = new StringWriter();
            TraceListener listener = new TextWriterTraceListener(trace);
            Trace.Listeners.Add(listener);
            Get(1);
            string off = trace.ToString();
            ConfigurationManager.ServiceAppSettings["TraceEnabled"] = "1";
            Get(1);
            Trace.Listeners.Remove(listener);

            // The constructor removed TraceEnabled, so the first Get must write nothing.
            Assert.Equal("", off);
            // Matches IWTrace's format, "Entry", then the declaring type's full name and the
            // method name.
            Assert.Contains("Entry MinoTia.EIS.DAL.EisDAL.GetData", trace.ToString());
            Assert.Contains("Exit MinoTia.EIS.DAL.EisDAL.GetData", trace.ToString());
        }

        [Fact]
        public void GetDataOfADataSetThatTheRepositoryDoesNotListFailsNamingIt()
        {
            // A plain DataSet is not listed in the repository, so the call must fail with an
            // ArgumentException that names System.Data.DataSet.
            ArgumentException ex = Assert.Throws<ArgumentException>(() => EisDAL.GetData<DataSet, DataSet>(new DataSet()));

            Assert.Contains("System.Data.DataSet", ex.Message);
        }
    }
}
