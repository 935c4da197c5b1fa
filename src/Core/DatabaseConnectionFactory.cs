/*
 * Picks the database provider that matches the configured engine name. Exact, case-sensitive
 * matches of SQLSERVER, MYSQL or POSTGRESQL each give a provider that shares the logger, and any
 * other value, including null, gives null.
 */
using System;
        
namespace SyncAzureCloud.Core
{
    class DatabaseConnectionFactory
    {
        public static IDatabaseConnection CreateDatabaseImplementation(String SqlEngine, Logger logger)
        {
                if (SqlEngine == "SQLSERVER")
                {
                    return new SqlConnectionProvider(logger);
                }
                else if (SqlEngine == "MYSQL")
                {
                    return new MySqlConnectionProvider(logger);
                }
                else if (SqlEngine == "POSTGRESQL")
                {
                    return new PostgreSqlConnectionProvider(logger);
                }
                else
                {
                    return null;
                }
            
        }
    }
}
