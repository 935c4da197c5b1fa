/*
 * Implements the database interface for MySQL through explicit interface members, which are
 * reachable only through an IDatabaseConnection reference such as the one DatabaseManager holds.
 * Every method logs the underlying error and then throws a new Exception with no message or inner
 * exception, so the cause is found only in the log. The query methods return an open reader that
 * the caller has to read and close.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;

namespace SyncAzureCloud.Core
{
    class MySqlConnectionProvider : IDatabaseConnection
    {
        private Logger logger;
        public MySqlConnectionProvider(Logger logger)
        {
            this.logger = logger;
        }

        IDbConnection IDatabaseConnection.CreateConnection(string connectionString)
        {
            try
            {
                // The connection is opened before it is returned, so the caller gets a live
                // connection and must later pass it to CloseConnection.
                MySqlConnection connection = new MySqlConnection(connectionString);
                connection.Open();
                logger.log("DEBUG", "MySqlConnectionProvider Connection to EA - SQL Server open");
                return connection;

            } catch (Exception e) {
                logger.log("ERROR", "MySqlConnectionProvider-Exception  Can not open connection:" + e);
                throw new System.Exception();
            }  
        }

        void IDatabaseConnection.CloseConnection(IDbConnection connection)
        {
            try
            {
                connection.Close();
                logger.log("DEBUG", "MySqlConnectionProvider to SQL Server close");
            }
            catch (Exception e)
            {
                logger.log("ERROR", "MySqlConnectionProvider-Exception  Can not close connection:" + e);
                throw new System.Exception();
            }
        }

        void IDatabaseConnection.ExecuteNonQuery(string query, IDbConnection connection)
        {
            // The as cast yields null, rather than throwing here, for a connection that is not a
            // MySqlConnection.
            MySqlConnection mySqlConnection = connection as MySqlConnection;
            // Disposed on success and on failure.
            using (MySqlCommand mySqlCommand = new MySqlCommand(query, mySqlConnection))
            {
                try
                {
                    mySqlCommand.ExecuteNonQuery();
                    logger.log("DEBUG", "MySqlConnectionProvider Database update successful");

                }
                catch (Exception e)
                {
                    logger.log("ERROR", "MySqlConnectionProvider-Exception  Can not update the database :" + e);
                    logger.log("ERROR", "Query is:" + query);

                    throw new System.Exception();

                }
            }
        }

        IDataReader IDatabaseConnection.ExecuteQuery(string query, IDbConnection connection)
        {
            var mySqlConnection = connection as MySqlConnection;

            var mySqlCommand = new MySqlCommand(query, mySqlConnection);
            mySqlCommand.CommandTimeout = 60; //If the execution of the query executes a long time, it is better to stop instead of 30 seconds (default)
            try
            {
                // The reader stays open on the connection after it is returned, and the caller
                // reads and closes it.
                IDataReader mySqlDataReader = mySqlCommand.ExecuteReader();

                logger.log("DEBUG", "MySqlConnectionProvider Query database successful");

                return mySqlDataReader;
            }
            catch (Exception e)
            {
                logger.log("ERROR", "MySqlConnectionProvider-Exception Can not execute the query :" + e);
                logger.log("ERROR", "Query is:" + query);
                throw new System.Exception();
            }


        }

        /// <summary>
        /// Parameters are added under their dictionary keys exactly as given, so each key must
        /// match a placeholder in the query text. An empty dictionary runs the statement with no
        /// parameters.
        /// </summary>
        void IDatabaseConnection.ExecuteNonQueryWithParams(string query, Dictionary<string, object> parameters, IDbConnection connection)
        {
            try
            {
                using (IDbCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = query;

                    foreach (var param in parameters)
                    {
                        IDbDataParameter dbParam = cmd.CreateParameter();
                        dbParam.ParameterName = param.Key;
                        // The value is set as given here, whereas ExecuteQueryWithParams maps a
                        // null value to DBNull.Value.
                        dbParam.Value = param.Value;
                        cmd.Parameters.Add(dbParam);
                    }

                    cmd.ExecuteNonQuery();
                }

            }
            catch (Exception e)
            {
                logger.log("ERROR", "SqlConnectionProvider-Exception  Can not ExecuteNonQueryWithParans in the database :" + e);
                // Long statements are cut to their first 3000 characters in the log. For example,
                // a 4500-character query logs only characters 0 to 2999.
                if (query.Length > 3000)
                {
                    logger.log("ERROR", "Query was truncated in 3000 characteres:" + query.Substring(0, 3000));
                }
                else
                {
                    logger.log("ERROR", "Query is:" + query);
                }

                throw new System.Exception();

            }
        }

        IDataReader IDatabaseConnection.ExecuteQueryWithParams(string query, Dictionary<string, object> parameters, IDbConnection connection)
        {
            try
            {
                using (IDbCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.CommandTimeout = 60; //If the execution of the query executes a long time, it is better to stop instead of 30 seconds (default)

                    foreach (var param in parameters)
                    {
                        IDbDataParameter dbParam = cmd.CreateParameter();
                        dbParam.ParameterName = param.Key;
                        // A null value is sent as DBNull.Value, so it reaches the database as SQL
                        // NULL.
                        dbParam.Value = param.Value ?? DBNull.Value;
                        cmd.Parameters.Add(dbParam);
                    }

                    // The reader is handed to the caller while it is still open on the connection.
                    IDataReader mySqlDataReader = cmd.ExecuteReader();
                    logger.log("DEBUG", "MySqlConnectionProvider Query with parameters successful");
                    return mySqlDataReader;
                }
            }
            catch (Exception e)
            {
                logger.log("ERROR", "MySqlConnectionProvider-Exception Can not execute the parameterized query: " + e);
                if (query.Length > 3000)
                {
                    logger.log("ERROR", "Query was truncated at 3000 characters: " + query.Substring(0, 3000));
                }
                else
                {
                    logger.log("ERROR", "Query is: " + query);
                }
                throw new Exception();
            }
        }
    }
}
