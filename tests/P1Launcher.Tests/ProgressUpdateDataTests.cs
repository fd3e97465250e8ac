/*
 * Checks the display texts that ProgressUpdateData derives from its byte counts, speed and time
 * left, and the change notifications its setters raise for a bound view. The texts switch units by
 * size, with one decimal in some places and whole numbers in others.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace P1Launcher.Tests
{
    public class ProgressUpdateDataTests
    {
        /// <summary>
        /// One mebibyte, 1,048,576 bytes, is the unit the expected texts call MB.
        /// </summary>
        const long MB = 1024 * 1024;

        [Fact]
        public void BeforeAnyByteMovesOnlyTheCheckingTextShows()
        {
            var progress = new ProgressUpdateData { TotalBytes = 10 * MB };

            // With nothing downloaded yet, only the checking message appears and the other texts
            // are empty.
            Assert.Equal("Checking for Updates..", progress.CurrentFileSizeProgress);
            Assert.Equal("", progress.DownloadSpeed);
            Assert.Equal("", progress.TotalFilesSizeProgress);
        }

        [Fact]
        public void DuringADownloadTheTextsShowSizesSpeedAndTimeLeft()
        {
            var progress = new ProgressUpdateData
            {
                TotalBytes = 10 * MB,
                TotalBytesDownloaded = 3 * MB,
                BytesPerSecond = 3 * MB / 2,
                CurrentFileTotalBytes = 3 * 1024 * MB,
                CurrentFileBytesDownloaded = 3 * 512 * MB,
                EstimatedTimeRemaining = TimeSpan.FromHours(2),
            };

            // 10 MB total less 3 MB downloaded leaves 7 MB, and 3 MB / 2 a second shows as 1.5
            // MB/s.
            Assert.Equal("Downloading: 7 MB remaining @ 1.5 MB/s", progress.DownloadSpeed);
            // 1536 MB of 3072 MB are shown in GB with one decimal.
            Assert.Equal("(1.5 / 3.0 GB)", progress.CurrentFileSizeProgress);
            Assert.Equal("3 / 10 mb", progress.TotalFilesSizeProgress);
            Assert.Equal("7 mb", progress.GetReamining);
            Assert.Equal("2.0 hours", progress.EstimatedTimeRemaingString);

            // Under one kilobyte a second still reads 1 KB/s; the file's downloaded part keeps the total's unit.
            progress.BytesPerSecond = 300;
            progress.CurrentFileTotalBytes = 5 * MB;
            progress.CurrentFileBytesDownloaded = 500 * 1024;
            Assert.Equal("Downloading: 7 MB remaining @ 1 KB/s", progress.DownloadSpeed);
            // 500 KB is under half of one MB, so it shows as 0 beside 5 MB.
            Assert.Equal("(0 / 5 MB)", progress.CurrentFileSizeProgress);

            progress.EstimatedTimeRemaining = TimeSpan.FromSeconds(90);
            // 90 seconds is 1.5 minutes, which reads as 2 minutes.
            Assert.Equal("2 minutes", progress.EstimatedTimeRemaingString);
            progress.EstimatedTimeRemaining = TimeSpan.FromSeconds(42);
            Assert.Equal("42 seconds", progress.EstimatedTimeRemaingString);
        }

        [Fact]
        public void SettersRaiseChangesForTheDerivedTexts()
        {
            var progress = new ProgressUpdateData();
            var raised = new List<string>();
            progress.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            progress.TotalBytes = 1;
            progress.TotalBytesDownloaded = 1;
            progress.CurrentFileTotalBytes = 1;
            progress.CurrentFileBytesDownloaded = 1;
            progress.BytesPerSecond = 1;
            progress.EstimatedTimeRemaining = TimeSpan.FromSeconds(1);
            progress.Finished = true;
            progress.CurrentFile = "a";
            // Setting the same value again raises nothing, so CurrentFile appears only once.
            progress.CurrentFile = "a";

            // Each setter raises its own name and then one derived text, in that order;
            // TotalBytes, for example, doesn't raise DownloadSpeed.
            Assert.Equal(new[]
            {
                "TotalBytes", "TotalFilesSizeProgress",
                "TotalBytesDownloaded", "TotalFilesSizeProgress",
                "CurrentFileTotalBytes", "CurrentFileSizeProgress",
                "CurrentFileBytesDownloaded", "CurrentFileSizeProgress",
                "BytesPerSecond", "DownloadSpeed",
                "EstimatedTimeRemaining", "EstimatedTimeRemaingString",
                "Finished", "InProgress",
                "CurrentFile",
            }, raised);
            // Finished being true turns InProgress false.
            Assert.False(progress.InProgress);
        }
    }
}
