/*
 * Drives an EvaluateEntryDynamic through real recordings. Each test runs its body on its own STA
 * thread with a Windows Forms synchronization context, points MIC_WAV at generated PCM, and pumps
 * messages until event counters reach a target. Meter events act as the clock: the assertions
 * treat each one as at least 3200 bytes, which is 100 ms of 16 kHz 16-bit mono audio, so waiting
 * for N meters means N tenths of a second were captured. The saved files are then compared byte
 * for byte with the microphone input, and the event order, evaluation results and error reports
 * are checked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using EvaluateLib.Dynamic;
using EvaluateLib.Interface;
using NAudio.Wave;
using Xunit;

namespace EvaluateLib.Tests
{
    /// <summary>
    /// Records through NAudio's WaveIn on a thread that has a WindowsFormsSynchronizationContext and
    /// pumps messages, as a client's UI thread does; the microphone plays MIC_WAV.
    /// </summary>
    public class RecordingTests
    {
        /// <summary>
        /// Runs body on a new STA thread that also creates and disposes the entry, so the entry is
        /// built after the Windows Forms context is installed there.
        /// </summary>
        private static void OnUiThread(byte[] micPcm, Action<string, EvaluateEntryDynamic> body)
        {
            string dir = TestAudio.NewTempDir();
            // MIC_WAV is process-wide, which is why the assembly disables parallel tests. A null
            // micPcm points it at a file that is never written, and the error test expects that to
            // surface as BadDeviceId.
            Environment.SetEnvironmentVariable("MIC_WAV", micPcm == null ? Path.Combine(dir, "missing.wav") : TestAudio.WriteWav(dir, "mic.wav", micPcm));
            Exception error = null;
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                var entry = new EvaluateEntryDynamic("", TestAudio.EnginePath, new List<string>());
                try
                {
                    body(dir, entry);
                }
                catch (Exception ex)
                {
                    // The exception is only stored, so the entry is still disposed and the thread
                    // still ends before the test thread looks at it.
                    error = ex;
                }
                entry.Dispose();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            // ExceptionDispatchInfo rethrows with the original stack trace, so xunit reports the
            // failing assert inside body rather than this line.
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>
        /// Polls until the condition holds or 15 s pass. DoEvents lets callbacks posted to this
        /// thread's message queue run, and the short sleep keeps the loop from spinning. The final
        /// assert turns a timeout into a test failure.
        /// </summary>
        private static void Pump(Func<bool> until)
        {
            var watch = Stopwatch.StartNew();
            while (!until() && watch.ElapsedMilliseconds < 15000)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
            Assert.True(until(), "timed out");
        }

        /// <summary>
        /// Returns only the data chunk of a WAV file, without its header, so it can be compared
        /// with the raw PCM given to the microphone.
        /// </summary>
        private static byte[] Samples(string wavFile)
        {
            using (var reader = new WaveFileReader(wavFile))
            {
                var samples = new byte[reader.Length];
                reader.Read(samples, 0, samples.Length);
                return samples;
            }
        }

        [Fact]
        public void RecordAndEvaluate()
        {
            // Five bursts of 0.5 s each give 80000 bytes, 2.5 s of audio, and match the five words
            // of the paper.
            byte[] mic = TestAudio.Bursts(5, 12000);
            OnUiThread(mic, (dir, entry) =>
            {
                var events = new List<string>();
                var meters = new List<int>();
                OnEvalOverEventArgs over = null;
                OnEvalResultEventArgs result = null;
                entry.OnRecordBegin += (s, e) => events.Add("Begin:" + e.OnRecordType);
                entry.OnEvalBegin += (s, e) => events.Add("EvalBegin");
                entry.OnEvalProcess += (s, e) => events.Add("Process:" + e.WordIndex);
                entry.OnRecordEnd += (s, e) => events.Add("End:" + e.OnRecordType);
                entry.OnMeterChanged += (s, e) => meters.Add(e.Value);
                entry.OnEvalOver += (s, e) => over = e;
                entry.OnEvalResult += (s, e) => result = e;
                int freed = 0;
                var restarted = new ManualResetEvent(false);
                // Holds the first evaluation at its input-finish step until the next recording has
                // started, or until 10 s pass, and counts released engine instances. The
                // ManualResetEvent stays set once set, so later evaluations pass straight through.
                entry.EvalLogDetail += (s, e) =>
                {
                    if (e.EvalStep == "IseInputFinish") restarted.WaitOne(10000);
                    if (e.EvalStep == "IseDestroyInstance") freed++;
                };

                entry.StartRecord(TestAudio.Record(dir, EvalWay.Server, RecordPurpose.Evaluate));
                // 26 meter events are at least 2.6 s of capture, longer than the 2.5 s microphone
                // file.
                Pump(() => meters.Count >= 26);
                entry.StopRecord();
                // A new recording started while the last one is evaluated leaves it its record and file.
                var next = TestAudio.Record(dir, EvalWay.Local, RecordPurpose.JustRecord);
                next.SoundName = "next.wav";
                next.DistName = "next.dat";
                entry.StartRecord(next);
                restarted.Set();
                // freed reaching 1 means the first evaluation has released its engine instance
                // while the second recording is still running.
                Pump(() => freed == 1);
                entry.StopRecord();
                // Server evaluation raises EvalBegin before the recording begins, then one Process
                // event per paper word. The JustRecord recording adds only its own Begin and End.
                Assert.Equal(new[] { "EvalBegin", "Begin:RecordBegin", "Process:0", "Process:1", "Process:2", "Process:3", "Process:4", "End:RecordEnd", "Begin:RecordBegin", "End:RecordEnd" }, events);
                // over still names rec.dat even though next.dat was set before the first
                // evaluation finished.
                Assert.Equal(Path.Combine(dir, "rec.dat"), over.DistFile);
                Assert.True(File.Exists(over.DistFile));
                Assert.Null(result);
                // Only the prefix is compared, because the recording may run past the end of the
                // microphone data.
                Assert.Equal(mic, Samples(Path.Combine(dir, "rec.wav")).Take(mic.Length));
                Assert.Equal(TestAudio.Paper, File.ReadAllText(Path.Combine(dir, "paper.txt")));

                over = null;
                int heard = meters.Count;
                // This local evaluation reuses rec.wav and rec.dat in the same directory, and it
                // is the one that raises OnEvalResult with a score.
                entry.StartRecord(TestAudio.Record(dir, EvalWay.Local, RecordPurpose.Evaluate));
                Pump(() => meters.Count >= heard + 26);
                entry.StopRecord();
                // Waits for the second instance release before reading over and result.
                Pump(() => freed == 2);
                Assert.NotNull(over);
                Assert.Equal(0, result.ErrorCode);
                Assert.True(result.EvalResult.EvalJsonModel.Score > 90, result.EvalResult.ToString());
                Assert.Equal(5, result.EvalResult.EvalJsonModel.DetailVeracity.Sum(x => x.Words.Count));
            });
        }

        [Fact]
        public void JustRecordSavesWhatTheMicrophoneHeard()
        {
            // Three bursts are 1.5 s long. Waiting for 12 meters means at least 1.2 s was
            // captured, so the saved file must begin with that much microphone data.
            byte[] mic = TestAudio.Bursts(3, 12000);
            OnUiThread(mic, (dir, entry) =>
            {
                var meters = new List<int>();
                entry.OnMeterChanged += (s, e) => meters.Add(e.Value);
                entry.StartRecord(TestAudio.Record(dir, EvalWay.Server, RecordPurpose.JustRecord));
                Pump(() => meters.Count >= 12);
                entry.StopRecord();

                byte[] recorded = Samples(Path.Combine(dir, "rec.wav"));
                Assert.True(recorded.Length >= 12 * 3200);
                Assert.Equal(mic.Take(recorded.Length), recorded);
                // Meter 0 covers 0 to 0.1 s, inside the 0.3 s tone. Meter 4 covers 0.4 to 0.5 s,
                // inside the silence after it.
                Assert.True(meters[0] > 0 && meters[4] == 0, string.Join(",", meters));
            });
        }

        [Fact]
        public void RegulateReportsTheAverageMeterLevel()
        {
            // Two bursts give 1 s. Eight meters cover 0.8 s, spanning both tone and silence, so
            // both positive and zero levels occur.
            byte[] mic = TestAudio.Bursts(2, 12000);
            OnUiThread(mic, (dir, entry) =>
            {
                var meters = new List<int>();
                OnRegumvOverEventArgs over = null;
                entry.OnMeterChanged += (s, e) => meters.Add(e.Value);
                entry.OnRegumvOver += (s, e) => over = e;
                entry.StartRecord(TestAudio.Record(dir, EvalWay.Server, RecordPurpose.Regulate));
                Pump(() => meters.Count >= 8);
                entry.StopRecord();
                byte[] recorded = Samples(Path.Combine(dir, "rec.wav"));
                Assert.True(recorded.Length >= 8 * 3200);
                Assert.Equal(mic.Take(recorded.Length), recorded);

                var positive = meters.Where(x => x > 0).ToList();
                Assert.True(positive.Count > 0 && positive.Count < meters.Count);
                // The regulate result is the integer mean of the non-zero meter levels only, so
                // silence is left out. For levels 40, 40 and 41 it is 121 / 3 = 40.
                Assert.Equal(positive.Sum() / positive.Count, over.Result);
            });
        }

        [Fact]
        public void RecordingErrorsAreReported()
        {
            OnUiThread(null, (dir, entry) =>
            {
                var begins = new List<OnRecordBeginEventArgs>();
                var ends = new List<OnRecordEndEventArgs>();
                entry.OnRecordBegin += (s, e) => begins.Add(e);
                entry.OnRecordEnd += (s, e) => ends.Add(e);

                // Stopping while nothing is recording reports RecordHasStopped through OnRecordEnd
                // and does not throw.
                entry.StopRecord();
                Assert.Equal(OnRecordType.RecordHasStopped, ends.Single().OnRecordType);

                // With no microphone file the start fails, and the failure is reported through
                // OnRecordBegin.
                entry.StartRecord(TestAudio.Record(dir, EvalWay.Server, RecordPurpose.JustRecord));
                Assert.Equal(OnRecordType.RecordError, begins.Single().OnRecordType);
                Assert.NotEqual(string.Empty, begins.Single().ErrorMsg);
                Assert.Equal("BadDeviceId", begins.Single().ErrorMsgDetail);
            });
            OnUiThread(TestAudio.Bursts(1, 12000), (dir, entry) =>
            {
                int begins = 0;
                entry.OnRecordBegin += (s, e) => begins++;
                // A second StartRecord while a recording is already running raises no second
                // OnRecordBegin.
                entry.StartRecord(TestAudio.Record(dir, EvalWay.Server, RecordPurpose.JustRecord));
                entry.StartRecord(TestAudio.Record(dir, EvalWay.Server, RecordPurpose.Evaluate));
                entry.StopRecord();
                Assert.Equal(1, begins);
            });
        }
    }
}
