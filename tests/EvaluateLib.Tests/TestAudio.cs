/*
 * Builds the shared inputs for the recording tests: synthetic PCM, WAV files, unique temp
 * directories and a RecordInfo that puts every output in one directory. The assembly attribute
 * turns off parallel test runs, because OnUiThread sets the process-wide MIC_WAV variable and all
 * tests load the same engine path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NAudio.Wave;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvaluateLib.Tests
{
    /// <summary>
    /// Made audio (16 kHz, 16-bit mono: tone bursts separated by silence) and the paths the tests share.
    /// </summary>
    internal static class TestAudio
    {
        /// <summary>
        /// The engine DLL is expected beside the test binaries.
        /// </summary>
        public static readonly string EnginePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "iFlySEDll.dll");

        /// <summary>
        /// Five words, matching the five Process events and the word count that the evaluation test
        /// expects.
        /// </summary>
        public const string Paper = "Good morning. Everybody remembers yesterday.";

        /// <summary>
        /// Each burst is 8000 samples, 0.5 s at 16 kHz. It holds 4800 samples of a 440 Hz sine,
        /// then 3200 samples of silence, so one burst is 16000 bytes.
        /// </summary>
        public static byte[] Bursts(int count, short amplitude)
        {
            var samples = new List<byte>();
            for (int b = 0; b < count; b++)
            {
                for (int i = 0; i < 16000 * 5 / 10; i++)
                {
                    short value = i < 4800 ? (short)(amplitude * Math.Sin(2 * Math.PI * 440 * i / 16000)) : (short)0;
                    // Low byte first, because 16-bit PCM in WAV is little-endian.
                    samples.Add((byte)value);
                    samples.Add((byte)(value >> 8));
                }
            }
            return samples.ToArray();
        }

        public static string WriteWav(string dir, string name, byte[] pcm)
        {
            string file = Path.Combine(dir, name);
            // Disposing the writer finalizes the header sizes, so the file can be read as soon as
            // this method returns.
            using (var writer = new WaveFileWriter(file, new WaveFormat(16000, 16, 1)))
            {
                writer.Write(pcm, 0, pcm.Length);
            }
            return file;
        }

        public static string NewTempDir()
        {
            // A GUID in N form gives each call its own directory.
            string dir = Path.Combine(Path.GetTempPath(), "evaluatelib-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static RecordInfo Record(string dir, EvalWay evalWay, RecordPurpose purpose)
        {
            // Every recording made with this info writes rec.wav and rec.dat into dir, so a later
            // recording overwrites an earlier one unless its names are changed.
            return new RecordInfo
            {
                TempPath = dir,
                PaperName = "paper.txt",
                PaperBuffer = System.Text.Encoding.UTF8.GetBytes(Paper),
                SoundName = "rec.wav",
                DistName = "rec.dat",
                EvalParms = new Dictionary<string, string> { { "category", "read_sentence" } },
                RecordPurpose = purpose,
                EvalWay = evalWay
            };
        }
    }
}
