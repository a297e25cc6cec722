/*
 * Runs a self-replacing update in up to three processes, each showing progress in a read-only log
 * box while a background thread does the work. With no arguments it compares the local version XML
 * with the server's, unzips a newer package to a temp folder and starts the extracted updater with
 * -install. That copy waits for this process, replaces the original folder with its own files and
 * starts the new copy there with -install2. The -install2 copy waits for the temp copy, deletes
 * the temp folder and runs the installed-product check.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using PELDEBEX.Library.Version;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Zip;
using static PELDEBEX.Deploy.AutoUpdate.AutoUpdateUtils;

namespace PELDEBEX.Deploy.AutoUpdate
{
    /// <summary>
    ///     Summary description for FormMain.
    /// </summary>
    public partial class FrmMain : Form
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
        /// <summary>
        /// Raw command-line arguments. Index 0 picks the mode; for the install modes, index 1 is
        /// the process id to wait for and index 2 is a folder path.
        /// </summary>
        private readonly string[] _arguments;
        /// <summary>
        /// Filled by PrepareDeploymentInfo before any download; package names from the version XML
        /// are appended to this base URL.
        /// </summary>
        private string _filesBaseUrl;
        private string _versionXmlUrl;
        /// <summary>
        /// Local version read from VERSION_XML by PrepareClientUpdate; DownloadNewVersion compares
        /// the server's version against it.
        /// </summary>
        private VersionInfo _currentVersion;
        /// <summary>
        /// Cached delegate that LogLine uses to marshal calls onto the UI thread, created on the
        /// first cross-thread call.
        /// </summary>
        private AppendLineDelegate _logLine;

        public FrmMain(string[] args)
        {
            _arguments = args;

            InitializeComponent();
            PrepareTitle();

            Load += FrmMain_Load;
        }

        /// <summary>
        ///     The name of the product.
        /// </summary>
        /// <remarks>Used in dialogs.</remarks>
        private string GetProductName()
        {
            // When the configuration came from the built-in defaults this is null, and the string
            // concatenations in callers then treat it as empty.
            return AutoUpdateUtils.GetAutoUpdateConfiguration().ProductBaseName;
        }

        /// <summary>
        ///     Initialize dialog box title.
        /// </summary>
        private void PrepareTitle()
        {
            Text = GetProductName() + " 自動更新";
        }

        /// <summary>
        ///     Log line to the dialog.
        /// </summary>
        /// <param name="line"></param>
        private void LogLine(string line)
        {
            // The worker thread calls this, so the append is posted to the UI thread with
            // BeginInvoke, which returns without waiting for it.
            if (InvokeRequired)
            {
                _logLine ??= LogLineCore;

                BeginInvoke(_logLine, [line]);
                return;
            }

            LogLineCore(line);
        }

        private void LogLineCore(string line)
        {
            // A separator is added only between lines, so the box never starts with an empty line.
            if (!string.IsNullOrEmpty(textLog.Text))
            {
                textLog.Text += Environment.NewLine;
            }

            var selectionStart = textLog.Text.Length;
            textLog.Text += line;
            // Placing the caret at the start of the new line and scrolling to it keeps the latest
            // entry visible.
            textLog.SelectionStart = selectionStart;
            textLog.SelectionLength = 0;

            textLog.ScrollToCaret();
        }

        private delegate void AppendLineDelegate(string line);

        #region Loading

        private void FrmMain_Load(object? sender, EventArgs e)
        {
            // Runs the update off the UI thread so the form keeps painting while downloads and
            // waits block. IsBackground keeps this thread from holding the process open once the
            // form closes.
            new Thread(Start)
            {
                IsBackground = true,
                Name = "FrmMain_Init"
            }.Start();
        }

        /// <summary>
        /// The current version and the server URLs must be loaded before any mode runs. No
        /// arguments means download mode, and a first argument of -install or -install2 selects the
        /// copy or cleanup stage. Any other first argument does nothing further.
        /// </summary>
        private void Start()
        {
            // Prepare the client update.

            PrepareClientUpdate();

            // Prepare production environment information.

            PrepareDeploymentInfo();

            // Check the arguments.

            if (_arguments.Length == 0)
            {
                // Mode: downloading new version.

                DownloadNewVersion();

                return;
            }

            if (_arguments[0] == "-install")
            {
                // Mode: installing the new version.

                Install();

                return;
            }

            if (_arguments[0] == "-install2")
            {
                // Mode: installing the new version.

                Install2();

                return;
            }

            // Invalid arguments.
        }

        /// <summary>
        ///     Prepare the client update.
        /// </summary>
        private void PrepareClientUpdate()
        {
            // Initialize.

            LogLine($"{GetProductName()}の更新を開始する...");

            // DialogFinish exits the process after a pause, so a missing file never reaches the
            // deserialization below.
            if (!File.Exists(VERSION_XML))
            {
                LogLine("現在のバージョン情報XMLがない。");

                DialogFinish();
            }

            _currentVersion = XmlDataClass.FromXmlFile<VersionInfo>(VERSION_XML);

            LogLine($"現在のバージョンが{_currentVersion.Major}.{_currentVersion.Minor}.{_currentVersion.Build}");
        }

        /// <summary>
        ///     Prepare production environment information.
        /// </summary>
        private void PrepareDeploymentInfo()
        {
            // A failure loading the configuration is reported and ends the process.
            try
            {
                LogLine($"{GetProductName()}自動更新情報を準備...");

                var config = AutoUpdateUtils.GetAutoUpdateConfiguration();

                _filesBaseUrl = config.PackageBaseUrl;
                _versionXmlUrl = config.VersionXmlUrl;
            }
            catch
            {
                LogLine("更新情報が不正である。");
                DialogFinish();
            }
        }

        /// <summary>
        ///     Mode: downloading new version.
        /// </summary>
        private void DownloadNewVersion()
        {
            LogLine("最新版確認中...");

            // Get remote version info.

            string versionXmlFile = null;

            // On a failed download DialogFinish terminates the process, so versionXmlFile is never
            // null when it is parsed below.
            try
            {
                versionXmlFile = DownloadFile(_versionXmlUrl);
            }
            catch
            {
                LogLine("サーバに最新版がない。");
                DialogFinish();
            }

            var remoteVersion = XmlDataClass.FromXmlFile<VersionInfo>(versionXmlFile);
            Disk.SafeDelete(versionXmlFile);

            LogLine("最新バージョン：" + GetProductName());

            // An equal or older server version skips the download and goes straight to the
            // installed-product check in DialogFinishOld.
            if (remoteVersion.CompareTo(_currentVersion) <= 0)
            {
                // New version is not found.

                DialogFinishOld();
                return;
            }

            LogLine(GetProductName() + "は最新版ではない、ダウンロード中...");

            // The relative package name from the server XML is appended directly, so the base URL
            // needs its trailing slash.
            var packageUrl = _filesBaseUrl + remoteVersion.ServerAutoUpdatePackage;

            string packageFileTempFile = null;
            try
            {
                packageFileTempFile = DownloadFile(packageUrl);
            }
            catch
            {
                LogLine("サーバからクライアント更新ファイルをダウンロードできない。");
                DialogFinish();
            }

            LogLine(GetProductName() + "ダウンロード完了");

            // A fresh temp folder receives the unzipped package, which must contain the updater
            // executable launched below.
            var tempFolder = Disk.GetTempFolder();
            Directory.CreateDirectory(tempFolder);

            try
            {
                IZipService service = new ZipService();
                service.ExtractToDirectory(packageFileTempFile, tempFolder);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to download to: {packageFileTempFile}", packageFileTempFile);
                LogLine("解凍失敗：" + GetProductName());
                DialogFinish();
            }

            Disk.SafeDelete(packageFileTempFile);

            LogLine(GetProductName() + "の更新インストールを開始する。");

            using (var p = new Process())
            {
                var sFile = Path.Combine(tempFolder, "PELDEBEX.AuUpd.Cnt.exe");
                // Passes this process's id so the new copy can wait for it to exit, plus the
                // quoted folder to replace. For id 1234 and folder C:\Apps\Tool the arguments are
                // -install 1234 "C:\Apps\Tool".
                var sArguments = "-install " + Process.GetCurrentProcess().Id + " \"" + Environment.CurrentDirectory + "\"";

                p.StartInfo = new ProcessStartInfo(sFile, sArguments);
                if (!p.Start())
                {
                    LogLine(GetProductName() + "の更新インストールが起動失敗しました。");
                    DialogFinish();
                }

                // Successful.
                DialogFinish();
            }
        }

        /// <summary>
        ///     Mode: installing the new version.
        /// </summary>
        private void Install()
        {
            LogLine(GetProductName() + "クライアント更新プロセスが開始された。");

            // Wait for the main application to close.

            if (!WaitProcess(Convert.ToInt32(_arguments[1])))
            {
                LogLine(GetProductName() + "がまだ終了できません。処理をキャンセルする。");
                DialogFinish();
            }

            LogLine(GetProductName() + "インストールファイルを準備...");

            try
            {
                // This copy runs from the temp folder, because Program sets the current directory
                // to the executable's folder. The original folder's files are deleted, then the
                // whole unpacked package is copied over them.
                Disk.DeleteAllFiles(_arguments[2]);
                Disk.CopyDirectory(Environment.CurrentDirectory, _arguments[2]);
            }
            catch
            {
                LogLine("ファイル取扱エラー、" + GetProductName() + "は壊れた部分がある。");
                DialogFinish();
            }

            LogLine(GetProductName() + "の更新インストールを開始する。");

            using (var p = new Process())
            {
                var file = Path.Combine(_arguments[2], "PELDEBEX.AuUpd.Cnt.exe");
                // The roles reverse here: the newly installed copy receives this temp process's id
                // and the temp folder, which it deletes once this process has exited.
                var argument = "-install2 " + Process.GetCurrentProcess().Id + " \"" + Environment.CurrentDirectory + "\"";

                p.StartInfo = new ProcessStartInfo(file, argument);
                if (!p.Start())
                {
                    LogLine(GetProductName() + "の更新インストールが起動失敗しました。");
                    DialogFinish();
                }

                // Successful.
                DialogFinish();
            }
        }

        /// <summary>
        ///     Mode: installing the new version (Cleanup).
        /// </summary>
        private void Install2()
        {
            LogLine(GetProductName() + "クライアント更新プロセスが開始された。");

            // Wait for the main application to close.

            if (!WaitProcess(Convert.ToInt32(_arguments[1])))
            {
                LogLine(GetProductName() + "がまだ終了できません。処理をキャンセルする。");
                DialogFinish();
            }

            LogLine(GetProductName() + "インストールファイルを準備中（Install2）...");
            try
            {
                // Removes the temporary updater folder left by the -install stage, whose process
                // has by now exited or been killed.
                Disk.DeleteAllFiles(_arguments[2], true);
            }
            catch
            {
                LogLine("ファイル取扱エラー、以前の更新ファイルは削除できません。");
                DialogFinish();
            }

            // After cleanup the installed-product check runs, as in download mode when no newer
            // version exists.
            DialogFinishOld();
        }

        /// <summary>
        ///     Wait for the main application process to exit.
        /// </summary>
        /// <param name="pId">The process ID of main application process.</param>
        private bool WaitProcess(int pId)
        {
            Process process;
            // Each wait lasts at most 60000 ms. The whole call can therefore take about two
            // minutes: one minute for a normal exit, then one after Kill.
            const int timeout = 60000;

            // Get process by ID.

            try
            {
                // GetProcessById throws when no process has that id, and that case is treated as
                // already exited.
                process = Process.GetProcessById(pId);

                // And wait for process exited.

                if (SpinWait.SpinUntil(() => process.HasExited, timeout))
                {
                    // Exited.
                    return true;
                }
            }
            catch
            {
                // Process not found. Might be already closed.
                return true;
            }

            // Process is still alive.

            try
            {
                // Kill the process.

                process.Kill();

                // Returns false only when the process survives both the wait and the kill. An
                // exception from Kill falls through to the final return true.
                if (SpinWait.SpinUntil(() => process.HasExited, timeout))
                {
                    // Killed.
                    return true;
                }

                return false;
            }
            catch
            {
            }

            return true;
        }

        private string DownloadFile(string url)
        {
            using var wc = new WebClient();

            // Each call writes to a new temp file whose name has a fixed prefix. Callers own that
            // file and delete it with Disk.SafeDelete after use. WebClient exceptions propagate to
            // the caller's catch.
            var file = Disk.GetTempFileNameWithFullPath(null, "new-setium-autoupdate-setium-client-");
            wc.DownloadFile(url, file);

            return file;
        }

        #endregion Loading

        #region Dialog Popup

        /// <summary>
        ///     Decide next operation after finished.
        /// </summary>
        private void DialogFinish()
        {
            // Keeps the log on screen for ten seconds, then ends the whole process from whichever
            // thread calls it. Callers rely on nothing after this call running.
            Thread.Sleep(10000);
            Environment.Exit(Environment.ExitCode);
        }

        /// <summary>
        /// Checks the installed product's version against the server's. If the user agrees, it
        /// downloads, unpacks and runs the server's full package with -forceinstall and waits for
        /// it to finish. Every path ends the process.
        /// </summary>
        private void DialogFinishOld()
        {
            LogLine("確認を求めます。");

            // Download the latest package information.

            string versionXmlFile = null;

            try
            {
                versionXmlFile = DownloadFile(_versionXmlUrl);
            }
            catch
            {
                LogLine("サーバに最新版がない。");
                DialogFinish();
            }

            var remoteVersion = XmlDataClass.FromXmlFile<VersionInfo>(versionXmlFile);
            Disk.SafeDelete(versionXmlFile);

            LogLine("インストール済みバージョン確認中...");

            // The version comes from the installed product's registry DisplayName. An empty result
            // means neither registry key was found.
            var localVersionInfo = GetMachineProductVersion();
            if (string.IsNullOrWhiteSpace(localVersionInfo))
            {
                LogLine("致命的なエラー、CPへの報告をお願いします。");
                DialogFinish();
            }

            var localVersion = new VersionInfo(remoteVersion.Product, localVersionInfo);

            LogLine("自動更新システム脆弱性修理中...");

            string packageFile = null;
            // Only a strictly newer server version leads to the prompt; an equal or older one ends
            // the process with a message.
            if (remoteVersion.CompareTo(localVersion) > 0)
            {
                // Found a new version.

                var result = MessageBox.Show(
                    this,
                    GetProductName() + @"自動更新システムに脆弱性があり、強制更新が必要、最新版：" + remoteVersion.Version + @"、更新しますか？",
                    GetProductName() + @"脆弱性修理",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question
                );

                if (result == DialogResult.No)
                {
                    LogLine("脆弱性修理がキャンセルされました。");
                    DialogFinish();
                }

                packageFile = remoteVersion.ServerPackage;
            }
            else
            {
                LogLine(GetProductName() + "は最新版です、脆弱性が見つかりません。");
                DialogFinish();
            }

            // Download the new version page.

            LogLine("脆弱性修理ファイルパス：" + packageFile + "、ダウンロード中...");

            var url = _filesBaseUrl + packageFile;

            string packageFileTempPath;
            try
            {
                packageFileTempPath = DownloadFile(url);
            }
            catch
            {
                LogLine("脆弱性修理ファイルパスのダウンロードに失敗しました：" + packageFile + "。");
                DialogFinish();
                return;
            }

            LogLine(GetProductName() + "ダウンロード完了");

            string tempFolder = null;

            try
            {
                tempFolder = Disk.GetTempFolder();
                Directory.CreateDirectory(tempFolder);
                IZipService service = new ZipService();
                service.ExtractToDirectory(packageFileTempPath, tempFolder);
            }
            catch
            {
                LogLine("解凍失敗、脆弱性修理不可能");
                DialogFinish();
            }

            Disk.SafeDelete(packageFileTempPath);

            LogLine(GetProductName() + "の更新インストールを開始する。");

            using (var p = new Process())
            {
                var filename = Path.Combine(tempFolder, "PELDEBEX.AuUpd.Cnt.exe");

                // The package runs with its own temp folder as working directory. This process
                // blocks until it exits so that folder can be deleted afterwards.
                p.StartInfo = new ProcessStartInfo(filename, "-forceinstall")
                {
                    WorkingDirectory = tempFolder
                };

                if (!p.Start())
                {
                    LogLine(GetProductName() + "更新インストールが起動失敗しました。脆弱性修理不可能。");
                    DialogFinish();
                }

                p.WaitForExit();

                Disk.DeleteAllFiles(tempFolder, true);
                // A non-zero exit code is reported as abnormal termination; by this point the temp
                // folder is already removed either way.
                if (p.ExitCode != 0)
                {
                    LogLine(GetProductName() + "脆弱性修理が異常終了しました。");
                    DialogFinish();
                }
            }

            LogLine(GetProductName() + "脆弱性修理終了");

            Environment.ExitCode = 0;

            DialogFinish();
        }

        private static string GetMachineProductVersion()
        {
            return RegGetNameFromProductCode(new Guid("{DCE9169D-EF81-46DB-A95E-06F4CF8966F5}"));
        }

        /// <summary>
        /// Looks first for the per-machine Windows Installer entry under the LocalSystem SID, then
        /// for the Uninstall key. Returns the DisplayName of the first key that exists, or an empty
        /// string when neither does.
        /// </summary>
        private static string RegGetNameFromProductCode(Guid code)
        {
            var productCodeName = RegGetProductCodeName(code);

            using (var rk = Registry.LocalMachine.OpenSubKey(productCodeName))
            {
                if (rk != null)
                {
                    return rk.GetValue("DisplayName").ToString();
                }
            }

            var uninstallName = RegGetUninstallName(code);

            using (var rk = Registry.LocalMachine.OpenSubKey(uninstallName))
            {
                return rk?.GetValue("DisplayName").ToString() ?? string.Empty;
            }
        }

        private static string RegGetUninstallName(Guid code)
        {
            return string.Format(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{0:B}",
                code
            );
        }

        /// <summary>
        /// ToByteArray orders the first three GUID groups little-endian, and each byte's hex digits
        /// are then swapped. A byte 0x4F therefore contributes F4, and the 32-character result
        /// names the product's subkey.
        /// </summary>
        private static string RegGetProductCodeName(Guid code)
        {
            return string.Format(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\{0}\InstallProperties",
                // The packed product code: each byte of the GUID with its two hex digits swapped.
                string.Concat(Array.ConvertAll(code.ToByteArray(), b => $"{b & 0xF:X}{b >> 4:X}"))
            );
        }

        #endregion Dialog Popup
    }
}
