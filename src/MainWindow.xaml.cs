/*
 * Drives a four-step setup wizard: it checks a folder for speed.exe, downloads a library and a
 * game archive, extracts and copies the archive into that folder, and can then launch the game.
 * installBtn_Click starts a worker thread running StartDownload, which polls flags set by the
 * WebClient completion handlers and then starts a second thread for InstallStep. Those threads
 * reach the window only through Dispatcher.Invoke, and their failures end in DisplayError and
 * SetFinish with false. The fields folder, downloadError, the two done flags and FinishOk are
 * shared by these threads and handlers. In silent mode the window hides and installs into the
 * current directory without input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Net;
using System.ComponentModel;
using Ionic.Zip;
using System.Windows.Threading;


namespace MWO_Setup
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Install target. It comes from the text box, the browse dialog, or the current directory
        /// in silent mode, and InstallStep appends a trailing backslash to it.
        /// </summary>
        private string folder;
        /// <summary>
        /// Set by the completion handlers and polled once a second by StartDownload. Nothing resets
        /// them, so each download runs once per window.
        /// </summary>
        private bool IsDllDone;
        private bool IsZipDone;
        /// <summary>
        /// Error from whichever download completed last, or null on success. Both downloads write
        /// this one field, and StartDownload checks it after each download.
        /// </summary>
        private Exception downloadError;
        /// <summary>
        /// Stays true unless SetFinish reports failure or launching the game throws. startMWO_Click
        /// uses it to choose between launching and exiting.
        /// </summary>
        private bool FinishOk = true;
        public MainWindow()
        {
            InitializeComponent();
            SetTitles("STAGE 1", "- WELCOME");
            SetActiveGrid(GridStep1);
            // In silent mode the wizard is skipped: the window hides, targets the working
            // directory and starts the install with a null sender and null args.
            if (AppConfig.hide)
            {            
                Hide();
                this.folder = Directory.GetCurrentDirectory();
                installBtn_Click(null, null);
            }
        }
        public void SetTitles(string title, string subtitle)
        {
            TitleText.Text = title;
            SubTitleText.Text = subtitle;
        }
        /// <summary>
        /// Collapses all four step grids before showing the requested one, so only the passed grid
        /// stays visible.
        /// </summary>
        public void SetActiveGrid(Grid grid)
        {
            GridStep1.Visibility = Visibility.Collapsed;
            GridStep2.Visibility = Visibility.Collapsed;
            GridStep3.Visibility = Visibility.Collapsed;
            GridStep4.Visibility = Visibility.Collapsed;
            grid.Visibility = Visibility.Visible;
        }

        private void HelpLabel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            HelpPage.Visibility = Visibility.Visible;
        }

        private void AboutLabel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            AboutPage.Visibility = Visibility.Visible;
        }

        private void CloseButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Ends the whole process, including any download or install thread that is still
            // running.
            Environment.Exit(0);
        }

        private void DragBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void CloseAbout_Click(object sender, RoutedEventArgs e)
        {
            AboutPage.Visibility = Visibility.Collapsed;
        }

        private void nextBtn_Click(object sender, RoutedEventArgs e)
        {
            SetTitles("STAGE 2", "- PATH SELECT");
            SetActiveGrid(GridStep2);
            // Pre-fills the path only when the working directory holds speed.exe; otherwise the
            // text box keeps its value. Listing errors are swallowed, so the step still opens.
            try
            {
                foreach (string file in Directory.GetFiles(Directory.GetCurrentDirectory()))
                {
                    if (System.IO.Path.GetFileName(file) == "speed.exe") // Found speed.exe at path
                    {
                        folderPath.Text = Directory.GetCurrentDirectory();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void backBtn_Click(object sender, RoutedEventArgs e)
        {
            SetTitles("STAGE 1", "- WELCOME");
            SetActiveGrid(GridStep1);
        }

        private void installBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // In silent mode the constructor has already set folder, so the text box is not
                // read.
                if (!AppConfig.hide)
                {
                    this.folder = folderPath.Text;
                }

                // An empty or missing path throws here and is reported by the catch below.
                string[] files = Directory.GetFiles(this.folder);

                bool found = false;

                foreach (var file in files)
                {
                    if (System.IO.Path.GetFileName(file) == "speed.exe")
                    {
                        found = true;
                        SetTitles("STAGE 3", "- DOWNLOADING");
                        SetActiveGrid(GridStep3);

                        // StartDownload blocks in Sleep loops, so it gets its own thread to keep
                        // the UI responsive.
                        Thread thread = new Thread(StartDownload);
                        thread.Start();

                        // Stops at the first match. The comparison is an exact, case-sensitive
                        // file-name check.
                        break;
                    }
                }
                if (!found)
                {
                    DisplayError("Can't find speed.exe");
                }
            }
            catch (Exception ex)
            {
                DisplayError(ex.Message);
            }
        }

        private void InstallMWOManually(object sender, RoutedEventArgs e)
        {
            // Starts the archive address through the shell so its registered handler opens it,
            // then exits the setup.
            Process proc = new Process();
            proc.StartInfo.FileName = "https://downloads.example/mwo-latest.zip";
            proc.StartInfo.WorkingDirectory = folder;
            proc.Start();
            Environment.Exit(0);
        }

        public void StartDownload()
        {
            // Downloads the library first and the archive second. Each is an async WebClient call
            // followed by a one-second polling loop on its done flag. The archive is fetched only
            // if the library reported no error. Both files are saved relative to the working
            // directory.
            try
            {
                WebClient dllDownloader = new WebClient();
                dllDownloader.DownloadProgressChanged += new DownloadProgressChangedEventHandler(dll_DownloadProgressChanged);
                dllDownloader.DownloadFileCompleted += new AsyncCompletedEventHandler(dll_DownloadFileCompleted);

                dllDownloader.DownloadFileAsync(new Uri("https://downloads.example/Ionic.Zip.dll"), "Ionic.Zip.dll");

                // The completion handler sets the flag on another thread, and the loop notices it
                // within about one second.
                while (!IsDllDone)
                {
                    Thread.Sleep(1000);
                }
                dllDownloader.Dispose();
                // Runs off the UI thread, so the error page is shown through Dispatcher.Invoke.
                if (downloadError != null)
                {
                    this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                    {
                        DisplayError(downloadError.Message);
                        SetFinish(downloadError.Message, false);
                    }));
                    return;
                }
                WebClient zipDownloader = new WebClient();
                zipDownloader.DownloadProgressChanged += new DownloadProgressChangedEventHandler(zip_DownloadProgressChanged);
                zipDownloader.DownloadFileCompleted += new AsyncCompletedEventHandler(zip_DownloadFileCompleted);

                // InstallStep later opens the archive by this same relative name.
                zipDownloader.DownloadFileAsync(new Uri("https://downloads.example/mwo-latest.zip"), "MWO-Latest.zip");

                while (!IsZipDone)
                {
                    Thread.Sleep(1000);
                }
                zipDownloader.Dispose();
                if (downloadError != null)
                {
                    this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                    {
                        DisplayError(downloadError.Message);
                        SetFinish(downloadError.Message, false);
                    }));
                    return;
                }
                // The install runs on another thread, and this thread ends after starting it.
                Thread thread = new Thread(InstallStep);
                thread.Start();
            }
            catch (Exception ex)
            {
                // Exceptions thrown while setting up either download, such as an invalid save
                // path, land here and show the failure page.
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                {
                    DisplayError(ex.Message);
                    SetFinish(ex.Message, false);
                }));
            }
        }
        /// <summary>
        /// Copies each file in the source into the destination, replacing existing files, and
        /// recurses into subdirectories when isCopySubDirs is true. A relative destination is
        /// resolved against the source's parent directory. A rooted one is kept as is, because
        /// Path.Combine returns its second argument when that argument is rooted. Throws
        /// DirectoryNotFoundException when the source is missing.
        /// </summary>
        public static void DirectoryCopy(string sourceDirPath, string destDirName, bool isCopySubDirs)
        {
            DirectoryInfo sourceDir = new DirectoryInfo(sourceDirPath);

            if (!sourceDir.Exists)
            {
                throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirPath);
            }
            DirectoryInfo[] subDirs = sourceDir.GetDirectories();
            destDirName = System.IO.Path.Combine(Directory.GetParent(sourceDir.FullName).FullName, destDirName);
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }
            FileInfo[] fileInfos = sourceDir.GetFiles();
            foreach (FileInfo file in fileInfos)
            {
                string dest = System.IO.Path.Combine(destDirName, file.Name);
                if (File.Exists(dest))
                {
                    File.Delete(dest);
                }
                file.CopyTo(dest, true);
            }
            if (isCopySubDirs)
            {
                foreach (DirectoryInfo subDir in subDirs)
                {
                    string newDestinationDir = System.IO.Path.Combine(destDirName, subDir.Name);
                    // When the top-level destination is rooted, the child path is too. For
                    // example, D:\Games\MWO\ plus data gives D:\Games\MWO\data, which the
                    // recursive Combine leaves unchanged.
                    DirectoryCopy(subDir.FullName, newDestinationDir, isCopySubDirs);
                }
            }
        }
        public void InstallStep()
        {

            try
            {
                // The trailing separator stays in the field, and startMWO_Click later builds the
                // executable path from it.
                this.folder += "\\";
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                {
                    SetTitles("STAGE 4", "- INSTALLING");
                    downloadTitle.Text = "Installing Most Wanted Online...";
                    progress.IsIndeterminate = true;
                }));


                // Passing -ex makes the install fail here, so it takes the same error path as a
                // real fault.
                if (AppConfig.args.Contains("-ex"))
                {
                    throw new Exception("Test exception");
                }

                using (ZipFile zip = new ZipFile("MWO-Latest.zip"))
                {
                    // Each entry name is resolved against the extraction root and checked before
                    // anything is written. For example, with root C:\w\MWO-Latest\, the entry
                    // ..\x.dll resolves to C:\w\x.dll, which lacks the prefix, so the whole
                    // extraction is aborted.
                    string extractRoot = System.IO.Path.GetFullPath("MWO-Latest\\");
                    foreach (ZipEntry entry in zip)
                    {
                        string target = System.IO.Path.GetFullPath(System.IO.Path.Combine(extractRoot, entry.FileName));
                        if (!target.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new IOException("Archive entry is outside the target folder: " + entry.FileName);
                        }
                    }
                    zip.ExtractAll("MWO-Latest\\");
                }


                // Processes are matched by exact name and killed before the copy so their files
                // can be overwritten. The short sleep after each kill gives the process time to
                // exit.
                foreach (Process proc in Process.GetProcesses())
                {
                    if (proc.ProcessName == "speed")
                    {
                        proc.Kill();
                        Thread.Sleep(250);
                    }
                    if (proc.ProcessName == "MostWantedOnline")
                    {
                        proc.Kill();
                        Thread.Sleep(250);
                    }
                    if (proc.ProcessName == "Brivavia.MWO")
                    {
                        proc.Kill();
                        Thread.Sleep(250);
                    }
                }
                // Copies the extracted tree into the install folder, overwriting existing files.
                DirectoryCopy("MWO-Latest\\", folder, true);


                // A cleanup failure is shown, but the install is still reported as successful
                // below.
                try
                {
                    Directory.Delete("MWO-Latest", true);
                    File.Delete("MWO-Latest.zip");
                }
                catch (Exception ex)
                {
                    this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                    {
                        DisplayError(ex.Message);
                    }));
                }
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                {
                    SetFinish("", true);
                }));
                // In silent mode the game is launched at once, and the launch exits this process.
                if (AppConfig.hide)
                {
                    this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                    {
                        startMWO_Click(null, null);
                    }));
                }
            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                {
                    DisplayError(ex.Message);
                    SetFinish(ex.Message, false);
                }));
            }
        }
        /// <summary>
        /// Stores the result, null on success, and then releases the archive polling loop in
        /// StartDownload.
        /// </summary>
        private void zip_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e) { downloadError = e.Error; IsZipDone = true; }
        /// <summary>
        /// Pushes each percentage (0 to 100) onto the progress bar through the dispatcher. Only the
        /// archive download drives the bar.
        /// </summary>
        private void zip_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
            {
                progress.Value = e.ProgressPercentage;
            }));
        }
        /// <summary>
        /// Same pattern as the archive handler, writing the shared downloadError field.
        /// </summary>
        private void dll_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e) { downloadError = e.Error; IsDllDone = true; }
        private void dll_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e) { }
        /// <summary>
        /// Always switches to the final step. On failure it also clears FinishOk, shows the message
        /// and relabels the button Exit. On success the page keeps its defaults.
        /// </summary>
        public void SetFinish(string text, bool launchMWO)
        {
            SetTitles("MOST WANTED ONLINE", "- FINISHED");
            if (!launchMWO)
            {
                FinishOk = false;
                FinishTitle.Text = "MWO Setup has failed.";
                FinishText.Text = text;
                startMWO.Content = "Exit";
            }
            SetActiveGrid(GridStep4);
        }
        /// <summary>
        /// Shows the error overlay. In silent mode the hidden window is shown so the message can be
        /// seen.
        /// </summary>
        public void DisplayError(string text)
        {
            ErrorTextPath.Text = text;
            ErrorPagePath.Visibility = Visibility.Visible;
            if (AppConfig.hide)
            {
                Show();
            }
        }

        private void CloseErrorPath_Click(object sender, RoutedEventArgs e)
        {
            ErrorPagePath.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Launches the game from the install folder and exits, or exits at once after a failed
        /// install. In silent mode the game is passed -u. If the launch throws, the error is shown
        /// and the button becomes Close, so the next click exits.
        /// </summary>
        private void startMWO_Click(object sender, RoutedEventArgs e)
        {
            if (FinishOk)
            {
                try
                {
                    Process proc = new Process();
                    proc.StartInfo.FileName = folder + "\\MostWantedOnline.exe";
                    proc.StartInfo.WorkingDirectory = this.folder;
                    if (AppConfig.hide)
                    {
                        proc.StartInfo.Arguments = "-u";
                    }
                    proc.Start();
                    Environment.Exit(0);
                }
                catch (Exception ex)
                {
                    DisplayError(ex.Message);
                    FinishOk = false;
                    startMWO.Content = "Close";
                }
            }
            else
            {
                Environment.Exit(0);
            }
        }

        private void browseBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Uses the WinForms folder dialog. Cancelling leaves folder and the text box
                // unchanged.
                System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    this.folder = dialog.SelectedPath;
                    // installBtn_Click rereads the text box, so edits typed after browsing still
                    // take effect.
                    folderPath.Text = this.folder;
                }
            }
            catch (Exception ex)
            {
                DisplayError(ex.Message);
            }
        }

        private void discordCommunity_Click(object sender, RoutedEventArgs e)
        {
            // This and the following link handlers each open a fixed address through the shell.
            Process.Start("https://chat.example/community");
        }

        private void discordSupport_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://chat.example/support");
        }

        private void gitHub_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://code.example/mw-online");
        }

        private void youTubeChannelOne_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://video.example/channel-one");
        }

        private void youTubeChannelThree_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://video.example/channel-three");
        }

        private void youTubeChannelTwo_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://video.example/channel-two");
        }

        private void CloseHelp_Click(object sender, RoutedEventArgs e)
        {
            HelpPage.Visibility = Visibility.Collapsed;
        }
    }
}
