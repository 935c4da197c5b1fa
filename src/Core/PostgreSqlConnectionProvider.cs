/*
 * Wraps Npgsql behind IDatabaseConnection to open and close PostgreSQL connections and to run
 * plain or parameterized SQL on a connection the caller passes in. Callers first get an open
 * connection from CreateConnection, then pass it to the execute methods, and finally hand it to
 * CloseConnection. Each success is logged at DEBUG. Each failure is logged at ERROR with the full
 * exception text, the query methods also log the query through LogTruncatedQuery, and the error is
 * rethrown as a new Exception that keeps the original as InnerException. Readers returned by the
 * query methods stay open and must be disposed by the caller.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;

namespace SyncAzureCloud.Core
{
    internal class PostgreSqlConnectionProvider : IDatabaseConnection
    {
        private readonly Logger logger;

        public PostgreSqlConnectionProvider(Logger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// The methods are explicit interface implementations, so they can only be called through
        /// an IDatabaseConnection reference, not through the class type.
        /// </summary>
        IDbConnection IDatabaseConnection.CreateConnection(string connectionString)
        {
            try
            {
                var connection = new NpgsqlConnection(connectionString);
                // The connection is opened before it is returned, so callers receive one that is
                // ready to run commands.
                connection.Open();
                logger.log("DEBUG", "PostgreSqlConnectionProvider Connection to EA - PostgreSQL open", 0);
                return connection;
            }
            catch (Exception e)
            {
                logger.log("ERROR", "PostgreSqlConnectionProvider-Exception Can not open connection:" + e, 0);
                throw new Exception("Error opening PostgreSQL connection", e);
            }
        }

        void IDatabaseConnection.CloseConnection(IDbConnection connection)
        {
            try
            {
                // A null or already closed connection is skipped, so calling this twice does not
                // throw.
                if (connection != null && connection.State != ConnectionState.Closed)
                {
                    connection.Close();
                    logger.log("DEBUG", "PostgreSqlConnectionProvider to PostgreSQL close", 0);
                }
            }
            catch (Exception e)
            {
                logger.log("ERROR", "PostgreSqlConnectionProvider-Exception Can not close connection:" + e, 0);
                throw new Exception("Error closing PostgreSQL connection", e);
            }
        }

        IDataReader IDatabaseConnection.ExecuteQuery(string query, IDbConnection connection)
        {
            // If the connection is not an NpgsqlConnection, the cast yields null and the command
            // has no connection, so execution fails inside the try and is reported like any other
            // failure.
            var pgsqlConnection = connection as NpgsqlConnection;
            var npgsqlCommand = new NpgsqlCommand(query, pgsqlConnection);
            
            // CommandTimeout is in seconds, so a query running longer than a minute fails with a
            // timeout.
            npgsqlCommand.CommandTimeout = 60;
            try
            {
                // The command is not disposed because the returned reader is still reading through
                // it; the connection must also stay open until the reader is consumed.
                NpgsqlDataReader reader = npgsqlCommand.ExecuteReader();
                logger.log("DEBUG", "PostgreSqlConnectionProvider Query database successful", 0);
                return reader;
            }
            catch (Exception e)
            {
                logger.log("ERROR", "PostgreSqlConnectionProvider-Exception Can not execute the query :" + e, 0);
                LogTruncatedQuery(query);
                throw new Exception("Error executing PostgreSQL query", e);
            }
        }

        void IDatabaseConnection.ExecuteNonQuery(string query, IDbConnection connection)
        {
            var pgsqlConnection = connection as NpgsqlConnection;
            // The using block disposes the command both on success and after the rethrow.
            using (var npgsqlCommand = new NpgsqlCommand(query, pgsqlConnection))
            {
                try
                {
                    npgsqlCommand.ExecuteNonQuery();
                    logger.log("DEBUG", "PostgreSqlConnectionProvider Database update successful", 0);
                }
                catch (Exception e)
                {
                    logger.log("ERROR", "PostgreSqlConnectionProvider-Exception Can not ExecuteNonQuery in the database :" + e, 0);
                    LogTruncatedQuery(query);
                    throw new Exception("Error in PostgreSQL NonQuery", e);
                }
            }
        }

        void IDatabaseConnection.ExecuteNonQueryWithParams(string query, Dictionary<string, object> parameters, IDbConnection connection)
        {
            try
            {
                // The command is built through the provider-neutral IDbCommand interface, so the
                // dictionary keys must match the parameter placeholders written in the query text.
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = query;

                    // An empty dictionary runs the query with no parameters; a null dictionary
                    // throws inside the try and is reported as a failed NonQuery.
                    foreach (var kvp in parameters)
                    {
                        var p = cmd.CreateParameter();
                        p.ParameterName = kvp.Key;
                        // A null value is sent as SQL NULL; for example, the entry {"name": null}
                        // binds NULL to the name parameter.
                        p.Value = kvp.Value ?? DBNull.Value;
                        cmd.Parameters.Add(p);
                    }

                    cmd.ExecuteNonQuery();
                    logger.log("DEBUG", "PostgreSqlConnectionProvider ExecuteNonQueryWithParams successful", 0);
                }
            }
            catch (Exception e)
            {
                logger.log("ERROR", "PostgreSqlConnectionProvider-Exception Can not ExecuteNonQueryWithParams :" + e, 0);
                LogTruncatedQuery(query);
                throw new Exception("Error in PostgreSQL parameterized NonQuery", e);
            }
        }

        /// <summary>
        /// The command is left undisposed on success because the returned reader depends on it, and
        /// disposed on failure. The caller must dispose the reader.
        /// </summary>
        IDataReader IDatabaseConnection.ExecuteQueryWithParams(string query, Dictionary<string, object> parameters, IDbConnection connection)
        {
            // The command is declared outside the try so the catch can dispose it; it is still
            // null if CreateCommand itself failed, hence the null-conditional Dispose.
            IDbCommand cmd = null;
            try
            {
                cmd = connection.CreateCommand();
                cmd.CommandText = query;
                cmd.CommandTimeout = 60;

                foreach (var kvp in parameters)
                {
                    var p = cmd.CreateParameter();
                    p.ParameterName = kvp.Key;
                    p.Value = kvp.Value ?? DBNull.Value;
                    cmd.Parameters.Add(p);
                }

                IDataReader reader = cmd.ExecuteReader();
                logger.log("DEBUG", "PostgreSqlConnectionProvider Query with parameters successful", 0);
                return reader;
            }
            catch (Exception e)
            {
                cmd?.Dispose();
                logger.log("ERROR", "PostgreSqlConnectionProvider-Exception Can not execute parameterized query: " + e, 0);
                LogTruncatedQuery(query);
                throw new Exception("Error in PostgreSQL parameterized Query", e);
            }
        }

        private void LogTruncatedQuery(string query)
        {
            // Only the first 3000 characters are logged. A 5000-character query logs characters 0
            // to 2999, while a query of exactly 3000 characters is logged whole by the else
            // branch.
            if (query.Length > 3000)
                logger.log("ERROR", "Query was truncated in 3000 characters:" + query.Substring(0, 3000), 0);
            else
                logger.log("ERROR", "Query is:" + query, 0);
        }
    }
}
