/*
 * Tests the local text features against encrypted text database files that TextDBCreator writes
 * into a temp folder. One TextDatabases fixture is shared by all tests of a class. Each test's
 * constructor calls Reset, which returns the TextProvider singleton to central off, no extra
 * texts, logging off and set up on the main and ENG files. Query opens a file through
 * DbConnectionProvider with the shared default password, so reading a created file also confirms
 * that the file uses that password.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using MelbeBex.Common.External.Security;
using MelbeBex.Common.External.Text;
using Xunit;

// TextProvider is a singleton, so its tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelbeBex.Common.Tests
{
    /// <summary>
    /// A temp folder with a main-language and an ENG text database made by TextDBCreator.
    /// </summary>
    public class TextDatabases : IDisposable
    {
        /// <summary>
        /// Every database here is created and opened with this release; SetupCompactEdition refuses
        /// a release it does not support, as the 0.1 case shows.
        /// </summary>
        public const String Release = "2.0";
        /// <summary>
        /// A new folder per fixture, deleted with all its files in Dispose.
        /// </summary>
        public String Folder = Path.Combine(Path.GetTempPath(), "MelbeBexTests-" + Guid.NewGuid());
        public String Main, Eng;

        public TextDatabases()
        {
            Directory.CreateDirectory(Folder);
            // Text 5 is stored empty, to show that an empty value falls back like a missing one.
            Main = Create("SWE.sdf", new Dictionary<Int32, String> { { 1, "Hej" }, { 2, "Svensk text" }, { 5, "" } });
            // Text 3 exists only in ENG, for the fallback from the main file to ENG.
            Eng = Create("ENG.sdf", new Dictionary<Int32, String> { { 1, "Hello" }, { 3, "English only" } });
        }

        /// <summary>
        /// Puts the singleton back on these two databases, with no extra texts and no logging.
        /// </summary>
        public void Reset()
        {
            TextProvider.Instance.UseCentralTextDB = false;
            TextProvider.Instance.LoadExtraTexts(null);
            TextProvider.Instance.EnableLoggingOfNotFoundTexts(false, Path.Combine(Folder, "notfound.log"));
            // Reconnects to Main and Eng, since some tests disconnect the provider or point it at
            // other files.
            Assert.True(TextProvider.Instance.SetupCompactEdition(Release, Main, Eng));
        }

        /// <summary>
        /// The folder is shared by all tests of the class, so each caller passes its own file name.
        /// </summary>
        public String Create(String name, Dictionary<Int32, String> texts, Boolean tableDirect = false)
        {
            String path = Path.Combine(Folder, name);
            TextDBCreator.CreateCeDatabase(path, Release, texts, tableDirect);
            return path;
        }

        public static Object Query(String path, String sql)
        {
            using (SqlCeConnection conn = DbConnectionProvider.GetCEConnectionPPC2003<SqlCeConnection>(path, Release))
            {
                conn.Open();
                SqlCeCommand cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                // ExecuteScalar gives the first column of the first row; counts come back as
                // Int64, hence 2L and 1L in the assertions.
                return cmd.ExecuteScalar();
            }
        }

        public void Dispose()
        {
            // After Dispose the provider no longer reads the files (GetText gives "" afterwards),
            // and then the folder is deleted.
            TextProvider.Instance.Dispose();
            Directory.Delete(Folder, true);
        }
    }

    public class LocalTextTests : IClassFixture<TextDatabases>
    {
        private TextDatabases dbs;
        private TextProvider provider = TextProvider.Instance;

        public LocalTextTests(TextDatabases dbs)
        {
            this.dbs = dbs;
            // xUnit builds a new class instance for each test, while the fixture and the singleton
            // persist, so the state is reset for every test.
            dbs.Reset();
        }

        [Theory]
        [InlineData(true, "Padded  ")]
        [InlineData(false, "Padded")]
        public void CreateCeDatabaseStoresTextsAndOneInformationRow(Boolean tableDirect, String stored)
        {
            // tableDirect chooses how TextDBCreator writes the rows: with it, text 7 keeps its
            // trailing spaces, and without it they are trimmed, as the two InlineData rows expect.
            String path = dbs.Create("create" + tableDirect + ".sdf", new Dictionary<Int32, String> { { 7, "Padded  " }, { 8, "Other" } }, tableDirect);

            // Texts gets one row per dictionary entry, and Information gets exactly one row
            // holding the release.
            Assert.Equal(2L, TextDatabases.Query(path, "SELECT COUNT(*) FROM Texts"));
            Assert.Equal(stored, TextDatabases.Query(path, "SELECT Value FROM Texts WHERE ID = 7"));
            Assert.Equal(1L, TextDatabases.Query(path, "SELECT COUNT(*) FROM Information"));
            Assert.Equal(TextDatabases.Release, TextDatabases.Query(path, "SELECT Release FROM Information"));
        }

        [Fact]
        public void CreateCeDatabaseRefusesNoTextsAndTooLongTexts()
        {
            Assert.ThrowsAny<Exception>(() => dbs.Create("empty.sdf", new Dictionary<Int32, String>()));
            // A 4000-character text already counts as too long, so the limit lies below 4000.
            Exception tooLong = Assert.ThrowsAny<Exception>(() => dbs.Create("long.sdf", new Dictionary<Int32, String> { { 1, new String('x', 4000) } }));
            Assert.Contains("too long", tooLong.Message);
        }

        [Fact]
        public void UpdateCeDatabaseUpdatesAddsAndRecordsAGeneration()
        {
            String path = dbs.Create("update.sdf", new Dictionary<Int32, String> { { 1, "Old" }, { 2, "Kept" } });

            // Text 1 is overwritten, text 3 is added and text 2 is left alone. The update also
            // adds a second row to Information.
            TextDBCreator.UpdateCeDatabase(path, SoftwareLicenseHandler.Instance.DefaultPassWord, "2.0", new Dictionary<Int32, String> { { 1, "New" }, { 3, "Added" } });

            Assert.Equal("New", TextDatabases.Query(path, "SELECT Value FROM Texts WHERE ID = 1"));
            Assert.Equal("Kept", TextDatabases.Query(path, "SELECT Value FROM Texts WHERE ID = 2"));
            Assert.Equal("Added", TextDatabases.Query(path, "SELECT Value FROM Texts WHERE ID = 3"));
            Assert.Equal(2L, TextDatabases.Query(path, "SELECT COUNT(*) FROM Information"));
            // An update with a password other than the one the file was created with throws.
            Assert.ThrowsAny<Exception>(() => TextDBCreator.UpdateCeDatabase(path, "wrong", "2.0", new Dictionary<Int32, String> { { 4, "x" } }));
        }

        [Fact]
        public void GetLastGenerationDateGivesTheNewestDay()
        {
            // The same connection-string form that DbConnectionProvider builds.
            String connectionString = "Data Source=" + dbs.Main + "; Encrypt = TRUE; Password=" + SoftwareLicenseHandler.Instance.DefaultPassWord;

            // The fixture created Main during this run, so its newest generation is today. A file
            // that does not exist gives a fixed early default date instead of an exception.
            Assert.Equal(DateTime.Today, TextDBCreator.GetLastGenerationDate(connectionString));
            Assert.Equal(new DateTime(1980, 1, 1), TextDBCreator.GetLastGenerationDate("Data Source=" + Path.Combine(dbs.Folder, "none.sdf")));
        }

        [Fact]
        public void SetupCompactEditionChecksReleaseFilesAndDatabase()
        {
            String junk = Path.Combine(dbs.Folder, "junk.sdf");
            File.WriteAllText(junk, "this is no database at all, and not a long one either, but long enough");

            // An unsupported release throws NotSupportedException, and a missing file throws
            // FileNotFoundException. A file that is not a database returns false and leaves the
            // provider uninitialized.
            Assert.Throws<NotSupportedException>(() => provider.SetupCompactEdition("0.1", dbs.Main, dbs.Eng));
            Assert.Throws<FileNotFoundException>(() => provider.SetupCompactEdition(TextDatabases.Release, dbs.Main, Path.Combine(dbs.Folder, "none.sdf")));
            Assert.False(provider.SetupCompactEdition(TextDatabases.Release, junk, dbs.Eng));
            Assert.False(provider.HasBeenInitializedWithCEDatabase);
        }

        [Fact]
        public void GetTextLooksInMainThenEngThenAltText()
        {
            // A numeric ID is looked up in the main file, then ENG, then the alt text. An empty
            // stored value (text 5) counts as missing, and with no alt text the result is empty.
            Assert.Equal("Hej", provider.GetText(1));
            Assert.Equal("Hej", provider.GetText("1"));
            Assert.Equal("English only", provider.GetText(3, "alt"));
            Assert.Equal("alt", provider.GetText("4", "alt"));
            Assert.Equal("alt", provider.GetText(5, "alt"));
            Assert.Equal("", provider.GetText(4));
            // A string that is not a number is returned unchanged instead of being looked up.
            Assert.Equal("not a number", provider.GetText("not a number"));
            Assert.Equal("Hello", provider.GetTextENG(1));
            Assert.Equal("Hello", provider.GetTextENG("1"));
            Assert.Equal("ENG text", provider.GetTextENG("ENG text"));
            // GetTextENG reads only ENG: text 2 exists only in the main file, so it gives empty.
            Assert.Equal("", provider.GetTextENG(2));
        }

        [Fact]
        public void LoadExtraTextsWinOverTheDatabases()
        {
            // Extra texts are checked before the databases, and IDs they leave out still come from
            // the databases.
            provider.LoadExtraTexts(new Dictionary<Int32, String> { { 1, "Extra" } });

            Assert.Equal("Extra", provider.GetText(1));
            Assert.Equal("Svensk text", provider.GetText(2));
        }

        [Fact]
        public void NotFoundTextsAreLogged()
        {
            String log = Path.Combine(dbs.Folder, "log" + Guid.NewGuid() + ".txt");
            // Only IDs found nowhere are logged, one per line, even when an alt text is returned
            // (43). Nothing is logged once logging is off (44).
            provider.EnableLoggingOfNotFoundTexts(true, log);

            provider.GetText(1);
            provider.GetText(42);
            provider.GetText(43, "alt");
            provider.EnableLoggingOfNotFoundTexts(false, log);
            provider.GetText(44);

            Assert.Equal(new[] { "42", "43" }, File.ReadAllLines(log));
        }

        [Fact]
        public void GetTextsAndIDsSearchesExactOrPartial()
        {
            // An exact search matches whole texts only: "text" is part of "Svensk text" but not a
            // whole text, so it finds nothing, while the partial search for "ensk" finds text 2.
            Assert.Equal(new Dictionary<Int32, String> { { 1, "Hej" } }, provider.GetTextsAndIDs("Hej", true));
            Assert.Empty(provider.GetTextsAndIDs("text", true));
            Assert.Equal(new Dictionary<Int32, String> { { 2, "Svensk text" } }, provider.GetTextsAndIDs("ensk", false));
        }

        [Fact]
        public void GetAllTextsReadsMainOrEng()
        {
            // With the central database off, language 1 reads the main file, including the empty
            // text 5, and language 4 reads the ENG file.
            Assert.Equal(new[] { 1, 2, 5 }, provider.GetAllTextsFromTheEntireDatabase(1, false, false).Keys.OrderBy(k => k));
            Assert.Equal(new Dictionary<Int32, String> { { 1, "Hello" }, { 3, "English only" } }, provider.GetAllTextsFromTheEntireDatabase(4, false, true));
            Assert.Equal("Svensk text", provider.GetAllTextsFromTheEntireDatabase(1, false, false, new DateTime(2020, 1, 1))[2]);
        }

        [Fact]
        public void DisconnectAndSetupOnOtherFiles()
        {
            // With the main file disconnected GetText gives empty rather than failing, while a
            // disconnected ENG file makes GetTextENG throw InvalidOperationException.
            provider.DisconnectTextSDF();
            Assert.Equal("", provider.GetText(1));
            provider.DisconnectTextSDFENG();
            Assert.ThrowsAny<InvalidOperationException>(() => provider.GetTextENG(1));

            String other = dbs.Create("other.sdf", new Dictionary<Int32, String> { { 1, "Annan" } });
            String otherEng = dbs.Create("otherENG.sdf", new Dictionary<Int32, String> { { 2, "Other" } });
            // Setup after a disconnect switches both files: text 2 now comes from the new ENG
            // file.
            Assert.True(provider.SetupCompactEdition(TextDatabases.Release, other, otherEng));
            Assert.Equal("Annan", provider.GetText(1));
            Assert.Equal("Other", provider.GetText(2));

            // After Dispose, GetText gives empty, but the provider can be set up again on the
            // fixture's files.
            provider.Dispose();
            Assert.Equal("", provider.GetText(1));
            Assert.True(provider.SetupCompactEdition(TextDatabases.Release, dbs.Main, dbs.Eng));
            Assert.Equal("Hej", provider.GetText(1));
        }

        [Fact]
        public void LanguagesInstallAndSortAToZ()
        {
            String installed = Path.Combine(dbs.Folder, "installed");
            Directory.CreateDirectory(installed);
            // Installable depends on a file named after the code, SWE.sdf, existing in the fifth
            // argument's folder; FRA.sdf is not there.
            Language swedish = new Language("SWE", 1, "Svenska", "", dbs.Folder, installed);
            Language missing = new Language("FRA", 3, "Francais", "", dbs.Folder, installed);

            Assert.True(swedish.Installable);
            Assert.False(missing.Installable);
            Assert.False(swedish.Installed);
            swedish.InstallLanguage();
            Assert.True(swedish.Installed);
            // Installing copies that file unchanged into the sixth argument's folder under the
            // same name.
            Assert.Equal(File.ReadAllBytes(dbs.Main), File.ReadAllBytes(Path.Combine(installed, "SWE.sdf")));

            List<Language> languages = new List<Language> { swedish, new Language("ENG", 4, "English", "", "", ""), missing };
            // Sort gives English, Francais, Svenska: alphabetical by name, and here by code too,
            // but not by LanguageId, which would give 1, 3, 4.
            languages.Sort();
            Assert.Equal(new[] { "English", "Francais", "Svenska" }, languages.Select(l => l.ToString()));
        }
    }
}
