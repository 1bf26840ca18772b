/*
 * Tests TextProvider's central-database features against the TextServer program, started as a
 * child process on a free loopback port, with test rows written straight into its SQLite file. The
 * provider finds the server through the TEXTMANAGER_CONNECTIONSTRING environment variable. Each
 * test's constructor sets that variable, and some tests repoint it at a port with no listener to
 * check the failure results. The class also takes the TextDatabases fixture and resets the
 * singleton per test, so turning UseCentralTextDB off falls back to the local databases.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using MelbeBex.Common.External.Text;
using Microsoft.Data.Sqlite;
using Xunit;

namespace MelbeBex.Common.Tests
{
    /// <summary>
    /// The central text server stand-in on a free loopback port, with the texts the tests write.
    /// </summary>
    public class TextServerFixture : IDisposable
    {
        public String ConnectionString, StoppedConnectionString;
        private Process server;
        /// <summary>
        /// A new file name per fixture, so separate runs never share a server database.
        /// </summary>
        private String file = Path.Combine(Path.GetTempPath(), "TextServer-" + Guid.NewGuid() + ".db");

        public TextServerFixture()
        {
            Int32 port = FreePort();
            // The server creates both tables before printing its Listening line, so waiting for
            // that line ensures the inserts below find the tables and the port accepts
            // connections.
            server = Process.Start(new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "TextServer.dll"), port.ToString(), file }) { RedirectStandardOutput = true });
            Assert.StartsWith("Listening", server.StandardOutput.ReadLine());
            ConnectionString = "Data Source=127.0.0.1," + port + ";Initial Catalog=TextManager;User ID=TextManager;Password=x;Connect Timeout=5";
            // A port that was free a moment ago and has nothing listening, for the tests of an
            // unreachable server.
            StoppedConnectionString = "Data Source=127.0.0.1," + FreePort() + ";Initial Catalog=TextManager;User ID=TextManager;Password=x;Connect Timeout=5";

            using (SqliteConnection conn = new SqliteConnection("Data Source=" + file))
            {
                conn.Open();
                SqliteCommand cmd = conn.CreateCommand();
                // The columns are TextId, LanguageId, TextDescription, Development and Modified.
                // Text 10 is a development text in both languages, and text 2 alone has the later
                // date. Text 11 has 3999 characters, one under the server's NVARCHAR(4000) column
                // size.
                cmd.CommandText = "INSERT INTO Languages VALUES (1, 'SWE', 'Svenska'), (4, 'ENG', 'English');"
                    + "INSERT INTO Texts VALUES (1, 1, 'Hej', 0, @old), (1, 4, 'Hello', 0, @old), (2, 1, 'Ny text', 0, @new),"
                    + " (10, 4, 'Test ENG', 1, @old), (10, 1, 'Test SWE', 1, @old), (11, 1, @long, 0, @old)";
                cmd.Parameters.AddWithValue("@old", new DateTime(2020, 1, 1));
                cmd.Parameters.AddWithValue("@new", new DateTime(2024, 6, 1, 12, 0, 0));
                cmd.Parameters.AddWithValue("@long", new String('x', 3999));
                cmd.ExecuteNonQuery();
            }
        }

        private static Int32 FreePort()
        {
            // Port 0 lets the system choose an unused port, which is read and then released.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Int32 port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Clears the variable the test constructors set before the server behind it is
            // stopped.
            Environment.SetEnvironmentVariable("TEXTMANAGER_CONNECTIONSTRING", null);
            server.Kill();
            server.WaitForExit();
            File.Delete(file);
        }
    }

    public class CentralTextTests : IClassFixture<TextServerFixture>, IClassFixture<TextDatabases>
    {
        private TextServerFixture server;
        private TextProvider provider = TextProvider.Instance;

        public CentralTextTests(TextServerFixture server, TextDatabases dbs)
        {
            this.server = server;
            // Puts the singleton back on the local databases, because the tests here switch
            // UseCentralTextDB and the connection string.
            dbs.Reset();
            Environment.SetEnvironmentVariable("TEXTMANAGER_CONNECTIONSTRING", server.ConnectionString);
        }

        [Fact]
        public void GetTextAsksTheCentralServerWhenInUse()
        {
            provider.UseCentralTextDB = true;
            provider.LanguageIdInCentralTextDB = 1;

            // In Swedish, text 2 is "Ny text" only on the server, while the local main file holds
            // "Svensk text"; text 3 is on the server in no language, so the alt text comes back.
            Assert.Equal("Hej", provider.GetText(1));
            Assert.Equal("Ny text", provider.GetText("2", "alt"));
            Assert.Equal("alt", provider.GetText(3, "alt"));
            Assert.Equal("Hello", provider.GetTextENG(1));

            provider.UseCentralTextDB = false;
            // With the central database off, the local main file answers again.
            Assert.Equal("Svensk text", provider.GetText(2));

            Environment.SetEnvironmentVariable("TEXTMANAGER_CONNECTIONSTRING", server.StoppedConnectionString);
            provider.UseCentralTextDB = true;
            // An unreachable server gives this fixed text rather than an exception.
            Assert.Equal("CONNECTION TO TEXTSERVER LOST!", provider.GetText(1));
            provider.UseCentralTextDB = false;
        }

        [Fact]
        public void GetAllTextsFromTheCentralServer()
        {
            // The arguments are language, central database and development texts: language 1
            // without development texts leaves out text 10.
            Assert.Equal(new[] { 1, 2, 11 }, provider.GetAllTextsFromTheEntireDatabase(1, true, false).Keys.OrderBy(k => k));
            Dictionary<Int32, String> withDevelopment = provider.GetAllTextsFromTheEntireDatabase(1, true, true);
            Assert.Equal("Test SWE", withDevelopment[10]);
            Assert.Equal(3999, withDevelopment[11].Length);
            // Only text 2 was modified after the filter date, so it is the only text returned.
            Assert.Equal(new Dictionary<Int32, String> { { 2, "Ny text" } }, provider.GetAllTextsFromTheEntireDatabase(1, true, false, new DateTime(2024, 1, 1)));
            // With development texts and an early filter date, both English texts, 1 and 10, pass.
            Assert.Equal(new[] { 1, 10 }, provider.GetAllTextsFromTheEntireDatabase(4, true, true, new DateTime(1980, 6, 1)).Keys.OrderBy(k => k));

            Environment.SetEnvironmentVariable("TEXTMANAGER_CONNECTIONSTRING", server.StoppedConnectionString);
            // Unlike GetText, a failed connection here throws, with this message.
            Exception stopped = Assert.ThrowsAny<Exception>(() => provider.GetAllTextsFromTheEntireDatabase(1, true, false));
            Assert.Equal("DBSERVER NOT ACCESSABLE!", stopped.Message);
        }

        [Fact]
        public void GetAllLanguagesFromCentralDB()
        {
            List<Language> languages = provider.GetAllLanguagesFromCentralDB();

            Assert.Equal(new[] { "SWE 1 Svenska", "ENG 4 English" }, languages.Select(l => l.Code + " " + l.LanguageId + " " + l));

            // A pool of one connection runs out on the second call when the first keeps its connection.
            Environment.SetEnvironmentVariable("TEXTMANAGER_CONNECTIONSTRING", server.ConnectionString + ";Max Pool Size=1;Application Name=Languages");
            // Application Name gives this connection string, and so its pool, a value no earlier
            // call used, so only these two calls share the single pooled connection.
            provider.GetAllLanguagesFromCentralDB();
            Assert.Equal(2, provider.GetAllLanguagesFromCentralDB().Count);
        }

        [Fact]
        public void GetTestiskaKeepsTheFirstRowOfAnId()
        {
            // The procedure orders development texts by language, so for text 10 the language 1
            // row comes first and is the one kept.
            Assert.Equal(new Dictionary<Int32, String> { { 10, "Test SWE" } }, provider.GetTestiska());

            Environment.SetEnvironmentVariable("TEXTMANAGER_CONNECTIONSTRING", server.ConnectionString + ";Max Pool Size=1;Application Name=Testiska");
            // The same one-connection pool check as for the languages, in a pool of its own.
            provider.GetTestiska();
            Assert.Single(provider.GetTestiska());
        }
    }
}
