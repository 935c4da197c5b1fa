/*
 * Wraps one provider chosen from the configured engine and forwards each call to it, reordering
 * the arguments to the provider's query-first signature. The manager holds no connection itself.
 * Callers open a connection, pass it to each query call, and close it through the same manager.
 */
using System.Data;
using System.Collections.Generic;

namespace SyncAzureCloud.Core
{
    class DatabaseManager
    {
        IDatabaseConnection connImpl;

        public DatabaseManager(ConfigManager cm)
        {
            // An unrecognised DB_SQL_ENGINE leaves connImpl null. The constructor still succeeds,
            // and the first method call throws NullReferenceException.
            connImpl = DatabaseConnectionFactory.CreateDatabaseImplementation(cm.DB_SQL_ENGINE, cm.logger);
        }

        public IDbConnection GetDatabaseConnection(string connectionString)
        {
            return connImpl.CreateConnection(connectionString);
        }

        public void CloseConnection(IDbConnection connection)
        {
            connImpl.CloseConnection(connection);
        }

        public IDataReader ExecuteQuery(IDbConnection connection, string sql)
        {
            return connImpl.ExecuteQuery(sql, connection);
        }

        public void ExecuteNonQuery(IDbConnection connection, string sql)
        {
            connImpl.ExecuteNonQuery(sql, connection);
        }

        public void ExecuteNonQueryWithParams(IDbConnection connection, string sql, Dictionary<string, object> parameters)
        {
            connImpl.ExecuteNonQueryWithParams(sql, parameters, connection);
        }

        public IDataReader ExecuteQueryWithParams(IDbConnection connection, string sql, Dictionary<string, object> parameters)
        {
           return connImpl.ExecuteQueryWithParams(sql, parameters, connection);
        }
    }
}
