/*
 * Checks Logger's outputs (console, file, a caller's stream and a DataGridView) against regex
 * patterns of the record format. Each test constructs Loggers and then reads back what they wrote.
 * xUnit builds a fresh instance for each test, and this class's constructor and Dispose reset the
 * static Logger.LogStream and Console.Out around every test, so no test sees another's stream or
 * console text. The helpers turn each output into an array of lines, one record each, for the
 * asserts.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Lib;
using Xunit;

namespace Tests
{
    // One class, so that no two tests touch the shared LogStream or Console.Out at once.
    public class LoggerTests : IDisposable
    {
        /// <summary>
        /// Kept so Dispose can put the real console back after the test has redirected it into
        /// mOut.
        /// </summary>
        private readonly TextWriter mConsole = Console.Out;
        private readonly StringWriter mOut = new StringWriter();
        /// <summary>
        /// GetTempFileName creates the file empty, so tests that open it with FileMode.Open find it
        /// there.
        /// </summary>
        private readonly String mPath = Path.GetTempFileName();

        public LoggerTests()
        {
            // Clears any stream a previous test left, so the first file Logger of this test starts
            // without one.
            Logger.LogStream = null;
            Console.SetOut(mOut);
        }

        public void Dispose()
        {
            Console.SetOut(mConsole);
            // The test's Logger may still hold the file open, so the stream is disposed before the
            // file is deleted.
            if (Logger.LogStream != null)
            {
                Logger.LogStream.Dispose();
            }
            Logger.LogStream = null;
            File.Delete(mPath);
        }

        // A record as the format "dd-MMM-yyyy HH:mm (Level) message" writes it.
        private static String Line(String aLevel, String aMsg)
        {
            // Only the message is escaped, so "(mod) tagged" matches its parentheses literally.
            // The month part, [^ ]+, accepts any culture's abbreviation. Line("Info", "x") yields
            // ^\d{2}-[^ ]+-\d{4} \d{2}:\d{2} \(Info\) x$.
            return @"^\d{2}-[^ ]+-\d{4} \d{2}:\d{2} \(" + aLevel + @"\) " + Regex.Escape(aMsg) + "$";
        }

        private String[] ConsoleLines()
        {
            // RemoveEmptyEntries drops the empty piece after the final newline, so the array
            // length equals the record count.
            return mOut.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        // The file's bytes, one char a byte, read beside the Logger that still holds it open.
        private String FileText()
        {
            // FileShare.ReadWrite lets this read succeed while the Logger's own stream on the file
            // stays open.
            using (FileStream aStream = new FileStream(mPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                byte[] aBytes = new byte[aStream.Length];
                aStream.Read(aBytes, 0, aBytes.Length);
                // Casting each byte to a char keeps the bytes one-for-one, so the test can check
                // the low byte kept for a wide character.
                return new String(aBytes.Select(b => (char)b).ToArray());
            }
        }

        private static DataGridView Grid()
        {
            DataGridView aDgv = new DataGridView();
            aDgv.AllowUserToAddRows = false;
            aDgv.Columns.Add("Log", "Log");
            return aDgv;
        }

        private static String[] GridLines(DataGridView aDgv)
        {
            // Each row's first cell holds one record, read as its text.
            return aDgv.Rows.Cast<DataGridViewRow>().Select(r => (String)r.Cells[0].Value).ToArray();
        }

        [Fact]
        public void ConsoleLogsUpToItsLevel()
        {
            Logger logger = new Logger(Logger.INFO);
            logger.Log(Logger.INFO, "started");
            logger.Log(Logger.EROR, "failed");
            logger.Log(Logger.DEBG, "detail");

            String[] lines = ConsoleLines();
            // The DEBG record is above the INFO level, so only two of the three calls produce
            // output.
            Assert.Equal(2, lines.Length);
            Assert.Matches(Line("Info", "started"), lines[0]);
            Assert.Matches(Line("Eror", "failed"), lines[1]);
        }

        [Fact]
        public void FileAppendsOrStartsFreshOneLineOfOneByteACharEachRecord()
        {
            File.WriteAllText(mPath, "old\n");
            Logger logger = new Logger(mPath, Logger.DEBG, false);
            logger.Log(Logger.WARN, "caf\u00e9 \u0141");

            String[] lines = FileText().Split('\n');
            // Splitting on '\n' gives "old", the new record, and an empty piece after the record's
            // trailing newline.
            Assert.Equal(3, lines.Length);
            Assert.Equal("old", lines[0]);
            // U+0141 keeps its low byte, 0x41.
            Assert.Matches(Line("Warn", "caf\u00e9 A"), lines[1]);
            Assert.Equal("", lines[2]);
            // With false as the third argument, the file Logger puts nothing on the console.
            Assert.Empty(mOut.ToString());

            // Fresh mode replaces what the file held, and creates a missing file.
            logger.Close();
            // A false fourth argument selects fresh mode, the mode the comment above describes.
            logger = new Logger(mPath, Logger.DEBG, false, false);
            logger.Log(Logger.INFO, "fresh");
            Assert.Matches(Line("Info", "fresh"), FileText().TrimEnd('\n'));
            logger.Close();
            File.Delete(mPath);
            // This Logger is never closed, so Dispose releases its stream through LogStream.
            new Logger(mPath, Logger.DEBG, false, false).Log(Logger.INFO, "created");
            Assert.Matches(Line("Info", "created"), FileText().TrimEnd('\n'));
        }

        [Fact]
        public void StreamOfTheCallerGetsTheRecords()
        {
            // The using block closes the stream before File.ReadAllText reads it back.
            using (FileStream stream = new FileStream(mPath, FileMode.Create, FileAccess.ReadWrite))
            {
                Logger logger = new Logger(stream, Logger.DEBG, false);
                logger.Log(Logger.DEBG, "into stream");
            }

            Assert.Matches(Line("Debg", "into stream"), File.ReadAllText(mPath).TrimEnd('\n'));
        }

        [Fact]
        public void GridIsTrimmedPastItsSize()
        {
            DataGridView dgv = Grid();
            Logger logger = new Logger(dgv, Logger.DEBG, 10);
            for (int i = 1; i <= 12; i++)
            {
                logger.Log(Logger.INFO, "line " + i);
            }

            String[] rows = GridLines(dgv);
            Assert.Equal(5, rows.Length);
            Assert.Matches(Line("Info", "line 9"), rows[0]);
            Assert.Matches(Line("Info", "line 11"), rows[2]);
            Assert.Matches(Line("Info", "Logging record over grow to 10, trim down to 2"), rows[3]);
            Assert.Matches(Line("Info", "line 12"), rows[4]);
        }

        [Fact]
        public void ModuleAndThreadAreTagged()
        {
            Logger logger = new Logger(Logger.DEBG);
            logger.Log(Logger.WARN, "mod", "tagged");
            logger.Log("T1", Logger.INFO, "threaded");
            // An empty thread name adds no bracket tag to the record.
            logger.Log("", Logger.INFO, "plain");

            String[] lines = ConsoleLines();
            Assert.Matches(Line("Warn", "(mod) tagged"), lines[0]);
            Assert.Matches(Line("Info", "[T1] threaded"), lines[1]);
            Assert.Matches(Line("Info", "plain"), lines[2]);
        }

        [Fact]
        public void ExceptionGivesOneErorLineEach()
        {
            Exception caught = null;
            try
            {
                throw new InvalidOperationException("first\nsecond");
            }
            catch (Exception ex)
            {
                caught = ex;
            }
            Logger logger = new Logger(Logger.DEBG);
            logger.Log("Mod", caught);

            String[] lines = ConsoleLines();
            String[] trace = caught.StackTrace.Split('\n');
            // The "\n" in the message gives two lines, and the Source and TargetSite line makes
            // three; after those comes one line for each stack trace line.
            Assert.Equal(3 + trace.Length, lines.Length);
            Assert.Matches(Line("Eror", "(Mod) first"), lines[0]);
            Assert.Matches(Line("Eror", "(Mod) second"), lines[1]);
            Assert.Matches(Line("Eror", "(Mod) " + caught.Source + ", " + caught.TargetSite), lines[2]);
            Assert.Matches(Line("Eror", "(Mod) " + trace[0]), lines[3]);
        }

        [Fact]
        public void CloseKeepsEveryRecordAndFreesTheFile()
        {
            Logger logger = new Logger(mPath, Logger.DEBG, false, true);
            Logger console = new Logger(Logger.DEBG);
            logger.Log(Logger.INFO, "one");
            logger.Log(Logger.INFO, "two");
            logger.Close();
            console.Close();

            // FileShare.None opens only if no other handle holds the file, so reaching the empty
            // block shows Close released it.
            using (FileStream alone = new FileStream(mPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
            }
            String[] lines = File.ReadAllText(mPath).Split('\n');
            Assert.Matches(Line("Info", "one"), lines[0]);
            Assert.Matches(Line("Info", "two"), lines[1]);

            // Other Loggers go on, and a later file Logger opens its own file.
            console.Log(Logger.INFO, "after");
            Assert.Matches(Line("Info", "after"), ConsoleLines().Last());
            String other = mPath + ".2";
            // A new path, so this Logger has to open its own file after the first was closed.
            Logger next = new Logger(other, Logger.DEBG, false);
            next.Log(Logger.INFO, "other");
            next.Close();
            Assert.Matches(Line("Info", "other"), File.ReadAllText(other).TrimEnd('\n'));
            File.Delete(other);
        }

        [Fact]
        public void LevelTextNamesTheFiveLevels()
        {
            Logger logger = new Logger(Logger.DEBG);
            // NONE's text carries a trailing space, and 5, past the last level, gives an empty
            // string.
            Assert.Equal(new[] { "None ", "Eror", "Info", "Warn", "Debg", "" },
                new[] { Logger.NONE, Logger.EROR, Logger.INFO, Logger.WARN, Logger.DEBG, 5 }.Select(logger.LevelText));
        }

        [Fact]
        public void MessageAboveLogLevelReachesNoOutput()
        {
            // Left unassigned: the grid Logger below is expected to reach this file and the
            // console as well, each record once.
            new Logger(mPath, Logger.WARN);
            DataGridView dgv = Grid();
            Logger logger = new Logger(dgv, Logger.WARN, 10);
            logger.Log(Logger.DEBG, "hidden");
            logger.Log(Logger.WARN, "shown");

            Assert.Single(ConsoleLines());
            Assert.Single(GridLines(dgv));
            Assert.Matches(Line("Warn", "shown"), FileText().TrimEnd('\n'));
        }
    }
}
