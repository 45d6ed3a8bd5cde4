/*
 * Connects an imaging viewer's export folder to event subscribers. The constructor sets up the
 * shared and export folders and finds the viewer folder through the registry. UpdateConfiguration
 * then writes two INI files that send the viewer's exports to that folder, and StartWatcher begins
 * watching it. Each accepted file change queues its path in the static _files list and restarts a
 * one-shot timer, so ProcessFiles runs once changes have stopped for two seconds. ProcessFiles
 * zips the batch's DICOM files into one event and raises one event per JPEG or PNG file, taking
 * patient data from a matching .ini sidecar or else from the file name.
 */
using WelneVia;
using WelneVia.Services;
using Dicom;
using Dicom.Imaging;
using IniParser;
using IniParser.Model;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;


namespace ValneNixZenvirio
{
    public class ZenvirioService
    {
        #region Prop

        /// <summary>
        /// Raised once per batch for the zipped DICOM files and once per image file; handlers run
        /// on the timer's thread-pool thread, not the caller's.
        /// </summary>
        public event EventHandler<ZenvirioImageArgs> ZenvirioImageReceived;

        public const string PARTNER_NAME = "BrilaVo";
        public const string INI_FILE = "3rdPtyCfg_BrilaVo.ini";
        public const string INI_FILE2 = "3rdPtyCfg_BrilaVo2.ini";
        public const string EXPORT_FOLDER = "ZenvirioExport\\";
        public const string WATCHER_LOG_FILE = "ZenvirioServiceWatcher.log";
        public const string DB_PATH = "Shared\\SFPA\\PatDocDB.mdb";

        private FileSystemWatcher _watcher;
        private Timer _timer;
        /// <summary>
        /// Quiet period after the last accepted change before the batch is processed; each new
        /// change pushes processing back by this much.
        /// </summary>
        private readonly int MinProcessingIntervalMs = 2000;
        /// <summary>
        /// Static and shared by every instance; watcher callbacks and the timer thread add to it and
        /// take it under a lock on the list.
        /// </summary>
        public static List<string> _files = new List<string>();
        /// <summary>
        /// Extensions handled as single images; .dcm and .ini paths never match, so only these
        /// raise per-file events.
        /// </summary>
        private readonly string[] JpegExts = new[] { ".jpg", ".jfif", ".jpe", ".jpeg", ".png" };
        private readonly string DcmExt = ".dcm";
        private readonly string IniExt = ".ini";

        string _myDocsDir = "";
        string _ZenvirioDir = "";
        string _exportDir = "";
        string _databasePath = "";
        #endregion Prop

        public ZenvirioService()
        {
            // Everything the service writes lives under CommonDocuments plus PARTNER_NAME; the
            // folder is created if absent, and the shared log path is set before any later step
            // logs.
            _myDocsDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments, Environment.SpecialFolderOption.None);
            _myDocsDir = Path.Combine(_myDocsDir, PARTNER_NAME);

            if (!Directory.Exists(_myDocsDir)) Directory.CreateDirectory(_myDocsDir);
            LogHelper.LogFilePath = Path.Combine(_myDocsDir, WATCHER_LOG_FILE);

            // EXPORT_FOLDER ends in a backslash, so _exportDir does too; this is the path written
            // into both INI files and the one StartWatcher watches.
            _exportDir = Path.Combine(_myDocsDir, EXPORT_FOLDER);
            if (!Directory.Exists(_exportDir)) Directory.CreateDirectory(_exportDir);

            string installPath = GetZenvirioInstallPath();
            // appPath is expected to be a file path, so its folder becomes the viewer directory;
            // an empty result leaves _ZenvirioDir empty and UpdateConfiguration then reports an
            // error.
            if (!string.IsNullOrWhiteSpace(installPath))
                _ZenvirioDir = Path.GetDirectoryName(installPath);
        }

