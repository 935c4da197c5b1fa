/*
 * Implements IDatabaseConnection over System.Data.SqlClient, with the same connection lifecycle
 * and query methods as the PostgreSQL provider. A failure is logged at ERROR together with the
 * query and then rethrown as a bare Exception with no message or inner exception, so the cause can
 * be seen only in the log. The plain query methods log the whole query text, while the
 * parameterized ones cut it to 3000 characters. CloseConnection calls Close without checking for
 * null, and ExecuteNonQueryWithParams logs nothing on success.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace SyncAzureCloud.Core
{
    class SqlConnectionProvider : IDatabaseConnection
    {
        private readonly Logger logger;

        public SqlConnectionProvider(Logger logger)
        {
            this.logger = logger;
        }

        IDbConnection IDatabaseConnection.CreateConnection(string connectionString)
        {
            // The connection is created outside the try so it can be returned after the try
            // completes; only an open connection reaches the return.
            var sqlConnection = new SqlConnection(connectionString);
            try
            {
                sqlConnection.Open();
                logger.log("DEBUG", "SqlConnectionProviderConnection Connection to EA - SQL Server open", 0);
            }
            catch (Exception e)
            {
                logger.log("ERROR", "SqlConnectionProviderConnection-Exception  Can not open connection:" + e, 0);
                throw new Exception();
            }
            return sqlConnection;
        }

        void IDatabaseConnection.CloseConnection(IDbConnection connection)
        {
            try
            {
                // Closing a SqlConnection that is already closed does not throw, but a null
                // connection fails here and is reported as a close error.
                connection.Close();
                logger.log("DEBUG", "SqlConnectionProviderConnection to SQL Server close", 0);
            }
            catch (Exception e)
            {
                logger.log("ERROR", "SqlConnectionProvider-Exception  Can not close connection:" + e, 0);
                throw new Exception();
            }
        }

        void IDatabaseConnection.ExecuteNonQuery(string query, IDbConnection connection)
        {
            // A connection that is not a SqlConnection becomes null here, and ExecuteNonQuery then
            // fails inside the try.
            var sqlconnection = connection as SqlConnection;
            // Disposed on success and on failure.
            using (var sqlCommand = new SqlCommand(query, sqlconnection))
            {
                try
                {
                    sqlCommand.ExecuteNonQuery();
                    logger.log("DEBUG", "SqlConnectionProvider Database update successful", 0);
                }
                catch (Exception e)
                {
                    logger.log("ERROR", "SqlConnectionProvider-Exception  Can not update the database :" + e, 0);
                    logger.log("ERROR", "Query is:" + query, 0);
                    throw new Exception();
                }
            }
        }

        IDataReader IDatabaseConnection.ExecuteQuery(string query, IDbConnection connection)
        {
            var sqlconnection = connection as SqlConnection;
            // The command is left undisposed because the returned reader depends on it; the caller
            // must dispose the reader and keep the connection open while reading.
            var sqlCommand = new SqlCommand(query, sqlconnection);
            // The timeout is given in seconds.
            sqlCommand.CommandTimeout = 60;
            try
            {
                SqlDataReader reader = sqlCommand.ExecuteReader();
                logger.log("DEBUG", "SqlConnectionProvider Query database successful", 0);
                return reader;
            }
            catch (Exception e)
            {
                logger.log("ERROR", "SqlConnectionProvider-Exception Can not execute the query :" + e, 0);
                logger.log("ERROR", "Query is:" + query, 0);
                throw new Exception();
            }
        }

        void IDatabaseConnection.ExecuteNonQueryWithParams(string query, Dictionary<string, object> parameters, IDbConnection connection)
        {
            try
            {
                // The keys must match the placeholders in the query. For example, "UPDATE t SET
                // a=@a" with {"@a": null} runs with a set to NULL.
                using (IDbCommand cmd = connection.CreateCommand())
                {
                     cmd.CommandText = query;

                    foreach (KeyValuePair<string, object> kvp in parameters)
                    {
                        IDbDataParameter p = cmd.CreateParameter();
                        p.ParameterName = kvp.Key;
                        p.Value = kvp.Value ?? DBNull.Value;
                        cmd.Parameters.Add(p);
                    }

                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                logger.log("ERROR", "SqlConnectionProvider-Exception  Can not ExecuteNonQueryWithParans in the database :" + e, 0);
                // Only the first 3000 characters are logged when the query is longer than 3000
                // characters; a query of 3000 characters or fewer is logged whole.
                if (query.Length > 3000)
                    logger.log("ERROR", "Query was truncated in 3000 characteres:" + query.Substring(0, 3000), 0);
                else
                    logger.log("ERROR", "Query is:" + query, 0);
                throw new Exception();
            }
        }

        IDataReader IDatabaseConnection.ExecuteQueryWithParams(string query, Dictionary<string, object> parameters, IDbConnection connection)
        {
            // This method builds a SqlCommand directly, so a connection that is not a
            // SqlConnection leaves the command without a connection and ExecuteReader fails.
            var sqlconnection = connection as SqlConnection;
            var sqlCommand = new SqlCommand(query, sqlconnection);
            sqlCommand.CommandTimeout = 60;
            try
            {
                // Adiciona os parâmetros
                foreach (var param in parameters)
                {
                    var sqlParam = new SqlParameter();
                    sqlParam.ParameterName = param.Key;

                    // Converte nulos corretamente
                    sqlParam.Value = param.Value ?? DBNull.Value;

                    sqlCommand.Parameters.Add(sqlParam);
                }

                // The reader is returned open, and the caller must dispose it when finished.
                SqlDataReader reader = sqlCommand.ExecuteReader();
                logger.log("DEBUG", "SqlConnectionProvider Query with parameters successful", 0);
                return reader;
            }
            catch (Exception e)
            {
                // The command is kept only for a reader that was returned.
                sqlCommand.Dispose();
                logger.log("ERROR", "SqlConnectionProvider-Exception Can not execute the parameterized query: " + e, 0);
                if (query.Length > 3000)
                    logger.log("ERROR", "Query was truncated at 3000 characters: " + query.Substring(0, 3000), 0);
                else
                    logger.log("ERROR", "Query is: " + query, 0);
                throw new Exception();
            }
        }



    }
}
