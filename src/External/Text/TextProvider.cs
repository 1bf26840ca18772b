/*
 * Serves text strings by integer id through one lazily created shared instance. The texts come
 * from two local SQL Server Compact files (a main file and an ENG file) or from a central SQL
 * Server database. SetupCompactEdition checks the version and opens both files, keeping one
 * reusable command per file that every local query rewrites while holding dbLock. GetText checks
 * an in-memory override dictionary first, then the central database when UseCentralTextDB is set,
 * otherwise the main file, then the ENG file, then the caller's alternate text. The bulk methods
 * return whole id-to-text dictionaries, and a DNS lookup of the server host tells an unreachable
 * server apart from other central failures.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Data.Common;

using System.Threading;
using System.Net;
using System.Data;
using System.Data.SqlServerCe;
using System.Data.SqlClient;
using MelbeBex.Common.External.Security;

namespace MelbeBex.Common.External.Text
{
    /// <summary>
    /// Owns up to two local connections, each with a command, plus one long-lived central
    /// connection; Dispose closes all of them.
    /// </summary>
    public class TextProvider : IDisposable
    {
        /// <summary>
        /// Built on the first GetInstance call; the private constructor stops any other code from
        /// creating one.
        /// </summary>
        private static TextProvider instance = null;
        /// <summary>
        /// Guards creation so that concurrent first callers all receive the same object.
        /// </summary>
        private static readonly object instanceLock = new object();

        /// <summary>
        /// Holds the version passed to the most recent SetupCompactEdition call that got past its
        /// checks.
        /// </summary>
        private string version = string.Empty;
        /// <summary>
        /// Opened by ConnectToCentralTextDB or by the dated GetAllTextsFromTheEntireDatabase
        /// overload; GetTextFromCentralTextDB runs its queries on it.
        /// </summary>
        private SqlConnection centralTextConnection = null;
        private DbConnection localTextConnection = null;
        /// <summary>
        /// Reused for every main-file query, with its text and parameters rewritten each time, so
        /// every use must hold dbLock.
        /// </summary>
        private DbCommand localTextCommand = null;
        private DbConnection localTextConnectionENG = null;
        /// <summary>
        /// The ENG file's command, reused under dbLock in the same way as the main one.
        /// </summary>
        private DbCommand localTextCommandENG = null;

        /// <summary>
        /// The environment variable TEXTMANAGER_CONNECTIONSTRING when it is set, else the central server.
        /// </summary>
        private static string centralDatabaseConnectionString
        {
            get
            {
                // The ?? falls back to the built-in server only when the variable is absent and
                // the call returns null.
                return Environment.GetEnvironmentVariable("TEXTMANAGER_CONNECTIONSTRING")
                    ?? "Data Source=dbserver.example\\LABSQLSERVER;Initial Catalog=TextManager;Integrated Security=false;User ID=TextManager;Password=<password>;Connect Timeout=30;";
            }
        }

        /// <summary>
        /// Serializes all use of the two shared local commands, so one query's reader is finished
        /// before the command is rewritten.
        /// </summary>
        private object dbLock = "dbLock";

        public bool UseCentralTextDB
        {
            get { return useCentralTextDB; }
            set
            {
                // The bool returned by ConnectToCentralTextDB is not checked, so the flag becomes
                // true even when opening failed; later central lookups then take
                // GetTextFromCentralTextDB's catch path.
                if (value)
                {
                    ConnectToCentralTextDB();
                }
                else
                {
                    if (centralTextConnection != null)
                    {
                        // If Close throws, the failure is only traced, the field keeps the old
                        // connection, and the flag is still cleared below.
                        try
                        {
                            centralTextConnection.Close();
                            centralTextConnection = null;
                        }
                        catch
                        {
                            CSDebug.WriteTrace("Failed to close down centralTextConnection");
                        }
                    }
                }
                useCentralTextDB = value;
            }
        }

        /// <summary>
        /// The language GetText passes to central lookups; GetTextENG ignores it and always asks
        /// for 4.
        /// </summary>
        public int LanguageIdInCentralTextDB
        {
            get { return languageInCentralTextDB; }
            set { languageInCentralTextDB = value; }
        }
        /// <summary>
        /// Defaults to 4, the same id that GetTextENG requests centrally and that the local bulk
        /// loader maps to the ENG file.
        /// </summary>
        private int languageInCentralTextDB = 4;
        private bool useCentralTextDB = false;

        /// <summary>
        /// True only after both local files opened in the last SetupCompactEdition call.
        /// </summary>
        public bool HasBeenInitializedWithCEDatabase { get; private set; }

        private bool logNotFoundTexts = false;
        private string pathToLogFile = string.Empty;
        /**
         * Whenever requested texts cannot be found, this method will add them to the path location specified.
         **/
        public void EnableLoggingOfNotFoundTexts(bool doEnable, string pathToLogFile)
        {
            // Only the local path of GetText(int, string) consults this flag; central lookups
            // never log.
            logNotFoundTexts = doEnable;
            this.pathToLogFile = pathToLogFile;

            // Runs even when doEnable is false, creating an empty file so that later AppendText
            // calls have one; the writer CreateText returns is disposed at once.
            if (!File.Exists(pathToLogFile))
                File.CreateText(pathToLogFile).Dispose();
        }
        public static TextProvider GetInstance()
        {
            // Takes the lock on every call, not only on the first, so the null check and the
            // assignment can never interleave between threads.
            lock (instanceLock)
                if (instance == null)
                    instance = new TextProvider();
            return instance;
        }

        public static TextProvider Instance
        {
            get
            {
                // Same object as GetInstance returns.
                return GetInstance();
            }
        }

        /// <summary>
        /// Stored by reference in LoadExtraTexts, so later changes the caller makes to that
        /// dictionary show up in lookups.
        /// </summary>
        private Dictionary<int, string> additionalTexts = null;

        private TextProvider()
        {
            HasBeenInitializedWithCEDatabase = false;
        }

        private bool ConnectToCentralTextDB()
        {
            try
            {
                // A connection in any state other than Closed, such as Broken, is kept as it is
                // and true is still returned.
                if (centralTextConnection == null || centralTextConnection.State == ConnectionState.Closed)
                {
                    centralTextConnection = new SqlConnection(centralDatabaseConnectionString);
                    centralTextConnection.Open();
                }
                return true;
            }
            catch
            {
                // Any failure while creating or opening is swallowed and reported only as false.
                return false;
            }
        }
        
        /**
         * If your assembly is not configured to allow this version, this method will fail.
         * */
        public bool AllowsVersion(string version)
        {
            return PasswordProvider.SupportsVersion(version);
        }

        /**
         * Inits this class and connects to the databases.
         * If your assembly cannot connect to the database, this method will fail.
         * */
        public bool SetupCompactEdition(string version, string fullPathToSDF, string fullPathToSDF_ENG)
        {
            // All three checks run before anything is disconnected, so a bad version or a missing
            // file throws and leaves the current connections open.
            if (!AllowsVersion(version))
                throw new NotSupportedException("Version " + version + " not allowed");
            if (!File.Exists(fullPathToSDF))
                throw new FileNotFoundException(fullPathToSDF + " not found");
            if (!File.Exists(fullPathToSDF_ENG))
                throw new FileNotFoundException(fullPathToSDF_ENG + " not found");
            
            // Calling setup again closes the previous pair of files before opening the new ones.
            if (HasBeenInitializedWithCEDatabase)
            {
                DisconnectTextSDF();
                DisconnectTextSDFENG();
                HasBeenInitializedWithCEDatabase = false;
            }
            this.version = version;
            try
            {
                SoftwareLicenseHandler slh = SoftwareLicenseHandler.Instance;

                // Both files are opened with the same version and the license handler's default
                // password.
                localTextConnection = DbConnectionProvider.GetCEConnection<SqlCeConnection>(fullPathToSDF, version, slh.DefaultPassWord);
                localTextConnection.Open();
                localTextCommand = localTextConnection.CreateCommand();

                localTextConnectionENG = DbConnectionProvider.GetCEConnection<SqlCeConnection>(fullPathToSDF_ENG, version, slh.DefaultPassWord);
                localTextConnectionENG.Open();
                localTextCommandENG = localTextConnectionENG.CreateCommand();
                slh = null;
            }
            catch (Exception exc)
            {
                // On failure the message is traced, both files are disconnected, false is
                // returned, and HasBeenInitializedWithCEDatabase stays false.
                CSDebug.WriteTrace(exc.Message);
                // Error while connecting to the version specified. Whatever did open is closed again.
                DisconnectTextSDF();
                DisconnectTextSDFENG();
                return false;
            }
            HasBeenInitializedWithCEDatabase = true;

            return true; 
        }

        public string GetText(string id)
        {
            int i;
            // A non-numeric id is returned unchanged: "Save" gives "Save", while "12" looks up
            // text 12.
            if (!int.TryParse(id, out i))
                return id;
            else
                return GetText(i);
        }


        /// <summary>
        /// Sends back empty string if any errors ocurr.
        /// </summary>
        public string GetText(int id)
        {
            // Passes "" as the alternate text, so a missing text comes back as an empty string.
            return GetText(id, "");
        }

        public string GetText(string id, string altText)
        {
            // Uses int.Parse, so a non-numeric id throws FormatException here instead of being
            // echoed back as in GetText(string).
            return GetText(int.Parse(id), altText);
        }


        public string GetText(int id, string altText)
        {
            // Extra texts take precedence over every database, the central one included.
            if (additionalTexts != null)
                if (additionalTexts.ContainsKey(id))
                    return additionalTexts[id];
            
            if (UseCentralTextDB)
            {
                // The central path applies altText only through GetTextFromCentralTextDB and never
                // writes to the not-found log.
                return GetTextFromCentralTextDB(id, altText, languageInCentralTextDB);
            }
            else
            {
                lock (dbLock)
                {
                    try
                    {
                        // Before SetupCompactEdition this branch goes straight to the ENG lookup,
                        // and altText is not applied: GetText(12, "x") then returns whatever
                        // GetTextENG returns, "" when no ENG file is open.
                        if (localTextCommand == null)
                            return GetTextENG(id);

                        
                        string resultText = string.Empty;
                        localTextCommand.CommandText = "SELECT Value FROM Texts WHERE ID=@id";
                        localTextCommand.Parameters.Clear();
                        localTextCommand.Parameters.Add(new SqlCeParameter("id", id.ToString()));
                        
                        bool mainTextFound = true;
                        // The reader is disposed before GetTextENG runs; that call takes dbLock
                        // again on the same thread, which lock allows.
                        using (DbDataReader textReader = localTextCommand.ExecuteReader())
                            if (textReader.Read())
                                resultText = textReader.GetString(0);
                            else
                                mainTextFound = false;

                        // A row missing from the main file falls back to the ENG file.
                        if (!mainTextFound)
                            resultText = GetTextENG(id);

                        // A text missing from both files and a text stored as an empty string are
                        // handled alike: for id 12, "12" is appended to the log when logging is
                        // on, and altText is returned.
                        if (resultText.Length == 0)
                        {
                            if (logNotFoundTexts)
                            {
                                // The log file is opened and closed once per miss; an I/O error
                                // here lands in the catch below.
                                FileInfo logFile = new FileInfo(pathToLogFile);
                                using (StreamWriter sw = logFile.AppendText())
                                {
                                    sw.WriteLine(id.ToString());
                                    sw.Flush();
                                }
                            }
                            resultText = altText;
                        }

                        return resultText;
                    }
                    catch
                    {
                        // Any failure, including one while logging, returns an empty string
                        // instead of altText.
                        return "";
                    }
                }
            }
        }


        public string GetTextENG(string id)
        {
            int i;
            // Same rule as GetText(string): non-numeric ids are echoed back unchanged.
            if (!int.TryParse(id, out i))
                return id;
            else
                return GetTextENG(i);

        }


        public string GetTextENG(int id)
        {
            if (UseCentralTextDB)
            {
                // Always asks the central database for language 4, whatever
                // LanguageIdInCentralTextDB holds.
                return GetTextFromCentralTextDB(id, string.Empty, 4);
            }
            else
            {
                lock (dbLock)
                {
                    string resultText = string.Empty;
                    // With no ENG file open, the result is an empty string.
                    if (localTextCommandENG == null)
                        return "";

                    localTextCommandENG.CommandText = "SELECT Value FROM Texts WHERE ID=@id";
                    localTextCommandENG.Parameters.Clear();
                    localTextCommandENG.Parameters.Add(new SqlCeParameter("id", id.ToString()));

                    // A missing row leaves the empty string. There is no try here, so errors reach
                    // the caller, except when GetText called this method and its catch covers
                    // them.
                    using (DbDataReader textReader = localTextCommandENG.ExecuteReader())
                        if (textReader.Read())
                            resultText = textReader.GetString(0);

                    return resultText;
                }
            }
        }

        private string GetTextFromCentralTextDB(int id, string altText, int langid)
        {
            // Starting from altText means that when no row is found, altText is the result.
            string s = altText;
            try
            {

                // Uses whatever centralTextConnection holds; if it is null or unusable, the
                // failure lands in the catch below.
                SqlCommand comm = new SqlCommand("SelectByTextId", centralTextConnection);
                comm.CommandType = CommandType.StoredProcedure;
                comm.Parameters.Add(new SqlParameter("@text_id", id));
                comm.Parameters.Add(new SqlParameter("@language_id", langid));

                using (SqlDataReader dataReader = comm.ExecuteReader())
                    if (dataReader.Read())
                        s = dataReader.GetString(dataReader.GetOrdinal("TextDescription"));
            }
            catch
            {
                // After any failure, a DNS lookup of the server host decides the result: if the
                // lookup fails, the fixed lost-connection message is returned; otherwise altText
                // is returned.
                try
                {
                    Dns.GetHostEntry("textserver.example");
                }
                catch
                {
                    return "CONNECTION TO TEXTSERVER LOST!";
                }
            }
            return s;
        }

        public Dictionary<int, string> GetTextsAndIDs(string searchFor, bool exactSearch)
        {
            // Searches only the main file. Before setup the command is null, so the failure is
            // traced and an empty dictionary is returned.
            Dictionary<int, string> queriedTexts = new Dictionary<int, string>();
            lock (dbLock)
            {
                try
                {
                    localTextCommand.Parameters.Clear();
                    if (exactSearch)
                    {
                        localTextCommand.CommandText = "SELECT * FROM Texts WHERE Value = @search";
                        localTextCommand.Parameters.Add(new SqlCeParameter("search", searchFor));
                    }
                    else
                    {
                        localTextCommand.CommandText = "SELECT * FROM Texts WHERE Value LIKE @search";
                        // A non-exact search wraps the term, so "abc" matches any value containing
                        // abc; any % or _ inside searchFor keeps its LIKE meaning.
                        localTextCommand.Parameters.Add(new SqlCeParameter("search", "%" + searchFor + "%"));
                    }

                    using (var dataReader = localTextCommand.ExecuteReader())
                        while (dataReader.Read())
                        {
                            // Reads the id from column 0 and the text from column 1. A duplicate
                            // id throws inside the try, so the rows read so far are returned.
                            queriedTexts.Add(dataReader.GetInt32(0), dataReader.GetString(1));
                        }
                }
                catch (Exception e)
                {
                    CSDebug.WriteTrace(e.Message);
                }
            }
            return queriedTexts;
        }

        /**
         * Gets all the texts on the specified language, from either the local database or from the central database depending on the parameter.
         **/
        public Dictionary<int, string> GetAllTextsFromTheEntireDatabase(int language_id, bool centralDB, bool includeDevelopmentTexts)
        {
            Dictionary<int, string> texts = new Dictionary<int, string>();
            if (centralDB)
            {
                try
                {
                    // Opens a fresh connection for each call, separate from centralTextConnection,
                    // and closes it on return.
                    using (SqlConnection centralTextConn = new SqlConnection(centralDatabaseConnectionString))
                    {
                        centralTextConn.Open();

                        string command = "PocketPcGetTexts";
                        if (includeDevelopmentTexts)
                            command = "GetTextsOnLanguage_IncludingDevelopmentTexts";

                        using (SqlCommand comm = new SqlCommand(command, centralTextConn))
                        {
                            comm.CommandType = CommandType.StoredProcedure;
                            comm.Parameters.Add(new SqlParameter("@language_id", language_id));
                            using (SqlDataReader dataReader = comm.ExecuteReader())
                                while (dataReader.Read())
                                {
                                    texts.Add(dataReader.GetInt32(0), dataReader.GetString(1));
                                }
                        }

                    }
                }
                catch (Exception)
                {
                    // A failed DNS lookup of the server host replaces the error with a generic
                    // one; otherwise throw; rethrows the original exception with its stack intact.
                    try
                    {
                        Dns.GetHostEntry("dbserver.example");
                    }
                    catch 
                    {
                        throw new Exception("DBSERVER NOT ACCESSABLE!");
                    }
                    throw;
                }
            }
            else
            {
                lock (dbLock)
                {
                    DbCommand activeCommand = localTextCommand;
                    // Locally, language 4 reads the ENG file and every other id reads the main
                    // file; includeDevelopmentTexts has no effect here.
                    if (language_id == 4)
                    {
                        activeCommand = localTextCommandENG;
                    }
                    // Before SetupCompactEdition there is no command, and no texts are returned.
                    if (activeCommand == null)
                        return texts;
                    activeCommand.CommandText = "SELECT * FROM Texts";
                    using (var dataReader = activeCommand.ExecuteReader())
                        while (dataReader.Read())
                        {
                            // A duplicate id throws ArgumentException, which nothing in this
                            // branch catches.
                            texts.Add(dataReader.GetInt32(0), dataReader.GetString(1));
                        }
                }
            }
            return texts;
        }



        /**
         * Gets all the texts on the specified language, from either the local database or from the central database depending on the parameter.
         **/
        public Dictionary<int, string> GetAllTextsFromTheEntireDatabase(int language_id, bool centralDB, bool includeDevelopmentTexts, DateTime afterThisDate)
        {
            Dictionary<int, string> texts = new Dictionary<int, string>();
            if (centralDB)
            {
                try
                {
                    // Opens the shared connection only when the field is null; unlike
                    // ConnectToCentralTextDB, a closed connection is not reopened.
                    // UseCentralTextDB is left unchanged.
                    if (centralTextConnection == null)
                    {
                        centralTextConnection = new SqlConnection(centralDatabaseConnectionString);
                        centralTextConnection.Open();
                    }


                    string command = "GetTextResources";
                    if (includeDevelopmentTexts)
                        command = "GetTextResources_IncludingDevelopmentTexts";

                    using (SqlCommand comm = new SqlCommand(command, centralTextConnection))
                    {
                        comm.CommandType = CommandType.StoredProcedure;
                        comm.Parameters.Add(new SqlParameter("@LanguageId", language_id));

                        
                        // Any date in the year 1980 sends DBNull as the filter, and any other date
                        // is passed on unchanged; for example, 1980-01-01 sends DBNull while
                        // 1981-01-01 is sent as given.
                        if (afterThisDate.Year == 1980)
                            comm.Parameters.Add(new SqlParameter("@dateFilter", DBNull.Value));
                        else
                            comm.Parameters.Add(new SqlParameter("@dateFilter", afterThisDate));

                        using (SqlDataReader dataReader = comm.ExecuteReader())
                            while (dataReader.Read())
                            {
                                texts.Add(dataReader.GetInt32(0), dataReader.GetString(1));
                            }

                    }
                }
                catch (Exception)
                {
                    try
                    {
                        Dns.GetHostEntry("dbserver.example");
                    }
                    catch
                    {
                        throw new Exception("DBSERVER NOT ACCESSABLE!");
                    }
                    throw;
                }
            }
            else
            {
                // The local branch ignores afterThisDate and returns the undated local result.
                CSDebug.WriteTrace("Not a good idea...");
                return GetAllTextsFromTheEntireDatabase(language_id, false, includeDevelopmentTexts);
            }
            return texts;
        }

        /// <summary>
        /// Closes and disposes the main file's command and connection; the fields keep their
        /// references.
        /// </summary>
        public void DisconnectTextSDF()
        {
            if (localTextCommand != null)
            {
                localTextCommand.Dispose();
            }
            if (localTextConnection != null)
            {
                localTextConnection.Close();
                localTextConnection.Dispose();
            }
        }

        public void DisconnectTextSDFENG()
        {
            if (localTextCommandENG != null)
            {
                localTextCommandENG.Dispose();
            }
            if (localTextConnectionENG != null)
            {
                localTextConnectionENG.Close();
                localTextConnectionENG.Dispose();
            }
        }

        /// <summary>
        /// Closes all three connections. The static instance still refers to this object
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            if (localTextCommand != null)
                localTextCommand.Dispose();
            if (localTextConnection != null)
            {
                localTextConnection.Close();
                localTextConnection.Dispose();
            }

            if (localTextCommandENG != null)
                localTextCommandENG.Dispose();
            if (localTextConnectionENG != null)
            {
                localTextConnectionENG.Close();
                localTextConnectionENG.Dispose();
            }

            if (centralTextConnection != null)
            {
                centralTextConnection.Close();
                centralTextConnection.Dispose();
            }
        }

        public List<Language> GetAllLanguagesFromCentralDB()
        {
            List<Language> listOfLangs = new List<Language>();

            // Opens its own short-lived connection; any exception goes to the caller.
            using (SqlConnection tmpCentralTextConn = new SqlConnection(centralDatabaseConnectionString))
            {
                tmpCentralTextConn.Open();
                SqlCommand comm = new SqlCommand("LanguageSelect", tmpCentralTextConn);
                comm.CommandType = CommandType.StoredProcedure;
                using (SqlDataReader dataReader = comm.ExecuteReader())
                    while (dataReader.Read())                    
                        listOfLangs.Add(new Language(dataReader["LanguageShort"].ToString(), dataReader.GetInt32(0), dataReader["Language"].ToString(), "", "", ""));
            }
            return listOfLangs;
        }

        public void LoadExtraTexts(Dictionary<int, string> additionalTexts)
        {
            // Replaces any earlier overrides; passing null turns overrides off.
            this.additionalTexts = additionalTexts;
        }

        public Dictionary<int, string> GetTestiska()
        {
            Dictionary<int, string> texts = new Dictionary<int, string>();
            using (SqlConnection tmpCentralTextConn = new SqlConnection(centralDatabaseConnectionString))
            using (SqlCommand comm = new SqlCommand("GetTestiska", tmpCentralTextConn))
            {
                tmpCentralTextConn.Open();
                comm.CommandType = CommandType.StoredProcedure;
                // Waits up to 300 seconds for the stored procedure.
                comm.CommandTimeout = 300;
                using (SqlDataReader dataReader = comm.ExecuteReader())
                    while (dataReader.Read())
                    {
                        // Keeps the first row for each id and skips later duplicates, whereas the
                        // other bulk loaders throw on a duplicate.
                        if (!texts.ContainsKey(dataReader.GetInt32(0)))
                            texts.Add(dataReader.GetInt32(0), dataReader.GetString(1));
                    }
            }

            return texts;
        }
    }
}
