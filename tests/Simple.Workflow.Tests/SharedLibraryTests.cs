/*
 * Pins down the shared-library rules jobs use: folder keywords in Folders, EncryptionUtility and
 * ApiSecretProtection, placeholder binding in TableRowReader, and LogTail following log files.
 * Each test gets its own Sandbox folder, which Dispose removes; the database test builds its
 * SQLite file there through Sandbox.Database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Simple.ControlLibrary.DatabaseControl;
using Simple.FileFunctions;
using Xunit;

namespace Simple.Workflow.Tests
{
    /// <summary>The rules of the shared libraries that every job leans on.</summary>
    public class SharedLibraryTests : IDisposable
    {
        private readonly Sandbox _box = new Sandbox();

        public void Dispose() => _box.Dispose();

        [Fact]
        public void FolderKeywordsResolveAndTheInnermostFolderIsStoredBack()
        {
            string job = _box.PathOf("job.siw");
            string home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            // %ConfigFileFolder% becomes the job file's folder and %MYDOCUMENTS% the Personal
            // folder; the mixed-case keyword is still matched.
            Assert.Equal(_box.Folder + "/in/" + home + "/x", Folders.ReplaceDefaultSpecialFolders("%ConfigFileFolder%/in/%MYDOCUMENTS%/x", job));
            Assert.Equal("%CONFIGFILEFOLDER%/in", Folders.InsertKeywordsForDefaultFolders(_box.PathOf("in"), job));
            // A path that only starts with the folder's text, here the folder name plus "x", is
            // not taken for that folder.
            Assert.Equal(_box.Folder + "x/in", Folders.InsertKeywordsForDefaultFolders(_box.Folder + "x/in", job));
            Assert.Equal("%DEFAULTLOG%/a", Folders.InsertKeywordsForDefaultFolders(Folders.GetDefaultFolder(Folders.DefaultFolders.DefaultLog) + "/a", job));
            // With no job file path, the config folder keyword is left as it stands.
            Assert.Equal("%CONFIGFILEFOLDER%/a", Folders.ReplaceDefaultSpecialFolders("%CONFIGFILEFOLDER%/a", string.Empty));
        }

        [Fact]
        public void EncryptedValuesComeBackAndAreNeverStoredAlike()
        {
            string first = "pass word", second = "pass word";
            EncryptionUtility.EncryptString(ref first);
            EncryptionUtility.EncryptString(ref second);

            // Encrypting the same text twice gives different output, yet each still decrypts back.
            Assert.NotEqual(first, second);
            Assert.DoesNotContain("pass", first);
            Assert.Equal("pass word", EncryptionUtility.DecryptString(ref first));
            Assert.Equal("token", ApiSecretProtection.Unprotect(ApiSecretProtection.Protect("token")));
            // Another key is refused, or on the rare padding that still passes, reads as something else.
            string misread;
            try { misread = ApiSecretProtection.Unprotect(second); }
            catch (CryptographicException) { misread = null; }
            Assert.NotEqual("pass word", misread);
        }

        [Fact]
        public void PlaceholdersBindInTheOrderTheyStandButNotInsideQuotes()
        {
            string connection = _box.Database("a.db", "CREATE TABLE T (A TEXT)");
            using (TableRowReader reader = TableRowReader.Open(connection, 10))
            {
                // "{1}" inside single quotes and "Q{0}" inside double quotes stay literal text,
                // while the bare {1} binds "one" both times it appears.
                Dictionary<string, string> row = reader.ReadRows("SELECT '{1}' AS \"Q{0}\", {1} AS B, {0} AS C, {1} AS D", "zero", "one")[0];

                Assert.Equal(new[] { "{1}", "one", "zero", "one" }, new[] { row["Q{0}"], row["B"], row["C"], row["D"] });
                // A placeholder with no matching argument throws ArgumentException.
                Assert.Throws<ArgumentException>(() => reader.ReadRows("SELECT {2}", "zero"));
            }
        }

        [Fact]
        public void LogTailHandsOnOnlyNewCompleteLines()
        {
            // Lines already in the file when the tail starts are not reported.
            string log = _box.Write("20260101.log", "old line\n");
            var lines = new List<string>();
            using (var tail = new LogTail(_box.Folder, "*.log", lines.Add, null, 60000))
            {
                // Only "first" ends with a line break, and its CRLF is stripped; the unfinished
                // text is held back until its newline arrives on the next poll.
                File.AppendAllText(log, "first\r\nsecond, unfinished");
                tail.Poll();
                Assert.Equal(new[] { "first" }, lines);

                File.AppendAllText(log, " now finished\n");
                tail.Poll();
            }
            Assert.Equal(new[] { "first", "second, unfinished now finished" }, lines);
        }
    }
}
