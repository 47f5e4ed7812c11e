using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jalnovel.Tests
{
    /// <summary>
    /// The reader stand-in's file: each test describes the reader and the card on it here.
    /// </summary>
    public static class StandIn
    {
        private static readonly string ReaderFile = Path.Combine(Path.GetTempPath(), $"jalnovel-reader-{Guid.NewGuid():N}.txt");

        static StandIn()
        {
            Environment.SetEnvironmentVariable("JALNOVEL_READER_FILE", ReaderFile);
        }

        public const string Reader5x21 = "OMNIKEY CardMan 5x21-CL 0";

        /// <summary>
        /// Replaces the file in one step, so the stand-in never reads half of it.
        /// </summary>
        public static void PutOnReader(params string[] lines)
        {
            var temporary = ReaderFile + ".new";
            File.WriteAllLines(temporary, lines);
            if (File.Exists(ReaderFile))
            {
                File.Replace(temporary, ReaderFile, null);
            }
            else
            {
                File.Move(temporary, ReaderFile);
            }
        }

        public static string[] Read()
        {
            return File.ReadAllLines(ReaderFile);
        }
    }
}
