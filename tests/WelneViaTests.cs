/*
 * Tests WelneVia helpers against the real process environment: starting a browser found on PATH,
 * finding a running process by name, zipping a file list, checking folders, appending to a log,
 * and the hashing and base64 string extensions. Workspace has set the working directory, which is
 * where the browser log under BrilaVo is looked for. The tests need a Unix host with sh, chmod and
 * /bin/sleep. PATH is changed for one test and restored in finally, and Workspace turns off
 * parallel test runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using WelneVia;
using WelneVia.Services;
using Xunit;

namespace TelvaVia.Tests
{
    public class WelneViaTests
    {
        private readonly string _folder = Workspace.NewFolder();

        [Fact]
        public void OpenUrlWithDefaultBrowser_StartsBrowserFoundOnPathAndLogsSteps()
        {
            var received = Path.Combine(_folder, "received.txt");
            var browser = Path.Combine(_folder, "chrome");
            // The fake "chrome" is a shell script that writes its first argument to received.txt,
            // so the test sees which URL was passed.
            File.WriteAllText(browser, "#!/bin/sh\necho \"$1\" > \"" + received + "\"\n");
            Process.Start("chmod", "+x " + browser).WaitForExit();
            var path = Environment.GetEnvironmentVariable("PATH");
            // With the folder first on PATH, this script is found before any other chrome.
            Environment.SetEnvironmentVariable("PATH", _folder + Path.PathSeparator + path);
            try
            {
                const string url = "http://127.0.0.1:8085/portal/plans?user=1&plan=2";
                BrowserHelper.OpenUrlWithDefaultBrowser(url);

                // Waits up to 100 times 50 ms, 5 seconds, for the script to run, then 100 ms more
                // so its write is done before reading.
                for (var i = 0; i < 100 && !File.Exists(received); i++)
                {
                    Thread.Sleep(50);
                }
                Thread.Sleep(100);
                Assert.Equal(url, File.ReadAllText(received).Trim());
                // The helper's log is expected under the working directory in
                // BrilaVo/openBrowser.log, holding the URL and a "chrome process started" line.
                var log = File.ReadAllText(Path.Combine(Workspace.Root, "BrilaVo", "openBrowser.log"));
                Assert.Contains(url, log);
                Assert.Contains("chrome process started", log);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void GetRunningInstance_FindsAnotherProcessOfThatNameOnly()
        {
            // A random name such as "tv" plus eight hex digits, so no other process is likely to
            // share it.
            var name = "tv" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The copied sleep runs under that file name, which becomes the process name that is
            // looked up.
            File.Copy("/bin/sleep", Path.Combine(_folder, name));
            Process.Start("chmod", "+x " + Path.Combine(_folder, name)).WaitForExit();
            using (var sleeper = Process.Start(Path.Combine(_folder, name), "30"))
            {
                try
                {
                    // The ?. lets a null result fail the assertion instead of throwing.
                    Assert.Equal(sleeper.Id, ProcessHelper.GetRunningInstance(name)?.Id);
                }
                finally
                {
                    sleeper.Kill();
                }
            }
            Assert.Null(ProcessHelper.GetRunningInstance("no-such-process-" + Guid.NewGuid().ToString("N").Substring(0, 6)));
        }

        [Fact]
        public void ZipFiles_ZipsTheFilesThatExistAndRemovesItsCopies()
        {
            var first = Path.Combine(_folder, "a.dcm");
            var second = Path.Combine(_folder, "b.dcm");
            File.WriteAllText(first, "first");
            File.WriteAllText(second, "second");
            var zipFolder = Workspace.NewFolder();

            // gone.dcm does not exist and is left out; a.dcm and b.dcm become root entries.
            var zip = FileService.ZipFiles(new[] { first, second, Path.Combine(_folder, "gone.dcm") }.ToList(), zipFolder);

            using (var archive = ZipFile.OpenRead(zip))
            {
                Assert.Equal(new[] { "a.dcm", "b.dcm" }, archive.Entries.Select(e => e.FullName).OrderBy(n => n));
            }
            Assert.Equal(zipFolder, Path.GetDirectoryName(zip));
            // The zip is written straight into zipFolder and no subfolder is left behind there.
            Assert.Empty(Directory.GetDirectories(zipFolder));
            // When the first path is missing the result is null, even though the second file
            // exists.
            Assert.Null(FileService.ZipFiles(new[] { Path.Combine(_folder, "gone.dcm"), first }.ToList(), zipFolder));
        }

        [Fact]
        public void IsDirectory_TrueOnlyForAnExistingFolder()
        {
            var file = Path.Combine(_folder, "file.txt");
            File.WriteAllText(file, "x");

            Assert.True(FileService.IsDirectory(_folder));
            Assert.False(FileService.IsDirectory(file));
            Assert.False(FileService.IsDirectory(Path.Combine(_folder, "missing")));
            // A blank path gives false rather than an exception.
            Assert.False(FileService.IsDirectory(" "));
        }

        [Fact]
        public void LogHelper_AppendsDatedMessagesAndKeepsAWritablePath()
        {
            var log = Path.Combine(_folder, "service.log");
            // Setting LogFilePath creates the file at once.
            LogHelper.LogFilePath = log;
            Assert.True(File.Exists(log));

            LogHelper.LogMessageWithDate("upload done");
            // A blank message adds no line, which is why only two lines are expected.
            LogHelper.LogMessageWithDate(" ");
            // A path in a missing folder is not taken: LogFilePath keeps the earlier file, and
            // "second" goes there.
            LogHelper.LogFilePath = Path.Combine(_folder, "missing", "other.log");
            LogHelper.LogMessage("second");

            Assert.Equal(log, LogHelper.LogFilePath);
            var lines = File.ReadAllLines(log);
            Assert.Equal(2, lines.Length);
            Assert.EndsWith(" upload done", lines[0]);
            // The date prefix makes the line differ from the bare message; LogMessage adds no
            // prefix.
            Assert.NotEqual("upload done", lines[0].Trim());
            Assert.Equal("second", lines[1]);
        }

        [Fact]
        public void Extensions_HashAndEncodeTheAccountToken()
        {
            // MD5 comes out as 32 lowercase hex digits.
            Assert.Equal("5f933566e6a228758725650790720349", "password".CreateMD5());
            Assert.Equal("ZG9jQGV4YW1wbGUuY29tK3PDqWNyZXQ=", "doc@example.com+s\u00e9cret".CreateBase64());
            Assert.Equal("doc@example.com+s\u00e9cret", "ZG9jQGV4YW1wbGUuY29tK3PDqWNyZXQ=".DecodeBase64());
            // Null gives null from CreateMD5, an empty string encodes to an empty string, and text
            // that is not base64 throws FormatException.
            Assert.Null(((string)null).CreateMD5());
            Assert.Equal(string.Empty, string.Empty.CreateBase64());
            Assert.Throws<FormatException>(() => "not base64!".DecodeBase64());
        }
    }
}
