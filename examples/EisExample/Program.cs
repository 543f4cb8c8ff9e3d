/*
 * Loads one customer and their orders through EisDAL.GetData, using the customer id given as the
 * first argument. If a name follows, it adds or renames the customer and appends each later
 * argument as a new order line. It then saves with UpdateData and loads again. Finally it prints
 * the stored name, who last changed the customer and each order line.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using MinoTia.EIS.DAL;

namespace EisExample
{
    // the tables Customer and Orders, as AdapterRepository.xml lists them
    public class CustomerData : DataSet
    {
    }

    // the parameters of CustomerData's select: the customer's Id
    public class CustomerParameters : DataSet
    {
        public CustomerParameters(int id)
        {
            // Makes one unnamed table with a single int column "Id" and puts the given id in its
            // only row.
            Tables.Add().Columns.Add("Id", typeof(int));
            Tables[0].Rows.Add(id);
        }
    }

    // EisExample <customerId> [name [item ...]]
    public static class Program
    {
        public static void Main(string[] args)
        {
            // args[0] is required: an empty args throws IndexOutOfRangeException, and a
            // non-numeric value makes int.Parse throw.
            int id = int.Parse(args[0]);
            CustomerData data = EisDAL.GetData<CustomerData, CustomerParameters>(new CustomerParameters(id));
            if (args.Length > 1)
            {
                DataTable customer = data.Tables["Customer"], orders = data.Tables["Orders"];
                // Rows.Add fills columns by position, so the Customer table's first two columns
                // take the id and the name.
                if (customer.Rows.Count == 0)
                    customer.Rows.Add(id, args[1]);
                else
                    customer.Rows[0]["Name"] = args[1];
                int line = orders.Rows.Cast<DataRow>().Select(o => (int)o["Line"]).DefaultIfEmpty(0).Max();
                foreach (string item in args.Skip(2))
                    orders.Rows.Add(id, ++line, item);
                EisDAL.UpdateData(data);
                // Reloads so the output shows what the database now holds, not the edited
                // in-memory rows.
                data = EisDAL.GetData<CustomerData, CustomerParameters>(new CustomerParameters(id));
            }

            if (data.Tables["Customer"].Rows.Count == 0)
            {
                Console.WriteLine("Customer " + id + " was not found");
                return;
            }
            DataRow row = data.Tables["Customer"].Rows[0];
            // ChangedBy is read as UTF-16 bytes, the encoding ContextWriter writes; DBNull or any
            // non-byte value prints "nobody".
            string changedBy = row["ChangedBy"] is byte[] bytes ? Encoding.Unicode.GetString(bytes) : "nobody";
            Console.WriteLine("Customer " + id + ": " + row["Name"] + ", changed by " + changedBy);
            foreach (DataRow order in data.Tables["Orders"].Rows)
                Console.WriteLine("  " + order["Line"] + ". " + order["Item"]);
        }
    }
}
