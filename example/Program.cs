/*
 * Runs one timed recording from the console. It installs a Windows Forms synchronization context,
 * builds an entry on the engine library beside the executable and prints every entry event. It
 * then starts the record, pumps messages for the given seconds, stops it and pumps again until the
 * result handler fires or 30 seconds pass. The handler's write to the local result is the only
 * link from the events to the exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using EvaluateLib;
using EvaluateLib.Dynamic;
using EvaluateLib.EvalResult;

namespace Example
{
    /// <summary>
    /// Records a reader for some seconds, evaluates the reading against a paper with the engine beside
    /// this program and prints the events and the result, as a client's UI thread would.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Needs exactly the paper path and a seconds count; exit code 2 marks bad usage, 1 a
            // missing result and 0 success.
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: Example.exe paper.txt seconds");
                return 2;
            }
            // Set before the entry is built; Pump's DoEvents runs this thread's message queue,
            // which is where Windows Forms posts queued work.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            string engine = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "iFlySEDll.dll");
            var entry = new EvaluateEntryDynamic(string.Empty, engine, new List<string>());
            ClientEvalResult result = null;
            entry.OnRecordBegin += (s, e) => Console.WriteLine("OnRecordBegin: {0} {1}", e.OnRecordType, e.ErrorMsgDetail);
            entry.OnEvalBegin += (s, e) => Console.WriteLine("OnEvalBegin");
            entry.OnMeterChanged += (s, e) => Console.WriteLine("OnMeterChanged: {0}", e.Value);
            entry.OnEvalProcess += (s, e) => Console.WriteLine("OnEvalProcess: word {0} score {1}", e.WordIndex, e.WordParms.Score);
            entry.OnRecordEnd += (s, e) => Console.WriteLine("OnRecordEnd: {0} {1}", e.OnRecordType, e.ErrorMsgDetail);
            entry.OnEvalOver += (s, e) => Console.WriteLine("OnEvalOver");
            entry.OnEvalResult += (s, e) =>
            {
                Console.WriteLine("OnEvalResult: error code {0}", e.ErrorCode);
                result = e.EvalResult;
            };

            var record = new RecordInfo
            {
                TempPath = Path.Combine(Path.GetTempPath(), "EvaluateLibExample"),
                PaperName = Path.GetFileName(args[0]),
                PaperBuffer = File.ReadAllBytes(args[0]),
                SoundName = "reading.wav",
                DistName = "reading.dat",
                EvalParms = new Dictionary<string, string> { { "category", "read_sentence" } },
                RecordPurpose = RecordPurpose.Evaluate,
                EvalWay = EvalWay.Local
            };
            entry.StartRecord(record);
            // A predicate that never holds waits the full time, e.g. an argument of 5 gives 5000
            // ms; a non-numeric count makes int.Parse throw.
            Pump(() => false, int.Parse(args[1]) * 1000);
            entry.StopRecord();
            Pump(() => result != null, 30000);
            Console.WriteLine(result == null ? "no result" : result.ToString());
            entry.Dispose();
            return result == null ? 1 : 0;
        }

        private static void Pump(Func<bool> until, int milliseconds)
        {
            var watch = Stopwatch.StartNew();
            // The predicate is checked before each pass, and the 10 ms sleep keeps the loop from
            // spinning.
            while (!until() && watch.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }
    }
}
