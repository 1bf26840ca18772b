/*
 * Captures everything written to System.Diagnostics.Trace during a test. The constructor adds a
 * TextWriterTraceListener over a StringWriter, and Dispose removes it, since the listener list is
 * process-wide and xUnit builds a new instance for each test. Written flushes the listener first,
 * so buffered output is included. The tests check that a TextProvider setup failure on a
 * non-database file reaches the trace with the database error text. They also check that
 * CSDebug.WriteLine prefixes [Class.Method], keeps a Low message and drops a High one.
 */
using System;
using System.Diagnostics;
using System.IO;
using MelbeBex.Common.External.Text;
using Xunit;

namespace MelbeBex.Common.Tests
{
    public class CSDebugTests : IDisposable
    {
        private StringWriter output = new StringWriter();
        private TextWriterTraceListener listener;

        public CSDebugTests()
        {
            listener = new TextWriterTraceListener(output);
            Trace.Listeners.Add(listener);
        }

        public void Dispose()
        {
            Trace.Listeners.Remove(listener);
        }

        private String Written()
        {
            listener.Flush();
            return output.ToString();
        }

        [Fact]
        public void TextProviderFailuresGoToTheTrace()
        {
            String junk = Path.GetTempFileName();
            File.WriteAllText(junk, "no text database here, only some plain text that is long enough");
            try
            {
                Assert.False(TextProvider.Instance.SetupCompactEdition("2.0", junk, junk));
                Assert.Contains("file is not a database", Written());
            }
            finally
            {
                File.Delete(junk);
            }
        }

        [Fact]
        public void WriteLineNamesItsCallerAndFiltersByLevel()
        {
            CSDebug.WriteLine("kept message", CSDebug.LogLevels.Low);
            CSDebug.WriteLine("dropped message", CSDebug.LogLevels.High);
            WriteCalledBy();

            String written = Written();
            Assert.Contains("[CSDebugTests.WriteLineNamesItsCallerAndFiltersByLevel] kept message", written);
            Assert.DoesNotContain("dropped message", written);
            Assert.Contains("[CSDebugTests.WriteCalledBy] called by: [CSDebugTests.WriteLineNamesItsCallerAndFiltersByLevel] named", written);
        }

        /// <summary>
        /// A separate method, so that WriteCalledByLine's caller and that caller's caller are two
        /// different frames with two different names.
        /// </summary>
        private void WriteCalledBy()
        {
            CSDebug.WriteCalledByLine("named");
        }
    }
}
