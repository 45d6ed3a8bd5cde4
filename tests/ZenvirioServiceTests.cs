/*
 * Drives ZenvirioService the way the imaging program's installation would leave things: registry
 * values under a random SID point at a program file in a temporary folder. UpdateConfiguration
 * writes the two .ini files there, and StartWatcher reacts to files dropped in the export folder
 * that the .ini names. Images raised through ZenvirioImageReceived go into a blocking queue that
 * NextImage waits on. Dispose stops the watcher, waits for the static _files queue shared by all
 * services to empty, and deletes the registry keys the test added, so later tests start without
 * this one's batch or keys.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using IniParser;
using Microsoft.Win32;
using ValneNixZenvirio;
using Xunit;

namespace TelvaVia.Tests
{
    public class ZenvirioServiceTests : IDisposable
    {
        /// <summary>
        /// A random SID-shaped key name keeps this test's registry entries apart from real profiles
        /// and other runs.
        /// </summary>
        private readonly string _sid = "S-1-5-21-" + Guid.NewGuid().ToString("N");
        private readonly string _programFolder = Workspace.NewFolder();
        /// <summary>
        /// Deletions of the registry keys this test created, run in Dispose.
        /// </summary>
        private readonly List<Action> _cleanup = new List<Action>();
        /// <summary>
        /// Collects raised images, which may come from other threads, for NextImage to take.
        /// </summary>
        private readonly BlockingCollection<ZenvirioImage> _received = new BlockingCollection<ZenvirioImage>();
        private ZenvirioService _service;

        public void Dispose()
        {
            // The ?. covers tests that never started a watcher.
            _service?.StopWatcher();
            // Reading a sidecar raises one more Changed event; its pending batch is left to drain,
            // since the queue is shared by every ZenvirioService.
            SpinWait.SpinUntil(() => ZenvirioService._files.Count == 0, 5000);
            _cleanup.ForEach(remove => remove());
        }

        /// <summary>
        /// Leaves the registry values that the imaging program's installation leaves, pointing at a
        /// program file in a temporary folder.
        /// </summary>
        private void InstallImagingProgram()
        {
            // The empty RayMAGE.exe only has to exist; its path reaches the service through the
            // appPath registry value.
            var appPath = Path.Combine(_programFolder, "RayMAGE.exe");
            File.WriteAllText(appPath, string.Empty);
            // The parent of the Personal folder stands for the user profile that ProfileList maps
            // the SID to.
            var profilePath = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.Personal)).Parent.FullName;
            // The SID links both values: ProfileList gives that SID's profile, and the user hive
            // under the same SID holds the program's appPath.
            AddValue(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + _sid, "ProfileImagePath", profilePath);
            AddValue(Registry.Users, _sid + @"\Software\ZENVIRIO\RayMAGE\Settings", "appPath", appPath);
        }

        private void AddValue(RegistryKey root, string path, string name, string value)
        {
            // Finds the first level of the path that does not exist yet, e.g. for a\b\c with only
            // a present, a\b; deleting that tree later removes what this call adds and keeps keys
            // that were there before.
            var parts = path.Split('\\');
            for (var i = 1; i <= parts.Length; i++)
            {
                var added = string.Join("\\", parts, 0, i);
                using (var existing = root.OpenSubKey(added))
                {
                    if (existing == null)
                    {
                        _cleanup.Add(() => root.DeleteSubKeyTree(added));
                        // Deeper levels lie inside this key, so one deletion covers them.
                        break;
                    }
                }
            }
            using (var key = root.CreateSubKey(path))
            {
                key.SetValue(name, value);
            }
        }

        /// <summary>
        /// Configures the imaging program and starts watching; returns the export folder that the
        /// .ini names.
        /// </summary>
        private string StartWatching()
        {
            InstallImagingProgram();
            _service = new ZenvirioService();
            int exitCode;
            // UpdateConfiguration runs first so that the .ini and its export folder exist before
            // watching starts.
            _service.UpdateConfiguration(out exitCode);
            // The handler is attached before StartWatcher so an image raised early is not missed.
            _service.ZenvirioImageReceived += (sender, e) => _received.Add(e.Image);
            _service.StartWatcher();
            return new FileIniDataParser().ReadFile(Path.Combine(_programFolder, ZenvirioService.INI_FILE))["INFO"]["Export_Path"];
        }

        private ZenvirioImage NextImage()
        {
            ZenvirioImage image;
            // Waits up to 15 seconds for the next image and fails the test if none comes.
            Assert.True(_received.TryTake(out image, 15000), "no image was received");
            return image;
        }

        [Fact]
        public void UpdateConfiguration_WritesBothIniFilesInTheProgramFolderKeepingOtherKeys()
        {
            var parser = new FileIniDataParser();
            // A prior .ini with a stale App_Name and an own key shows that the INFO keys are
            // updated in place and other keys kept.
            File.WriteAllText(Path.Combine(_programFolder, ZenvirioService.INI_FILE), "[INFO]\nApp_Name=old\nOwn_Key=kept\n");
            InstallImagingProgram();
            int exitCode;

            var message = new ZenvirioService().UpdateConfiguration(out exitCode);

            Assert.Equal(0, exitCode);
            Assert.Equal(string.Empty, message);
            var first = parser.ReadFile(Path.Combine(_programFolder, ZenvirioService.INI_FILE))["INFO"];
            Assert.Equal("BrilaVo cephalometric", first["App_Name"]);
            Assert.Equal("kept", first["Own_Key"]);
            // Full name, birth date, CEPH and a five-digit number, as in the "Jane
            // Doe_19791216_CEPH_00013.jpg" used further down.
            Assert.Equal("[%PatFullName]_[%PatBirthdate]_CEPH_[%N5]", first["Exp_File_Name"]);
            var second = parser.ReadFile(Path.Combine(_programFolder, ZenvirioService.INI_FILE2))["INFO"];
            Assert.Equal("BrilaVo CBCT", second["App_Name"]);
            // Both .ini files name the same export folder, and that folder exists afterwards.
            Assert.Equal(first["Export_Path"], second["Export_Path"]);
            Assert.True(Directory.Exists(first["Export_Path"]));
        }

        [Fact]
        public void UpdateConfiguration_WithoutAnInstallPathGivesTheError()
        {
            int exitCode;

            // No registry values are installed, so the install path cannot be found: exit code -1
            // and no file is written in the program folder.
            var message = new ZenvirioService().UpdateConfiguration(out exitCode);

            Assert.Equal(-1, exitCode);
            Assert.StartsWith("Zenvirio install path can not be determined or invalid.", message);
            Assert.Empty(Directory.GetFiles(_programFolder));
        }

        [Fact]
        public void Watcher_DicomBatchArrivesAsOneZipWithTheFirstFilesPatient()
        {
            var export = StartWatching();
            var first = Path.Combine(export, "1.dcm");
            var second = Path.Combine(export, "2.dcm");
            DicomFiles.Write(first, "Doe^Jane", "19791216", "F");
            Thread.Sleep(300);
            // Two files written 300 ms apart are expected as one zip, with the patient taken from
            // the first, so Roe's data is not used.
            DicomFiles.Write(second, "Roe^Rick", "19800101", "M");

            var image = NextImage();

            using (var zip = ZipFile.OpenRead(image.FileName))
            {
                Assert.Equal(new[] { "1.dcm", "2.dcm" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
            }
            // PN "Doe^Jane" splits into last name Doe and first name Jane, DA 19791216 becomes
            // 16.12.1979, and sex F gives Gender 1.
            Assert.Equal("Jane", image.FirstName);
            Assert.Equal("Doe", image.LastName);
            Assert.Equal("16.12.1979", image.DateOfBirth);
            Assert.Equal(1, image.Gender);
            // The source .dcm files are gone once they are zipped.
            Assert.False(File.Exists(first) || File.Exists(second));
        }

        [Fact]
        public void ProcessImages_ABatchWhoseFirstFileCouldNotBeReadIsSentWithTheOthers()
        {
            // The file can lie outside any watched folder, since ProcessImages is called directly.
            var file = Path.Combine(_programFolder, "1.dcm");
            DicomFiles.Write(file, "Doe^Jane", "19791216", "F");
            var service = new ZenvirioService();
            service.ZenvirioImageReceived += (sender, e) => _received.Add(e.Image);

            // ProcessFiles hands on a null for each .dcm file that could not be read.
            service.ProcessImages(new List<ZenvirioImage> { null, new ZenvirioImage { FileName = file, FirstName = "Jane" } });

            var image = NextImage();
            Assert.Equal("Jane", image.FirstName);
            // The null entry is passed over and the remaining file is still zipped and raised.
            Assert.EndsWith(".zip", image.FileName);
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void Watcher_JpegWithSidecarTakesTheSidecarsPatient()
        {
            var export = StartWatching();
            // Sidecar .ini named like the image, keyed by DICOM tags: (0010,0010) name,
            // (0010,0030) birth date, (0010,0040) sex.
            File.WriteAllText(Path.Combine(export, "XXX000001.ini"), "[INFO]\n(0008,0050) = \"XXX000001\"\n(0010,0010) = \"Jane Doe\"\n(0010,0030) = \"19791216\"\n(0010,0040) = \"F\"\n");
            File.WriteAllBytes(Path.Combine(export, "XXX000001.jpg"), new byte[] { 0xFF, 0xD8, 0xFF });

            var image = NextImage();

            Assert.Equal(Path.Combine(export, "XXX000001.jpg"), image.FileName);
            // The sidecar's whole name goes into FirstName, unsplit.
            Assert.Equal("Jane Doe", image.FirstName);
            Assert.Equal("16.12.1979", image.DateOfBirth);
            Assert.Equal(1, image.Gender);
            ZenvirioImage other;
            // The sidecar itself must not be raised; a half-second wait checks that no second
            // image follows.
            Assert.False(_received.TryTake(out other, 500), "the sidecar was raised as an image");
        }

        [Fact]
        public void Watcher_JpegWithoutSidecarTakesThePatientFromItsName()
        {
            var export = StartWatching();
            // Underscore-separated name: Jane, Doe, then year, month and day give 16.12.1979.
            File.WriteAllBytes(Path.Combine(export, "Jane_Doe_1979_12_16_01.jpg"), new byte[] { 0xFF, 0xD8, 0xFF });

            var image = NextImage();

            Assert.Equal("Jane", image.FirstName);
            Assert.Equal("Doe", image.LastName);
            Assert.Equal("16.12.1979", image.DateOfBirth);
            // IniFile stays null when there is no sidecar.
            Assert.Null(image.IniFile);

            // The configured export name, whose sequence number gives no month.
            File.WriteAllBytes(Path.Combine(export, "Jane Doe_19791216_CEPH_00013.jpg"), new byte[] { 0xFF, 0xD8, 0xFF });

            // DateOfBirth is left null rather than set from a wrongly read date.
            Assert.Null(NextImage().DateOfBirth);
        }

        [Fact]
        public void ZenvirioImage_AgeGenderAndFullNameRules()
        {
            var today = DateTime.Today;
            // Age is read from a dd.MM.yyyy date, the format Age parses.
            Func<DateTime, int> age = born => new ZenvirioImage { DateOfBirth = born.ToString("dd.MM.yyyy") }.Age;

            Assert.Equal(30, age(today.AddYears(-30)));
            // Whole years are counted: born exactly 30 years ago gives 30, one day later gives 29
            // since the birthday is still ahead.
            Assert.Equal(29, age(today.AddYears(-30).AddDays(1)));
            // No birth date gives 0; a date in another format throws FormatException.
            Assert.Equal(0, new ZenvirioImage().Age);
            Assert.Throws<FormatException>(() => new ZenvirioImage { DateOfBirth = "1979-12-16" }.Age);

            // Sex is trimmed but compared case-sensitively: " M " gives 0, "m" gives 1, and a
            // missing sex also gives 1.
            Assert.Equal(0, new ZenvirioImage { Sex = " M " }.Gender);
            Assert.Equal(1, new ZenvirioImage { Sex = "m" }.Gender);
            Assert.Equal(1, new ZenvirioImage().Gender);

            // FullName puts the last name first.
            Assert.Equal("Doe Jane", new ZenvirioImage { FirstName = "Jane", LastName = "Doe" }.FullName);
        }
    }
}