        /// <summary>
        /// Returns the appPath registry value for the profile whose folder is the parent of this
        /// process's Personal folder, or an empty string when no profile matches, the key is absent
        /// or a registry call throws (the error is logged).
        /// </summary>
        public string GetZenvirioInstallPath()
        {
            string path = string.Empty;
            try
            {
                DirectoryInfo commonDocs = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.None));
                RegistryKey hklm = Registry.LocalMachine;
                using (RegistryKey hkProfileList = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList"))
                {
                    // Each ProfileList subkey is named by a SID and stores that profile's folder
                    // in ProfileImagePath, which is how the running user's SID is found.
                    foreach (var userSid in hkProfileList.GetSubKeyNames())
                    {
                        using (var userKey = hkProfileList.OpenSubKey(userSid))
                        {
                            var k = userKey.GetValue("ProfileImagePath");
                            if (k != null && k.ToString() == commonDocs.Parent.FullName)
                            {
                                // The SID is the last segment of the key's full name; the loop
                                // does not stop at a match, so if several profiles match, the last
                                // one read sets the path.
                                var userId = userKey.Name.Substring(userKey.Name.LastIndexOf('\\') + 1);
                                using (RegistryKey userHive = Registry.Users.OpenSubKey(userId, true))
                                using (RegistryKey registryKey = userHive.OpenSubKey(@"Software\ZENVIRIO\RayMAGE\Settings"))
                                {
                                    if (registryKey != null)
                                    {
                                        path = registryKey.GetValue("appPath", string.Empty).ToString();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogMessageWithDate(String.Format("GetZenvirioInstallPath error: {0}", ex));
            }
            return path;
        }

        /// <summary>
        /// Returns an empty string with configExitCode 0 on success, or a user-facing message with
        /// code -1 when the viewer folder is unknown or missing. An exception while writing is only
        /// logged: the code stays -1 and the returned message is empty.
        /// </summary>
        public string UpdateConfiguration(out int configExitCode)
        {
            configExitCode = -1;
            string errorMsg = string.Empty;
            try
            {
                if (!string.IsNullOrWhiteSpace(_ZenvirioDir) && Directory.Exists(_ZenvirioDir))
                {
                    var parser = new FileIniDataParser();
                    string filePath = Path.Combine(_ZenvirioDir, INI_FILE);
                    // An existing file is read first so its other content is kept; only the INFO
                    // keys set below are overwritten, which lets the call be repeated.
                    var iniData = File.Exists(filePath) ? parser.ReadFile(filePath) : new IniData();
                    var keyDataCol = iniData["INFO"];
                    keyDataCol["App_Name"] = "BrilaVo cephalometric";
                    // Export_Path must be the folder StartWatcher watches, or exported files are
                    // never seen.
                    keyDataCol["Export_Path"] = _exportDir;
                    keyDataCol["NNT_Command"] = @"Version2 | FormatJPG | IMGSEL3D_CEPH+2D_CEPH+2D_GENERICIMG | SaveAllImages | NoUserSelectImgType | AddINIFile  | RLS";
                    // The pattern's parts are joined by underscores, the separator ProcessFiles
                    // splits a file name on when no sidecar supplies a name.
                    keyDataCol["Exp_File_Name"] = @"[%PatFullName]_[%PatBirthdate]_CEPH_[%N5]";
                    keyDataCol["Hide_App"] = "0";

                    keyDataCol["2D_Image_Type"] = "Default";
                    keyDataCol["3D_Image_Type"] = "Default";
                    parser.WriteFile(filePath, iniData);

                    //INI_FILE2
                    filePath = Path.Combine(_ZenvirioDir, INI_FILE2);
                    iniData = File.Exists(filePath) ? parser.ReadFile(filePath) : new IniData();
                    var keyDataCol2 = iniData["INFO"];
                    keyDataCol2["App_Name"] = "BrilaVo CBCT";
                    keyDataCol2["Exp_File_Name"] = "[%Default]";
                    keyDataCol2["Export_Path"] = _exportDir;
                    keyDataCol2["NNT_Command"] = "Version2 | SingleFile | SaveOriginalAxials | FormatDICOM | NoUserSelectImgType | RLS";
                    keyDataCol2["Hide_App"] = "0";
                    keyDataCol2["Export_Patient_Data"] = "0";
                    keyDataCol2["Run_Stand_Alone"] = "0";

                    keyDataCol2["2D_Image_Type"] = "Not_used";
                    keyDataCol2["3D_Image_Type"] = "Default";
                    parser.WriteFile(filePath, iniData);

                    // Reached only after both files have been written.
                    configExitCode = 0;
                }
                else
                {
                    errorMsg = "Zenvirio install path can not be determined or invalid.\nPlease try to reinstall Zenvirio and restart BrilaVo bridge.";
                    LogHelper.LogMessageWithDate(errorMsg);
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogMessageWithDate(String.Format("UpdateConfiguration error: {0}", ex));
            }
            return errorMsg;
        }

        public void StartWatcher()
        {
            try
            {
                // Stopping first means a repeated call replaces the watcher instead of leaving an
                // old one raising events as well.
                StopWatcher();

                _watcher = new FileSystemWatcher(_exportDir) { IncludeSubdirectories = true };

                // watch for all changes in specified directory
                _watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.LastAccess | NotifyFilters.FileName | NotifyFilters.DirectoryName
                                            | NotifyFilters.Attributes | NotifyFilters.Size | NotifyFilters.CreationTime | NotifyFilters.Security;

                // Only Changed is handled; writes to a file can raise it several times, and
                // InputFolder_Changed drops paths already queued.
                _watcher.Changed += new FileSystemEventHandler(InputFolder_Changed);
                _watcher.EnableRaisingEvents = true;
                LogHelper.LogMessageWithDate($"{DateTime.Now} Start Watcher success");
            }
            catch (Exception ex)
            {
                LogHelper.LogMessageWithDate(String.Format("StartWatcher error: {0}", ex));
            }
        }

        public void StopWatcher()
        {
            // Does nothing when no watcher exists; events are switched off before the handler is
            // removed and the watcher disposed.
            if (_watcher != null)
            {
                _watcher.EnableRaisingEvents = false;
                _watcher.Changed -= new FileSystemEventHandler(InputFolder_Changed);
                _watcher.Dispose();
                _watcher = null;
            }
        }

        private void InputFolder_Changed(object sender, FileSystemEventArgs e)
        {
            // Paths already waiting in the batch and directory paths are ignored.
            if (_files.Contains(e.FullPath) || FileService.IsDirectory(e.FullPath)) return;

            try
            {
                //Is file locked (In Use)? If not, then BrilaVo is ready to handle this file, if yes then  ZenvirioService needs to wait
                Thread.Sleep(100);
                // Opening for read while allowing only other readers fails with IOException while
                // a writer still holds the file; that change is then dropped, and the file is
                // picked up only if a later Changed event finds it free.
                using (File.Open(e.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read)) { }
            }
            catch (IOException) //File is locked (In Use)
            {
                return;
            }

            var msg = string.Format("Watcher: {0} {1}", e.FullPath, e.ChangeType);
            LogHelper.LogMessageWithDate($"\n{DateTime.Now} - {msg}\n");

            lock (_files) _files.Add(e.FullPath);

            // The timer is created once with no due time and reused; Change(interval, -1) re-arms
            // it as one-shot, so a burst of changes leads to a single ProcessFiles call two
            // seconds after the last one.
            if (_timer == null)
                _timer = new Timer(new TimerCallback(ProcessFiles));

            _timer.Change(MinProcessingIntervalMs, -1);
        }

        /// <summary>
        /// Takes every queued path at once under the lock, so paths added while a batch is
        /// processed go into the next batch.
        /// </summary>
        public void ProcessFiles(object obj)
        {
            if (_files != null && _files.Count > 0)
            {
                // all images received so far
                List<ZenvirioImage> myImageList;
                lock (_files)
                {
                    // These wrappers carry only the path at this point; patient fields are filled
                    // below according to the file type.
                    myImageList = _files.Select(x => new ZenvirioImage() { FileName = x }).ToList();
                    _files.Clear();
                }
                // Each .dcm path, matched case-insensitively, is parsed into an image; files that
                // cannot be read become null entries, which ProcessImages drops.
                List<ZenvirioImage> dcmImages = myImageList.Where(x => Path.GetExtension(x.FileName)?.Trim().ToLowerInvariant() == DcmExt)
                                                        .Select(m => ProcessDcmFile(m.FileName)).ToList();

                // send dcm
                ProcessImages(dcmImages);

                // Equal counts mean the batch held only DICOM files. Otherwise the loop walks the
                // whole batch, and .dcm and .ini entries fail the extension check.
                if (dcmImages.Count != myImageList.Count)
                {
                    foreach (var image in myImageList)
                    {
                        var nameWithoutExt = Path.GetFileNameWithoutExtension(image.FileName);
                        var ext = Path.GetExtension(image.FileName)?.Trim().ToLowerInvariant();
                        if (!string.IsNullOrWhiteSpace(nameWithoutExt) && JpegExts.Contains(ext))
                        {
                            // XXX000001.ini
                            var currentFilePath = Path.ChangeExtension(image.FileName, IniExt);
                            if (File.Exists(currentFilePath))
                            {
                                image.IniFile = currentFilePath;
                                try
                                {
                                    FileIniDataParser parser = new FileIniDataParser();
                                    var validIni = parser.ReadFile(currentFilePath);
                                    var infoSection = validIni["INFO"];
                                    /* XXX000001.ini
            (0008,0010) = "Cef"
            (0008,0020) = "20180125"
            (0008,0030) = "094017"
            (0008,0050) = "XXX000001"
            (0008,1140) = "CEF.PanX 3T"
            (0010,0010) = "Jane Doe"
            (0010,0020) = "10d37"
            (0010,0030) = "19791216"
            (0010,0040) = "F"
            (0010,4000) = ""
            (0010,4005) = "20150724"
            (0010,4006) = "165600"
            (0020,0010) = "102"
            (0020,000d) = "102.20180125094017378"
            (0020,000e) = "1.2.392.200094.1.102.20180125094017378"*/

                                    string[] fullName = infoSection["(0010,0010)"].Trim().Trim('"').Split('^'); //Jane^Doe
                                    // The name value is split on '^': the first part becomes
                                    // FirstName and the second, if present, LastName. A missing
                                    // key makes Trim throw, which is caught and logged.
                                    image.FirstName = fullName[0];
                                    if (fullName.Length > 1 && string.IsNullOrWhiteSpace(image.LastName)) image.LastName = fullName[1];
                                    image.Sex = infoSection["(0010,0040)"]?.Trim().Trim('"');

                                    // A yyyyMMdd sidecar date is stored as dd.MM.yyyy, the form
                                    // Age parses. If parsing fails, the error is logged; since the
                                    // name is already set, the file-name fallback does not run and
                                    // the birth date stays empty.
                                    DateTime dob = DateTime.ParseExact(infoSection["(0010,0030)"].Trim('"'), "yyyyMMdd", null);
                                    image.DateOfBirth = dob.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
                                }
                                catch (Exception ex)
                                {
                                    LogHelper.LogMessageWithDate(String.Format("ProcessFiles error: {0}", ex));
                                }
                            }

                            // Jane_Doe_1979_12_16_01
                            if (string.IsNullOrWhiteSpace(image.FirstName))
                            {
                                // Jane_Doe || Jane_Doe_1979 || Jane_Doe_1979_12 || Jane_Doe_1979_12_27
                                string[] nameSections = nameWithoutExt.Trim().Split('_'); //Jane^Doe || Jane^Doe^1979 || Jane^Doe^1979^12 || Jane^Doe^1979^12^27
                                image.FirstName = nameSections[0];
                                if (nameSections.Length > 1 && string.IsNullOrWhiteSpace(image.LastName)) image.LastName = nameSections[1];

                                // Missing date parts default to last year, this month and
                                // yesterday's day number; a part that fails to parse becomes 0.
                                // Example: Jane_Doe_1979_12_16_01 gives 1979, 12 and 16, so
                                // 16.12.1979; the trailing 01 is ignored.
                                int year = DateTime.Now.Year - 1;
                                if (nameSections.Length > 2) int.TryParse(nameSections[2], out year);
                                int month = DateTime.Now.Month;
                                if (nameSections.Length > 3) int.TryParse(nameSections[3], out month);
                                int day = DateTime.Now.Day - 1;
                                if (nameSections.Length > 4) int.TryParse(nameSections[4], out day);

                                // Values are only raised to 1, never lowered; parts that make no
                                // date, such as a month above 12 or a day past the month's end,
                                // leave the birth date empty.
                                if (year < 1) year = 1;
                                if (month < 1) month = 1;
                                if (day < 1) day = 1;

                                DateTime birthDay;
                                // A birth date already taken from the sidecar is kept; otherwise
                                // the zero-padded parts, such as 19791216, must form a real date.
                                if (string.IsNullOrWhiteSpace(image?.DateOfBirth) && DateTime.TryParseExact(
                                    $"{year:D4}{month:D2}{day:D2}", "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out birthDay))
                                {
                                    image.DateOfBirth = birthDay.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
                                }
                            }
                            // Image files without a sex in the sidecar's (0010,0040) are sent as "M".
                            if (string.IsNullOrWhiteSpace(image.Sex)) image.Sex = "M";
                            // One event per image file, raised after all its fields are filled.
                            ZenvirioImageReceived?.Invoke(this, new ZenvirioImageArgs(image));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The first readable image's data stands for the whole zip; null entries, the files that
        /// could not be read, are left out.
        /// </summary>
        public void ProcessImages(List<ZenvirioImage> images)
        {
            if (images != null && images.Any(x => x != null))
            {
                // Duplicate paths are zipped only once.
                List<string> filePaths = images.Where(x => x != null).Select(x => x.FileName).Distinct().ToList();

                ZenvirioImage image0 = images.First(x => x != null);
                // The archive path returned by FileService.ZipFiles replaces the first image's
                // FileName, so handlers receive the zip rather than a .dcm file, with that image's
                // patient data.
                image0.FileName = FileService.ZipFiles(filePaths, _myDocsDir);
                // Source files are deleted once zipped; paths already gone are skipped.
                foreach (string file in filePaths)
                {
                    if (File.Exists(file))
                    {
                        File.Delete(file);
                    }
                }
                ZenvirioImageReceived?.Invoke(this, new ZenvirioImageArgs(image0));
            }
        }

        #region Dicom file

        /// <summary>
        /// Returns null when the path is blank or missing, or when opening the DICOM file throws.
        /// An exception after the image is created, such as a birth date not in yyyyMMdd form, is
        /// logged and the partly filled image is returned.
        /// </summary>
        private ZenvirioImage ProcessDcmFile(string filePath)
        {
            ZenvirioImage image = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
                {
                    DicomImage dcm = new DicomImage(filePath);
                    image = new ZenvirioImage();
                    image.FileName = filePath;

                    // Each tag's first value is read; the name fields stay unset when no person
                    // name comes back.
                    var person = dcm.Dataset.Get<DicomPersonName>(DicomTag.PatientName, 0);
                    if (person != null)
                    {
                        image.FirstName = person.First;
                        image.LastName = person.Last;
                    }

                    var birthDay = dcm.Dataset.Get<string>(DicomTag.PatientBirthDate, 0);

                    if (!string.IsNullOrWhiteSpace(birthDay))
                    {
                        // An 8-digit DICOM DA value, e.g. "19791216", is rewritten as "16.12.1979"
                        // for ZenvirioImage.Age.
                        DateTime birthDayObj = DateTime.ParseExact(birthDay, "yyyyMMdd", null);
                        image.DateOfBirth = birthDayObj.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

                    }
                    // The DICOM sex value is kept as read; when it is empty, Sex stays null, which
                    // Gender maps to 1.
                    var sex = dcm.Dataset.Get<string>(DicomTag.PatientSex, 0);
                    if (!string.IsNullOrWhiteSpace(sex))
                    {
                        image.Sex = sex;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogMessageWithDate(String.Format("ProcessDcmFile error: {0}", ex));
            }
            return image;
        }
        #endregion Dicom file

        /// <summary>
        /// Opens the viewer's Access database under _ZenvirioDir through the Jet 4.0 OLE DB
        /// provider and reads every column of every Patients row as text.
        /// </summary>
        private void ReadDataFromDB()
        {
            _databasePath = Path.Combine(_ZenvirioDir, DB_PATH);
            using (OleDbConnection cn = new OleDbConnection("Data Source=" + _databasePath + ";Provider=Microsoft.Jet.OLEDB.4.0;Persist Security Info=True"))
            {
                cn.Open();

                string querystring = "select * from Patients";
                using (OleDbCommand viewcommand = cn.CreateCommand())
                {
                    viewcommand.CommandText = querystring;
                    using (OleDbDataReader reader = viewcommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            for (int x = 0; x < reader.FieldCount; x++)
                            {
                                var colVal = reader[x].ToString();

                            }
                        }
                    }
                }
            }
        }
    }
}
