/*
 * Compares two user-chosen folder trees and copies to the destination each source file that is
 * missing there or has an older last-write time there. The window keeps both base paths and, after
 * an analysis, the list of relative paths to copy. Only an analysis enables the Backup button;
 * choosing a folder again or starting a copy disables it. A backup hands that list to CopyFiles on
 * a new thread, which reports progress and completion through two window callbacks that move
 * themselves onto the UI thread. The combined button runs the analysis and then the backup in one
 * click.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using Microsoft.Win32;

namespace backuper {
    /// <summary>
    /// MainWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MainWindow : Window {
        /// <summary>
        /// Relative paths, each starting with a separator. The analysis fills this list, and both
        /// the copy thread and the progress text read it.
        /// </summary>
        private List<string> toCopy = new List<string>();
        /// <summary>
        /// Source (left) and destination (right) folders. Each is null when no folder is chosen,
        /// which makes the analysis return at once.
        /// </summary>
        private string leftBase, rightBase;
        private List<ItemData> leftFiles;
        private List<ItemData> rightFiles;

        public MainWindow() {
            InitializeComponent();
        }

        /// <summary>
        /// A cancelled dialog or a blank path clears the destination. Backup is disabled in both
        /// cases, so a list computed for the old folders cannot be copied into a new one without a
        /// fresh analysis.
        /// </summary>
        private void btnDestEntryChoose_Click(object sender, RoutedEventArgs e) {
            var ofd = new FolderBrowserDialog();
            
           if (ofd.ShowDialog().ToString() == "OK" && !string.IsNullOrWhiteSpace(ofd.SelectedPath)) {
                rightBase = ofd.SelectedPath;
                txbDestEntry.Text = rightBase;
            } else {
                rightBase = null;
                txbDestEntry.Text = "";
            }
            btnBackup.IsEnabled = false;
        }

        private void btnSrcEntryChoose_Click(object sender, RoutedEventArgs e) {
            var ofd = new FolderBrowserDialog();
            
            if (ofd.ShowDialog().ToString() == "OK" && !string.IsNullOrWhiteSpace(ofd.SelectedPath)) {
                leftBase = ofd.SelectedPath;
                txbSrcEntry.Text = leftBase;
            } else {
                leftBase = null;
                txbSrcEntry.Text = "";
            }
            btnBackup.IsEnabled = false;
        }
        /// <summary>
        /// Walks the subfolders depth first, then the files of path itself, and adds one ItemData
        /// per file to array. An access error raised inside a subfolder shows its message and
        /// leaves that subtree out, while the sibling folders are still walked.
        /// </summary>
        private void getTreeFilesRec(String path, String basedir, List<ItemData> array) {
            var directories = Directory.GetDirectories(path);
            foreach (string entry in directories) {
                try {
                    getTreeFilesRec(entry, basedir, array);
                }
                catch (UnauthorizedAccessException e) {
                    System.Windows.MessageBox.Show(e.Message);
                }
            }
            string[] files = Directory.GetFiles(path);
            foreach (string entry in files) {
                // Stores the path relative to basedir, e.g. "C:\src\a\b.txt" with basedir "C:\src"
                // (or "C:\a\b.txt" with the drive root "C:\") becomes "\a\b.txt", so the same key
                // matches on both sides and can be appended to either base.
                ItemData data = new ItemData(File.GetLastWriteTime(entry), entry.Replace(basedir.TrimEnd(Path.DirectorySeparatorChar), ""));
                array.Add(data);
            }
        }

        private void btnAnalyse_Click(object sender, RoutedEventArgs e) {
            if (rightBase == null || leftBase == null) return;
            leftFiles = new List<ItemData>();
            getTreeFilesRec(leftBase, leftBase, leftFiles);
            rightFiles = new List<ItemData>();
            getTreeFilesRec(rightBase, rightBase, rightFiles);
            toCopy.Clear();
            // Files that exist only in the destination are ignored, and nothing is deleted there.
            // For example, "\a.txt" written at 10:00 in the source and at 09:00 in the destination
            // is queued, but a file with equal times is not.
            foreach (var left in leftFiles) {
                ItemData right = rightFiles.Find(x => x.relativePath == left.relativePath);
                if (right == null || right.lastEdit < left.lastEdit) {
                    toCopy.Add(left.relativePath);
                }
                
            }

            // Selecting everything and replacing the selection with empty text clears the box
            // before the new list is written.
            txbFilesToCopy.SelectAll();
            txbFilesToCopy.Selection.Text = "";
            foreach (var path in toCopy) {
                // leftBase plus the relative key shows the full source path of each queued file.
                txbFilesToCopy.AppendText(leftBase + path + "\n");
            }

            btnBackup.IsEnabled = true;
        }

        private void btnBackup_Click(object sender, RoutedEventArgs e) {
            // The worker gets the same toCopy list instance, so the list must not be cleared or
            // refilled while the copy thread runs; the three buttons that start an analysis or a
            // backup are disabled below for that reason.
            CopyFiles copyFiles = new CopyFiles(toCopy, rightBase, leftBase, cbEnd, cbAdvancement);
            // Running the copy on its own thread keeps the window responsive, and the callbacks
            // bring the updates back to it.
            Thread copy = new Thread(copyFiles.copy);
            copy.Start();
            btnAnalyse.IsEnabled = false;
            btnBackup.IsEnabled = false;
            btnAnalyseBackup.IsEnabled = false;
        }

        /// <summary>
        /// The copy thread calls this method, so CheckAccess is false and the method calls itself
        /// again through the dispatcher. The worker waits until the text is set. With 25 files the
        /// text reads 0/25, 10/25 and 20/25.
        /// </summary>
        public void cbAdvancement(int i) {
            if (!txbStatus.CheckAccess()) {
                txbStatus.Dispatcher.Invoke(() => {
                    cbAdvancement(i);
                });
                return;
            }

            txbStatus.Text = i + "/" + toCopy.Count + " dateien Kopiert";
        }
        /// <summary>
        /// Uses the same dispatcher pattern and re-enables the three buttons once the copy loop has
        /// finished.
        /// </summary>
        public void cbEnd(){
            if (!txbStatus.CheckAccess()) {
                txbStatus.Dispatcher.Invoke(() => {
                    cbEnd();
                });
                return;
            }
            btnAnalyse.IsEnabled = true;
            btnBackup.IsEnabled = true;
            btnAnalyseBackup.IsEnabled = true;
            txbStatus.Text = "bereit";
        }

        private void Button_Click(object sender, RoutedEventArgs e) {
            btnAnalyse_Click(this, null);
            // The analysis enables Backup only when both folders are chosen.
            if (btnBackup.IsEnabled) btnBackup_Click(this, null);
        }
    }

    class CopyFiles {

        private string baseSource;
        private string baseDest;
        private List<string> toCopy;

        Action callbackEnd;
        Action<int> callbackBetween;

        /// <summary>
        /// The caller passes rightBase as baseDest and leftBase as baseSource, so files are copied
        /// from the left folder to the right one.
        /// </summary>
        public CopyFiles(List<string> toCopy, string baseDest, string baseSource, Action callbackEnd, Action<int> callbackBetween) {
            this.baseDest =     baseDest;
            this.baseSource =   baseSource;
            this.toCopy =       toCopy;
            this.callbackBetween = callbackBetween;
            this.callbackEnd = callbackEnd;
        }

        public void copy() {
            for (int i = 0; i < toCopy.Count; i++) {
                // Progress is reported before the file at index i is copied, at every tenth index
                // starting at 0.
                if (i % 10 == 0) callbackBetween(i);
                FileInfo dst = new FileInfo(baseDest + toCopy[i]);
                FileInfo src = new FileInfo(baseSource + toCopy[i]);
                try {
                    // Creates any missing destination folders, and the copy then overwrites an
                    // existing file. A failure on one file shows its message and the loop goes on
                    // with the next file.
                    dst.Directory.Create();
                    File.Copy(src.FullName, dst.FullName, true);
                }
                catch (Exception e) {  
                    System.Windows.MessageBox.Show(e.Message);
                }
            }
            callbackEnd();
        }
    }

    /// <summary>
    /// Entry for the tree walk: a path relative to the chosen base and, for files, its last write
    /// time.
    /// </summary>
    class ItemData {
        public DateTime lastEdit;
        public string relativePath;
        public bool isDirectory = false;
        public ItemData(DateTime lastEdit, String relativePath) {
            this.lastEdit = lastEdit;
            this.relativePath = relativePath;
        }
        public ItemData(String relativePath) {
            this.isDirectory = true;
            this.relativePath = relativePath;
        }

        /// <summary>
        /// Two items match when their relative paths are equal, whatever their times.
        /// </summary>
        public bool Equals(ItemData other) {
            if (this.relativePath == other.relativePath) {
                return true;
            }
            else {
                return false;
            }
        }
    }
}
