/*
 * Holds the state of a download for bound views. Callers write raw counters such as file numbers,
 * byte counts, speed, time remaining and the finished flag, and the class turns them into display
 * strings. Every settable property goes through SetField, which stores the value and raises
 * PropertyChanged only when the value differs. Several setters then also raise the name of a
 * computed string property that reads them, so a bound view re-reads it. The string properties
 * share ShortenBytes and GetSizeType, which pick a KB, MB or GB unit and scale the count in steps
 * of 1024.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace P1Launcher
{
    public class ProgressUpdateData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Backing fields for the five plain display properties below; their setters raise only
        /// their own names.
        /// </summary>
        string _currentFile;
        double _currentFileProgress;
        double _currentFileProgressWidth;

        double _totalProgress;
        double _totalProgressWidth;

        public string CurrentFile
        {
            get
            {
                return _currentFile;
            }
            set
            {
                SetField(ref _currentFile, value);
            }
        }

        public double CurrentFileProgress
        {
            get
            {
                return _currentFileProgress;
            }

            set
            {
                SetField(ref _currentFileProgress, value);
            }
        }
        public double CurrentFileProgressWidth
        {
            get
            {
                return _currentFileProgressWidth;
            }

            set
            {
                SetField(ref _currentFileProgressWidth, value);
            }
        }

        public double TotalProgress
        {
            get
            {
                return _totalProgress;
            }

            set
            {
                SetField(ref _totalProgress, value);
            }
        }
        public double TotalProgressWidth
        {
            get
            {
                return _totalProgressWidth;
            }

            set
            {
                SetField(ref _totalProgressWidth, value);
            }
        }

        /// <summary>
        /// Counters read by the computed strings further down. They all start at zero, and several
        /// getters treat zero BytesPerSecond together with zero TotalBytesDownloaded as not yet
        /// started.
        /// </summary>
        long _currentFileNum = 0;
        long _totalFiles = 0;

        long _totalBytes = 0;
        long _totalBytesDownloaded = 0;
        long _currentFileTotalBytes = 0;
        long _currentFileBytesDownloaded = 0;

        long _bytesPerSecond = 0;
        TimeSpan _estimatedTimeRemaining = new TimeSpan(0);
        TimeSpan _timePassed = new TimeSpan(0);

        bool _finished = false;

        public ProgressUpdateData()
        {

        }

        public long CurrentFileNum
        {
            get
            {
                return _currentFileNum;
            }

            set
            {
                SetField(ref _currentFileNum, value);
            }
        }
        public long TotalFiles
        {
            get
            {
                return _totalFiles;
            }

            set
            {
                SetField(ref _totalFiles, value);
            }
        }

        public long TotalBytes
        {
            get
            {
                return _totalBytes;
            }

            set
            {
                SetField(ref _totalBytes, value);
                // TotalFilesSizeProgress reads this value, so its name is raised as well; this
                // second notification fires even when SetField found the value unchanged.
                RaiseNotifyPropertyChanged("TotalFilesSizeProgress");
            }
        }
        public long TotalBytesDownloaded
        {
            get
            {
                return _totalBytesDownloaded;
            }

            set
            {
                SetField(ref _totalBytesDownloaded, value);
                RaiseNotifyPropertyChanged("TotalFilesSizeProgress");
            }
        }
        public long CurrentFileTotalBytes
        {
            get
            {
                return _currentFileTotalBytes;
            }

            set
            {
                SetField(ref _currentFileTotalBytes, value);
                // CurrentFileSizeProgress formats this count, so bound views are also told to
                // re-read that string.
                RaiseNotifyPropertyChanged("CurrentFileSizeProgress");
            }
        }
        public long CurrentFileBytesDownloaded
        {
            get
            {
                return _currentFileBytesDownloaded;
            }

            set
            {
                SetField(ref _currentFileBytesDownloaded, value);
                RaiseNotifyPropertyChanged("CurrentFileSizeProgress");
            }
        }


        public long BytesPerSecond
        {
            get
            {
                return _bytesPerSecond;
            }
            set
            {
                SetField(ref _bytesPerSecond, value);
                // DownloadSpeed is announced from this setter, while the byte-count setters
                // announce the size strings.
                RaiseNotifyPropertyChanged("DownloadSpeed");
            }
        }

        public TimeSpan EstimatedTimeRemaining
        {
            get
            {
                return _estimatedTimeRemaining;
            }


            set
            {
                SetField(ref _estimatedTimeRemaining, value);
                // The name raised here must match EstimatedTimeRemaingString exactly as it is
                // spelled, or bound views will not refresh that string.
                RaiseNotifyPropertyChanged("EstimatedTimeRemaingString");
            }
        }

        public TimeSpan TimePassed
        {
            get
            {
                return _timePassed;
            }

            set
            {
                SetField(ref _timePassed, value);
            }
        }

        public bool Finished
        {
            get
            {
                return _finished;
            }

            set
            {
                SetField(ref _finished, value);
                // InProgress has no field of its own and is computed from _finished, so its change
                // is announced here.
                RaiseNotifyPropertyChanged("InProgress");
            }
        }
        public bool InProgress
        {
            get
            {
                return !_finished;
            }
        }
        /// <summary>
        /// Uses the largest unit that reaches one. For example, 90 minutes gives TotalHours 1.5 and
        /// "1.5 hours". 150 seconds gives TotalMinutes 2.5, which the default round-half-to-even of
        /// Math.Round turns into "2 minutes". Numbers are formatted with the current culture.
        /// </summary>
        public string EstimatedTimeRemaingString
        {
            get
            {
                if (EstimatedTimeRemaining.TotalHours >= 1)
                {
                    return EstimatedTimeRemaining.TotalHours.ToString("0.0") + " hours";
                }
                else if (EstimatedTimeRemaining.TotalMinutes >= 1)
                {
                    return Math.Round(EstimatedTimeRemaining.TotalMinutes).ToString() + " minutes";
                }
                else
                {
                    return Math.Round(EstimatedTimeRemaining.TotalSeconds).ToString() + " seconds";
                }
            }
        }
        public string DownloadSpeed
        {
            get
            {
                // With no speed and nothing downloaded yet, the line stays empty instead of
                // showing zeros.
                if (BytesPerSecond == 0 && TotalBytesDownloaded == 0)
                {
                    return "";
                }
                long bytesRemaining;
                string dlSpeed = "";
                SizeType st = SizeType.any;
                var b = ShortenBytes(BytesPerSecond, ref st);
                // Speed keeps one decimal unless it falls in KB, where it is rounded to a whole
                // number; 2,621,440 bytes per second is 2.5 in MB and shows "2.5 MB/s".
                if (st != SizeType.kb)
                {
                    dlSpeed = b.ToString("0.0") + " " + SizeTypeToString(st) + "/s";
                } else
                {
                    dlSpeed = Math.Round(b) + " " + SizeTypeToString(st) + "/s";
                }

                bytesRemaining = TotalBytes - TotalBytesDownloaded;
                // st is reset to any so that the remaining count gets its own unit rather than the
                // unit chosen for the speed.
                st = SizeType.any;
                b = ShortenBytes(bytesRemaining, ref st);
                string bytesRemainingString;

                // Remaining bytes keep a decimal only in GB. So 3,221,225,472 bytes left gives
                // "3.0 GB", and the whole line reads "Downloading: 3.0 GB remaining @ 2.5 MB/s".
                if (st == SizeType.gb)
                {
                    bytesRemainingString = b.ToString("0.0") + " " + SizeTypeToString(st);
                }
                else
                {
                    bytesRemainingString = Math.Round(b) + " " + SizeTypeToString(st);
                }

                dlSpeed = "Downloading: " + bytesRemainingString + " remaining @ " + dlSpeed;
                return dlSpeed;
            }
        }
        /// <summary>
        /// Maps a unit to its upper-case label; any falls through to the default and yields an
        /// empty label.
        /// </summary>
        private string SizeTypeToString(SizeType st)
        {
            switch (st)
            {
                case SizeType.mb:
                    return "MB";
                case SizeType.kb:
                    return "KB";
                case SizeType.gb:
                    return "GB";
                default:
                    return "";
            }
        }
        public string CurrentFileSizeProgress
        {
            get
            {
                // This check looks at the total counters, not the current file's, so the
                // placeholder shows until the first speed or total byte count arrives.
                if (BytesPerSecond == 0 && TotalBytesDownloaded == 0)
                {
                    return "Checking for Updates..";
                }
                SizeType st = SizeType.any;

                var total = ShortenBytes(CurrentFileTotalBytes, ref st);

                string totalShortString;
                if (st == SizeType.gb)
                {
                    totalShortString = total.ToString("0.0") + " " + SizeTypeToString(st);
                } else
                {
                    totalShortString = Math.Round(total).ToString() + " " + SizeTypeToString(st);
                }


                // st still holds the unit chosen for the file's total, so the downloaded count is
                // scaled in that same unit. With a 5,242,880-byte total and 1,048,576 bytes
                // downloaded, this gives "(1 / 5 MB)".
                total = ShortenBytes(CurrentFileBytesDownloaded, ref st);

                string totalDown = "";

                if (st == SizeType.gb)
                {
                    totalDown = total.ToString("0.0") + " / " + totalShortString;
                }
                else
                {
                    totalDown = Math.Round(total).ToString() + " / " + totalShortString;
                }

                return "(" + totalDown + ")";
            }
        }

        /// <summary>
        /// Formats TotalBytes minus TotalBytesDownloaded in its own unit. Unlike DownloadSpeed, it
        /// labels with the enum name, so the unit reads lower case such as "mb", and no setter
        /// raises a change for it.
        /// </summary>
        public string GetReamining
        {
            get
            {
                long remaining = TotalBytes - TotalBytesDownloaded;

                SizeType st = SizeType.any;

                var total = ShortenBytes(remaining, ref st);

                string res;

                if (st == SizeType.gb)
                {
                    res = total.ToString("0.0") + " " + st.ToString();
                } else
                {
                    res = Math.Round(total).ToString() + " " + st.ToString();
                }

                return res;
            }
        }

        // Example:
        // Files: 34.0 MB / 129.0 MB
        public string TotalFilesSizeProgress
        {
            get
            {
                if (BytesPerSecond == 0 && TotalBytesDownloaded == 0)
                {
                    return "";
                }
                SizeType st = SizeType.any;

                var total = ShortenBytes(TotalBytes, ref st);

                string totalShortString;
                if (st == SizeType.gb)
                {
                    totalShortString = total.ToString("0.0") + " " + st.ToString();
                } else
                {
                    totalShortString = Math.Round(total).ToString() + " " + st.ToString();
                }
                

                // Reuses the unit picked for TotalBytes so both numbers share it; the label is the
                // lower-case enum name, and only GB values keep a decimal.
                total = ShortenBytes(TotalBytesDownloaded, ref st);

                if (st == SizeType.gb)
                {
                    return total.ToString("0.0") + " / " + totalShortString;
                }
                else
                {
                    return Math.Round(total).ToString() + " / " + totalShortString;
                }

            }
        }

        /// <summary>
        /// Scales a byte count by the unit in sizeType. When sizeType is any, it first picks a unit
        /// with GetSizeType and writes it back through the ref, which lets a caller scale a second
        /// count in the same unit. In KB, any result under one, including zero or negative counts,
        /// is returned as 1, so 0 bytes reads as 1 KB.
        /// </summary>
        private double ShortenBytes(long bytes, ref SizeType sizeType)
        {
            if (sizeType == SizeType.any)
            {
                sizeType = GetSizeType(bytes);
            }

            switch (sizeType)
            {
                case SizeType.kb:
                    var res = bytes / 1024.0;
                    if (res < 1) return 1;
                    return res;
                case SizeType.mb:
                    return bytes / 1024.0 / 1024;
                case SizeType.gb:
                    return bytes / 1024.0 / 1024 / 1024;
                default:
                    return bytes;
            }
        }

        /// <summary>
        /// Chooses a unit by integer division: below 1,048,576 bytes (negatives included) is KB,
        /// below 1,073,741,824 is MB, and anything larger is GB. For example, 500,000 bytes becomes
        /// 0 after two divisions, so it is KB and is shown as 488.
        /// </summary>
        private SizeType GetSizeType(long bytes)
        {
            if (bytes / 1024 / 1024 < 1)
            {
                return SizeType.kb;
            }
            else if (bytes / 1024 / 1024 / 1024 < 1)
            {
                return SizeType.mb;
            }
            else
            {
                return SizeType.gb;
            }
        }

        /// <summary>
        /// any means no unit has been chosen yet; ShortenBytes replaces it before scaling.
        /// </summary>
        enum SizeType
        {
            any,
            kb,
            mb,
            gb
        }

        /// <summary>
        /// The null-conditional call makes this a no-op when nothing is subscribed; calls made
        /// outside a property's own setter pass the name explicitly.
        /// </summary>
        private void RaiseNotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Stores the value and notifies under the calling property's name only when the default
        /// equality comparer sees a change; every setter here ignores the returned flag.
        /// </summary>
        private bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            RaiseNotifyPropertyChanged(propertyName);
            return true;
        }
    }
}
