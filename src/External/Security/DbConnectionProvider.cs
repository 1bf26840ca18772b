/*
 * Builds encrypted SQL Server Compact connection strings from a path and a password. From those
 * strings it makes either unopened connections of any DbConnection type or a new database file
 * through an SqlCeEngine type. The PPC2003 variants take the password from the
 * SoftwareLicenseHandler singleton, so the files they open and create share one password. Creating
 * a database reports failure as false and hands the exception message to CSDebug.WriteTrace.
 */
using System;
using System.Data.Common;
using System.Data.SqlServerCe;

namespace MelbeBex.Common.External.Security
{
    /// <summary>
    /// Makes the connections to, and creates, the encrypted SQL Server Compact text databases.
    /// </summary>
    public class DbConnectionProvider
    {
        private static String GetCEConnectionString(String path, String password)
        {
            // The same form that TextDBCreator.UpdateCeDatabase writes.
            return "Data Source=" + path + "; Encrypt = TRUE; Password=" + password;
        }

        /// <summary>
        /// A new connection, not yet opened.
        /// </summary>
        public static T GetCEConnection<T>(String path, String version, String password) where T : DbConnection, new()
        {
            T connection = new T();
            connection.ConnectionString = GetCEConnectionString(path, password);
            return connection;
        }

        public static T GetCEConnectionPPC2003<T>(String path, String version) where T : DbConnection, new()
        {
            return GetCEConnection<T>(path, version, SoftwareLicenseHandler.Instance.DefaultPassWord);
        }

        public static Boolean CreateSqlCEDatabase_PPC2003<T>(String path, String version) where T : SqlCeEngine
        {
            try
            {
                String connectionString = GetCEConnectionString(path, SoftwareLicenseHandler.Instance.DefaultPassWord);
                // Activator is used because a generic constraint cannot require a constructor that
                // takes a string. T needs a public constructor with one string parameter; without
                // one, CreateInstance throws and the method returns false.
                T engine = (T)Activator.CreateInstance(typeof(T), connectionString);
                engine.CreateDatabase();
                return true;
            }
            catch (Exception exc)
            {
                CSDebug.WriteTrace(exc.Message);
                return false;
            }
        }
    }
}
