/*
 * Stores the current user's name, as UTF-16 bytes, in the SQL session's CONTEXT_INFO, opening the
 * connection first if needed. ClearContext empties it again and closes the connection, but only
 * when the connection is still open. The name comes from Thread.CurrentPrincipal's identity, or
 * from Environment.UserName when there is no principal or its name is empty.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace MinoTia.Security.Authorization.ContextWriter
{
    // writes the current user's name into the SQL session (CONTEXT_INFO) that the next Fill or Update runs on
    public class ContextWriter
    {
        public static void WriteContext(SqlConnection connection)
        {
            if (connection.State != ConnectionState.Open)
                connection.Open();

            IPrincipal _principal = Thread.CurrentPrincipal;
            string _userName = (_principal != null && !String.IsNullOrEmpty(_principal.Identity.Name)) ? _principal.Identity.Name : Environment.UserName;

            using (SqlCommand command = new SqlCommand("SET CONTEXT_INFO @context", connection))
            {
                // CONTEXT_INFO holds at most 128 bytes, which is 64 UTF-16 code units; "tester",
                // for example, is 12 bytes.
                command.Parameters.Add("@context", SqlDbType.VarBinary, 128).Value = Encoding.Unicode.GetBytes(_userName);
                command.ExecuteNonQuery();
            }
        }

        public static void ClearContext(SqlConnection connection)
        {
            // A closed connection is left as it is; it has no session context to clear.
            if (connection.State != ConnectionState.Open)
                return;

            // The empty binary literal 0x resets the session's context before the connection is
            // closed.
            using (SqlCommand command = new SqlCommand("SET CONTEXT_INFO 0x", connection))
                command.ExecuteNonQuery();
            connection.Close();
        }
    }
}
