/*
 * Declares a database access contract: opening and closing an IDbConnection, and running queries
 * or commands on a caller-supplied connection, optionally with parameters keyed by name.
 */
using System.Collections.Generic;
using System.Data;

namespace SyncAzureCloud.Core
{
    interface IDatabaseConnection
    {
        IDbConnection CreateConnection(string ConnectionString);
        void CloseConnection(IDbConnection connection);
        /// <summary>
        /// An ADO.NET data reader reads through its connection, so that connection must stay open
        /// until the reader is finished.
        /// </summary>
        IDataReader ExecuteQuery(string query, IDbConnection connection);
        void ExecuteNonQuery(string query, IDbConnection connection);
        void ExecuteNonQueryWithParams(string query, Dictionary<string, object> parameters, IDbConnection connection);
        IDataReader ExecuteQueryWithParams(string query, Dictionary<string, object> parameters, IDbConnection connection);
    }
}
