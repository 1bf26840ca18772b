/*
 * Describes the available text languages and builds SQL Server Compact databases that hold
 * numbered text strings. A Language joins a code to two locations: a source file basepath\code.sdf
 * that can be copied, and a target pathToSDFs\code.sdf whose existence marks the language as
 * installed. InstallLanguage copies the source over the target. TextDBCreator creates a new
 * database through DbConnectionProvider, adds a Texts table keyed by ID and an Information table
 * that records the time, the user and the release, then loads the dictionary through SQL INSERTs
 * or a TableDirect result set. UpdateCeDatabase adds an Information row and updates or inserts
 * texts in an existing encrypted database, and GetLastGenerationDate reads back the newest
 * Information timestamp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using System.Drawing.Imaging;
using System.Drawing;
using System.Data;
using System.Data.SqlServerCe;

using MelbeBex.Common.External.Security;

namespace MelbeBex.Common.External.Text
{
    public class Language : IComparable
    {

        public static String SourceFileExtension = ".sdf";

        public static String DefaultLanguage = "ENG";

        private String code;
        private String displayed;
        private String serialHelpPath;
        private String sourcePath;
        private String pathToSDFs;
        private Int32 id;
        private Image flag;

        public Language(String code, Int32 id, String display, String serialHelpPath, String basepath, String pathToSDFs)
        {
            this.code = code;
            this.id = id;
            displayed = display;
            this.serialHelpPath = serialHelpPath;
            // The source path is fixed at construction, so code "DEU" gives basepath\DEU.sdf.
            sourcePath = Path.Combine(basepath, code + SourceFileExtension);
            this.pathToSDFs = pathToSDFs;
        }

        public override string ToString()
        {
            return displayed;
        }

        public Boolean Installed
        {
            get
            {
                // The path is rebuilt and the file checked on every access, so the result reflects
                // the disk at that moment.
                String datafilepath = Path.Combine(pathToSDFs, code + SourceFileExtension);

                return File.Exists(datafilepath);
            }
        }

        public Boolean Installable
        {
            get
            {
                return File.Exists(sourcePath);
            }
        }

        public String Code
        {
            get
            {
                return code;
            }
        }

        public Int32 LanguageId
        {
            get
            {
                return id;
            }
        }

        public Image Flag
        {
            get
            {
                return flag;
            }
            set
            {
                flag = value;
            }
        }

        /// <summary>
        /// Languages sort by their displayed text, not by code. An argument that is not a Language
        /// compares as null, and any string orders after null.
        /// </summary>
        public int CompareTo(Object obj)
        {
            Language other = (obj as Language);
            return displayed.CompareTo(other == null ? null : other.ToString());
        }

        public void InstallLanguage()
        {
            // The copy overwrites any installed copy, so reinstalling a language replaces its
            // file.
            File.Copy(sourcePath, Path.Combine(pathToSDFs, code + SourceFileExtension), overwrite: true);
        }
    }

    
    /// <summary>
    /// Save all dictionary to one db
    /// </summary>
    public class TextDBCreator
    {

        public static void CreateCeDatabase(String outpath, String version, Dictionary<Int32, String> values, Boolean tableDirect)
        {
            CreateCeDatabase(outpath, version, values, tableDirect, "");
        }

        public static void CreateCeDatabase(String outpath, String version, Dictionary<Int32, String> values, Boolean tableDirect, String pwd)
        {
            // Any existing file is removed first so that creation always starts from an empty
            // database.
            if (File.Exists(outpath))
                File.Delete(outpath);

            if (!DbConnectionProvider.CreateSqlCEDatabase_PPC2003<SqlCeEngine>(outpath, version))
            {
                throw new Exception("Failed to create text database at " + outpath);
            }
            
            using (SqlCeConnection conn = DbConnectionProvider.GetCEConnectionPPC2003<SqlCeConnection>(outpath, version))
            {
                conn.Open();
                SqlCeCommand cmd = conn.CreateCommand();

                // The check adds one to the longest text, so a 4000-character text gives 4001 and
                // throws. An overlong text therefore fails before any table is created.
                Int32 maxValueLength = values.Max(v => v.Value.Length) + 1;

                if (maxValueLength > 4000)
                    throw new Exception("Texts are too long! ntext column needed");

                // The column size is always 4000, whatever the length of the texts.
                cmd.CommandText = String.Format("CREATE TABLE Texts (ID int PRIMARY KEY, Value nvarchar({0}))", 4000);
                cmd.ExecuteNonQuery();

                cmd.CommandText = "CREATE TABLE Information (Generated datetime, CreatedBy nvarchar(100), Release nvarchar(10))";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "INSERT INTO Information (Generated, CreatedBy, Release) VALUES (@dt, @cb, @rel)";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("dt", DateTime.Now);
                cmd.Parameters.AddWithValue("cb", Environment.UserName);
                cmd.Parameters.AddWithValue("rel", version);
                cmd.ExecuteNonQuery();

                // The tableDirect flag chooses between a bulk result-set insert and one INSERT
                // command per text.
                if (tableDirect)
                    InsertValuesIntoDatabaseUsingTableDirect(conn, values);
                else
                    InsertValuesIntoDatabase(conn, values, false);
            }
        }

        public static void UpdateCeDatabase(String outpath, String password, String version, Dictionary<Int32, String> values)
        {
            // This connects directly with encryption and the given password, not through
            // DbConnectionProvider, and expects both tables to exist already.
            using (SqlCeConnection conn = new SqlCeConnection("Data Source=" + outpath + "; Encrypt = TRUE; Password=" + password))
            {
                conn.Open();
                SqlCeCommand cmd = conn.CreateCommand();

                cmd.CommandText = "INSERT INTO Information (Generated, CreatedBy, Release) VALUES (@dt, @cb, @rel)";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("dt", DateTime.Now);
                cmd.Parameters.AddWithValue("cb", Environment.UserName);
                cmd.Parameters.AddWithValue("rel", version);
                cmd.ExecuteNonQuery();

                InsertValuesIntoDatabase(conn, values, true);
            }
        }

        /// <summary>
        /// When inUpdate is set, a SELECT for each key decides between UPDATE and INSERT. Otherwise
        /// every pair is inserted, which relies on the Texts table holding none of these IDs.
        /// Values lose trailing whitespace on both paths.
        /// </summary>
        private static void InsertValuesIntoDatabase(SqlCeConnection anOpenConnection, Dictionary<Int32, String> values, Boolean inUpdate)
        {
            using (SqlCeCommand cmd = anOpenConnection.CreateCommand())
            {
                // Texts
                foreach (KeyValuePair<Int32, String> kvp in values)
                {
                    if (inUpdate)
                    {
                        cmd.CommandText = "SELECT ID FROM Texts WHERE ID = @i";
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("i", kvp.Key);
                        using (SqlCeDataReader rdr = cmd.ExecuteReader())
                        {
                            if (rdr.Read())
                            {
                                using (SqlCeCommand cmdUp = anOpenConnection.CreateCommand())
                                {
                                    cmdUp.CommandText = "UPDATE Texts SET Value = @v WHERE ID = @i";
                                    cmdUp.Parameters.Clear();
                                    cmdUp.Parameters.AddWithValue("i", kvp.Key);
                                    cmdUp.Parameters.AddWithValue("v", kvp.Value.TrimEnd());
                                    cmdUp.ExecuteNonQuery();
                                }

                                // Skips the INSERT below because the row has already been updated.
                                continue;
                            }
                        }
                    }

                    // The shared command is reused here only after the reader above has been
                    // disposed.
                    cmd.CommandText = "INSERT INTO Texts (ID, Value) VALUES (@i, @v)";
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("i", kvp.Key);
                    cmd.Parameters.AddWithValue("v", kvp.Value.TrimEnd());
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public static void InsertValuesIntoDatabaseUsingTableDirect(SqlCeConnection anOpenConnection, Dictionary<Int32, String> values)
        {
            // Insert the texts
            using (SqlCeCommand cmd = anOpenConnection.CreateCommand())
            {
                // TableDirect opens the Texts table itself as an updatable result set instead of
                // running SQL.
                cmd.CommandText = "Texts";
                cmd.CommandType = CommandType.TableDirect;

                using (SqlCeResultSet resultSet = cmd.ExecuteResultSet(ResultSetOptions.Updatable))
                {
                    // One record is reused for all rows. Ordinal 0 is ID and ordinal 1 is Value,
                    // matching the column order in CREATE TABLE. Unlike the SQL path, values are
                    // not trimmed here.
                    SqlCeUpdatableRecord record = resultSet.CreateRecord();

                    foreach (KeyValuePair<Int32, String> kvp in values)
                    {
                        record.SetInt32(0, kvp.Key);
                        record.SetString(1, kvp.Value);

                        // A row whose insert throws is written to the console, and the loop goes
                        // on with the remaining texts.
                        try { resultSet.Insert(record); } catch (Exception ex) { Console.WriteLine(ex.Message); }
                    }

                    resultSet.Close();
                }
            }
        }

        /// <summary>
        /// Returns the day of the latest Generated value, with the time set to midnight. If
        /// anything throws, the fixed fallback value below is returned. On an empty Information
        /// table, MAX returns a single NULL row, and GetDateTime throws on it, which also ends at
        /// the fallback.
        /// </summary>
        public static DateTime GetLastGenerationDate(String connectionString)
        {
            try
            {
                using (SqlCeConnection conn = new SqlCeConnection(connectionString))
                {
                    conn.Open();
                    SqlCeCommand cmd = conn.CreateCommand();
                    cmd.CommandText = "SELECT MAX(Generated) FROM Information";

                    using (SqlCeDataReader rdr = cmd.ExecuteReader())
                    {
                        if (rdr.Read())
                        {
                            DateTime dt = rdr.GetDateTime(0);

                            // The time of day is dropped, so a row written at 14:30 returns 00:00
                            // of the same day.
                            return new DateTime(dt.Year, dt.Month, dt.Day);
                        }
                    }
                }
            }
            catch
            { }

            return new DateTime(1980, 1, 1);
        }
    }
}
