/*
 * A borderless launcher window that shows a notice page from the download server, brings two local
 * folders in line with file lists served there, and then lets the user start the game executable.
 * Window_Loaded runs the sequence: first the launcher's own base directory (top level only,
 * nothing deleted), then the "files" folder (recursive, with deletions), stopping when either pass
 * returns false. UpdateFilesFromServer compares local and server listings through Shared.AppFiles
 * and calls DownloadFileAsync for each changed file, which saves a zip archive beside the target
 * and extracts it into that folder. Progress figures go into one ProgressUpdateData instance that
 * is also the window's DataContext.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading.Tasks;

namespace P1Launcher
{
    /// <summary>
    /// MainWindow.xaml によって公開されるメソッドのインタラクション ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Full pixel width of each progress bar; a fraction of progress times this gives a fill
        /// width, so half done gives 248.5.
        /// </summary>
        double progressbarWidth = 497d;
        const bool UPDATE_ENABLED = true;
        const string TARGET_DIRECTORY = "files";
        const string DOWNLOAD_SERVER = "http://downloads.example";
        /// <summary>
        /// Resolved against AppContext.BaseDirectory in btnGO_Click; it lies under
        /// TARGET_DIRECTORY, so the second update pass covers it.
        /// </summary>
        const string LAUNCH_PATH = @"files\zenroro.exe";

        /// <summary>
        /// Created in Window_Loaded and shared by every request, so no download method may run
        /// before that handler.
        /// </summary>
        HttpClient httpclient;
        /// <summary>
        /// Set at the start of each update pass; rate and remaining time are measured from it
        /// across all files of that pass.
        /// </summary>
        DateTime downloadStarted;
        ProgressUpdateData progress;
        Object Doc;

        public MainWindow()
        {
            InitializeComponent();
            progress = new ProgressUpdateData();
            DataContext = progress;
            // A blank dark page fills the browser area until the server notice replaces it.
            wb.NavigateToString("<html><body style=\"background-color: #16161b; overflow: hidden;\" ></body></html>");
        }

        /// <summary>
        /// Lets the top strip act as a title bar: press and drag moves the window, and a double
        /// click switches between maximized and normal.
        /// </summary>
        private void Top_Rectangle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }

            if (e.ClickCount == 2)
            {
                if (WindowState == WindowState.Normal)
                    WindowState = WindowState.Maximized;
                else
                    WindowState = WindowState.Normal;
            }
        }
        /// <summary>
        /// Gives the image the same drag and double-click behaviour as the top strip.
        /// </summary>
        private void image1_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }

            if (e.ClickCount == 2)
            {
                if (WindowState == WindowState.Normal)
                    WindowState = WindowState.Maximized;
                else
                    WindowState = WindowState.Normal;
            }
        }

        private void buttonMax_Click(object sender, RoutedEventArgs e)
        {
            if (this.WindowState == System.Windows.WindowState.Maximized)
            {
                this.WindowState = System.Windows.WindowState.Normal;
            }
            else
            {
                this.WindowState = System.Windows.WindowState.Maximized;
            }
        }

        private void buttonMin_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = System.Windows.WindowState.Minimized;
        }

        private void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            httpclient  = new HttpClient();

            // A launcher that replaced its own executable earlier left the old file renamed to
            // ".old"; it is removed here, and a failed delete is ignored so startup goes on.
            var selfPath = System.Reflection.Assembly.GetEntryAssembly().Location;
            if(System.IO.File.Exists(selfPath + ".old"))
            {
                await Task.Delay(100);
                try
                {
                    System.IO.File.Delete(selfPath + ".old");
                }
                catch { }
            }

            var fileroot = System.IO.Path.Combine(AppContext.BaseDirectory, TARGET_DIRECTORY);
            if (!System.IO.Directory.Exists(fileroot))
            {
                System.IO.Directory.CreateDirectory(fileroot);
            }

            // This one token is passed to every request and download of both update passes.
            CancellationTokenSource cancellationToken = new CancellationTokenSource();

            try
            {
                // Any exception while fetching the notice counts as an unreachable server and
                // closes the window before any file is touched; a non-success status does not
                // throw, so its body is shown.
                var resp = await httpclient.GetAsync(DOWNLOAD_SERVER + "/notice", HttpCompletionOption.ResponseHeadersRead, cancellationToken.Token);
                var doc = await resp.Content.ReadAsStringAsync();
                wb.NavigateToString(doc);
            }
            catch (Exception)
            {
                MessageBox.Show("Can't connect to update server.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                Close();
                return;
            }

            try
            {
                // A false result means an empty server list, a declined removal or a scheduled
                // restart, and the handler then stops without reporting completion.
                if (!await UpdateFilesFromServer(DOWNLOAD_SERVER + "/updater", DOWNLOAD_SERVER + "/request_updater/", AppContext.BaseDirectory.TrimEnd(new char[] { '\\' }), cancellationToken.Token, false, false))
                {
                    return;
                }

                if (!await UpdateFilesFromServer(DOWNLOAD_SERVER + "/files", DOWNLOAD_SERVER + "/request/", fileroot, cancellationToken.Token))
                {
                    return;
                }
            }
            catch
            {
                MessageBox.Show("Download aborted.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                Close();
                return;
            }

            // Only reached when both passes returned true; both bars are set to their full width.
            progress.Finished = true;
            Overall_Progressbar_fill.Width = progressbarWidth;
            Overall_Progressbar_fill2.Width = progressbarWidth;
            txtReamining.Text = "";
            txtCurrentFile.Text = "Update Complete";
        }

        /// <summary>
        /// Fetches the file list from url, downloads each changed file from dlurl plus its relative
        /// path, and returns true only when the pass finished without needing a restart.
        /// </summary>
        private async Task<bool> UpdateFilesFromServer(string url, string dlurl, string fileroot, CancellationToken token, bool recursive = true, bool clear = true)
        {
            var resp = await httpclient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
            var fileListCompressed = await resp.Content.ReadAsStringAsync();

            // Compare yields the relative paths to download, and through remove the paths to
            // delete, both joined to fileroot below.
            var local = Shared.AppFiles.FromPath(fileroot, recursive);
            var server = Shared.AppFiles.FromString(fileListCompressed);

            // An empty server list aborts before anything is deleted or downloaded.
            if(server.Files.Length < 1)
            {
                MessageBox.Show("No files on server found.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }

            string[] remove;
            var update = Shared.AppFiles.Compare(local, server, out remove);

            if (clear)
            {
                foreach (var x in remove)
                {
                    try
                    {
                        System.IO.File.Delete(System.IO.Path.Combine(fileroot, x));
                    }
                    catch
                    {
                        // Yes skips the file that could not be removed and continues; No ends the
                        // pass.
                        if (MessageBox.Show("Failed to remove " + x + ". Continue?", "Error", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
                        {
                            return false;
                        }
                    }
                }
            }

            // Totals use compressed sizes because each download is an archive: entries of 300 and
            // 700 bytes give 1000.
            progress.TotalBytes = server.Files.Where(x => update.Contains(x.File)).Sum(x => x.CompressedLength);
            progress.TotalBytesDownloaded = 0;

            downloadStarted = DateTime.Now;
            
            progress.TotalFiles = update.Length;
            progress.CurrentFileNum = 0;
            var selflocation = System.Reflection.Assembly.GetEntryAssembly().Location;
                
            bool restart = false;
            foreach (var x in update)
            {
                // Backslashes become URL slashes, so "data\maps\a.pak" is fetched as dlurl +
                // "data/maps/a.pak".
                var downloadUrl = dlurl + x.Replace("\\", "/");
                var filepath = System.IO.Path.Combine(fileroot, x);

                // An exact, case-sensitive string match with the running executable's path marks
                // the launcher itself as replaced.
                if (selflocation == filepath)
                {
                    restart = true;
                }

                progress.CurrentFileNum++;

                await DownloadFileAsync(downloadUrl, filepath, token);
            }

            // Every file of the pass is downloaded first; then a new launcher starts, and false
            // keeps the second pass from running in this instance.
            if (restart)
            {
                MessageBox.Show("Launcher requires a restart.", "Info", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                new System.Diagnostics.Process { StartInfo = { FileName = selflocation } }.Start();
                Close();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Streams the response into filepath plus ".dat", removes or renames the current target,
        /// and extracts the archive into the target's folder.
        /// </summary>
        private async Task DownloadFileAsync(string downloadUrl, string filepath, CancellationToken token)
        {
            var response = await httpclient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, token);

            // Check that response was successful or throw exception
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"The request returned with HTTP status code {response.StatusCode}");
            }

            // Without a Content-Length header this file reports no progress at all, though its
            // bytes still count toward TotalBytesDownloaded.
            var total = response.Content.Headers.ContentLength ?? -1L;
            var canReportProgress = total != -1;

            var dirpath = System.IO.Path.GetDirectoryName(filepath);
            if (!System.IO.Directory.Exists(dirpath))
                System.IO.Directory.CreateDirectory(dirpath);

            var totalRead = 0L;
            // Writing to a side file keeps the current target untouched until the whole body has
            // arrived.
            var filepathext = filepath + ".dat";
            using (var file = System.IO.File.Create(filepathext))
            {
                using (var stream = await response.Content.ReadAsStreamAsync())
                {
                    var buffer = new byte[16384];
                    var isMoreToRead = true;
                    do
                    {
                        token.ThrowIfCancellationRequested();

                        int read = await stream.ReadAsync(buffer, 0, buffer.Length, token);
                        if (read == 0)
                        {
                            isMoreToRead = false;
                        }
                        else
                        {
                            await file.WriteAsync(buffer, 0, read);

                            totalRead += read;
                            progress.TotalBytesDownloaded += read;
                            var passed = DateTime.Now - downloadStarted;

                            // With 250 of 1000 bytes after 5 seconds: total 25%, fill width
                            // 124.25, 50 bytes per second, and 5 / 250 × 750 = 15 seconds
                            // remaining.
                            await Task.Run(() =>
                            {
                                if (canReportProgress)
                                {
                                    progress.CurrentFile = "Current File: " + System.IO.Path.GetFileName(filepath);
                                    progress.TotalProgress = ((progress.TotalBytesDownloaded * 1d) / (progress.TotalBytes * 1d)) * 100d;
                                    progress.CurrentFileProgress = ((totalRead * 1d) / (total * 1d)) * 100d;
                                    progress.CurrentFileProgressWidth = ((totalRead * 1d) / (total * 1d)) * progressbarWidth;
                                    progress.TotalProgressWidth = ((progress.TotalBytesDownloaded * 1d) / (progress.TotalBytes * 1d)) * progressbarWidth;
                                    progress.CurrentFileBytesDownloaded = totalRead;
                                    progress.CurrentFileTotalBytes = total;
                                    progress.BytesPerSecond = (long)(progress.TotalBytesDownloaded / passed.TotalSeconds);
                                    progress.TimePassed = passed;
                                    progress.EstimatedTimeRemaining = TimeSpan.FromSeconds((passed.TotalSeconds / progress.TotalBytesDownloaded) * (progress.TotalBytes - progress.TotalBytesDownloaded));
                                }
                            });
                        }
                    } while (isMoreToRead);
                }
            }

            // A target that cannot be deleted, such as the running launcher, is renamed to ".old"
            // instead; an earlier ".old" is cleared first because File.Move will not overwrite.
            try
            {
                System.IO.File.Delete(filepath);
            }
            catch
            {
                if(System.IO.File.Exists(filepath + ".old"))
                {
                    System.IO.File.Delete(filepath + ".old");
                }
                System.IO.File.Move(filepath, filepath + ".old");
            }

            // Two-argument ExtractToDirectory does not overwrite existing files, which is why the
            // target was removed first; archive entries land relative to the target's folder.
            if (totalRead > 0)
            {
                System.IO.Compression.ZipFile.ExtractToDirectory(filepathext, dirpath);
                System.IO.File.Delete(filepathext);
            }
        }

        /// <summary>
        /// Shows the browser after each navigation completes, including the blank page from the
        /// constructor.
        /// </summary>
        private void wb_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            wb.Visibility = System.Windows.Visibility.Visible;
        }

        private void btnGO_Click(object sender, RoutedEventArgs e)
        {
            // Starts the game executable from the launcher's base directory and then closes the
            // launcher.
            new System.Diagnostics.Process { StartInfo = { FileName = System.IO.Path.Combine(AppContext.BaseDirectory, LAUNCH_PATH) } }.Start();
            Close();
        }
    }
}
