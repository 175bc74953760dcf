/*
 * Exercises the engine library at TestAudio.EnginePath through EvalHelper, EvaluateEntryDynamic
 * and DllImporter, using records and audio made by TestAudio. Evaluate runs one BeginEval, chunked
 * DoEval and EndEval pass on a background thread and returns what EvalFinished delivered. The
 * facts cover scoring under two Bursts settings, saving and binding a reader model, endpoint
 * timing and refusal of bad input. They also cover raw export calls and offline evaluation through
 * the entry, including that Dispose unloads the library.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using EvaluateLib.Dynamic;
using EvaluateLib.EvalResult;
using EvaluateLib.Interface;
using Xunit;

namespace EvaluateLib.Tests
{
    public class EngineTests
    {
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int ProcAbout(string key, StringBuilder buf, int cap);

        private static ClientEvalResultArgs Evaluate(EvalHelper helper, RecordInfo record, byte[] pcm, EvalWay evalWay, string distFile)
        {
            ClientEvalResultArgs finished = null;
            // The handler overwrites on each raise, so the last EvalFinished wins; it is removed
            // at the end so later passes on the same helper do not write into this pass's local.
            EventHandler<ClientEvalResultArgs> handler = (s, e) => finished = e;
            helper.EvalFinished += handler;
            // On a worker, so that an EndEval left waiting fails the test.
            var worker = new Thread(() =>
            {
                helper.BeginEval(record.PaperBuffer, record.EvalParms);
                // Feeds 3200-byte chunks and drops any tail shorter than that, e.g. 10000 bytes
                // gives chunks at 0, 3200 and 6400 and drops the last 400.
                for (int s = 0; s + 3200 <= pcm.Length; s += 3200)
                {
                    helper.DoEval(pcm.Skip(s).Take(3200).ToArray());
                }
                helper.EndEval(evalWay, distFile, record);
            }) { IsBackground = true };
            worker.Start();
            // Join with a timeout returns false if the worker is still inside EndEval after 10 s;
            // as a background thread, the worker then does not keep the test process alive.
            Assert.True(worker.Join(10000), "EndEval still waits");
            helper.EvalFinished -= handler;
            return finished;
        }

        [Fact]
        public void EvalHelperScoresTheAudioAgainstThePaper()
        {
            string dir = TestAudio.NewTempDir();
            var record = TestAudio.Record(dir, EvalWay.Local, RecordPurpose.Evaluate);
            using (var helper = new EvalHelper(TestAudio.EnginePath, new List<string>(), ""))
            {
                // A second helper made while the first waits for the engine leaves the first its own
                // callback and signal.
                EvalHelper other = null;
                int words = 0;
                helper.EvalLogDetail += (s, e) => { if (e.EvalStep == "IseInputFinish" && other == null) other = new EvalHelper(TestAudio.EnginePath, new List<string>(), ""); };
                // Counts word events across both Local runs, so the later check for 10 means five
                // per run of Bursts(5, ...).
                helper.EvalProcessing += (s, e) => { if (e.EventType == ClientEvalEvent.EvalProcessing) words++; };
                var loud = Evaluate(helper, record, TestAudio.Bursts(5, 12000), EvalWay.Local, null);
                Assert.Equal(0, loud.ErrCode);
                EvaluatingResult model = loud.EvalResultDetail.EvalJsonModel;
                Assert.Equal(new[] { "Good morning.", "Everybody remembers yesterday." }, model.DetailVeracity.Select(x => x.Txt));
                Assert.Equal(new[] { "Everybody", "remembers", "yesterday" }, model.DetailVeracity[1].Words.Select(x => x.Txt));
                Assert.Equal(100, model.Integrity);
                Assert.True(model.Score > 90 && model.FluencyScore < 100, model.ToString());
                // EC holds the error-detect score as text: "0" here and "1" for the quiet run.
                Assert.Equal("0", model.DetailVeracity[0].Words[0].EC);

                var quiet = Evaluate(helper, record, TestAudio.Bursts(5, 1500), EvalWay.Local, null).EvalResultDetail.EvalJsonModel;
                Assert.True(quiet.Score < 30 && quiet.Integrity == 0, quiet.ToString());
                Assert.Equal("1", quiet.DetailVeracity[0].Words[0].EC);
                Assert.Equal(10, words);
                // Disposing other also fails the test with a null reference if the log handler
                // never saw IseInputFinish.
                other.Dispose();

                string distFile = Path.Combine(dir, "rec.dat");
                // With EvalWay.Server the result goes to distFile, whose text is checked for a
                // per-word line.
                Assert.Equal(0, Evaluate(helper, record, TestAudio.Bursts(5, 12000), EvalWay.Server, distFile).ErrCode);
                Assert.Contains("  word 2 score=", File.ReadAllText(distFile));

                Assert.NotEqual(string.Empty, helper.About("version"));
                Assert.Equal(string.Empty, helper.About("no-such-key"));
            }
        }

        [Fact]
        public void ChapterSavesTheReaderModelThatLaterEvaluationsBind()
        {
            string dir = TestAudio.NewTempDir();
            var chapter = TestAudio.Record(dir, EvalWay.Local, RecordPurpose.Evaluate);
            chapter.EvalParms["category"] = "read_chapter";
            var sentence = TestAudio.Record(dir, EvalWay.Local, RecordPurpose.Evaluate);
            var log = new List<EvalLogDetail>();
            using (var helper = new EvalHelper(TestAudio.EnginePath, new List<string>(), ""))
            {
                helper.EvalLogDetail += (s, e) => log.Add(e);
                var before = Evaluate(helper, sentence, TestAudio.Bursts(5, 3000), EvalWay.Local, null).EvalResultDetail.EvalJsonModel;
                // A directory that does not exist makes the model save fail, and that failure
                // shows only in the logged code.
                chapter.TempPath = Path.Combine(dir, "missing", "dir");
                Evaluate(helper, chapter, TestAudio.Bursts(5, 3000), EvalWay.Local, null);
                Assert.NotEqual(0, log.Last(x => x.EvalStep == "IseSaveUserModel").ErrCode);
                chapter.TempPath = dir;
                Evaluate(helper, chapter, TestAudio.Bursts(5, 3000), EvalWay.Local, null);
                Assert.Equal(0, log.Last(x => x.EvalStep == "IseSaveUserModel").ErrCode);
                var after = Evaluate(helper, sentence, TestAudio.Bursts(5, 3000), EvalWay.Local, null).EvalResultDetail.EvalJsonModel;

                // Single requires exactly one load and one bind across all four passes.
                Assert.Equal(0, log.Single(x => x.EvalStep == "IseLoadUserModel").ErrCode);
                Assert.Equal(0, log.Single(x => x.EvalStep == "IseBindUserModel").ErrCode);
                // The bound model must raise the score over the first pass on the same record and
                // audio.
                Assert.True(after.Score > before.Score, before.Score + " then " + after.Score);
            }
        }

        [Fact]
        public void VadReportsTheEndOfSpeechAfterTheLastWord()
        {
            var record = TestAudio.Record(TestAudio.NewTempDir(), EvalWay.Local, RecordPurpose.Evaluate);
            record.EvalParms["vad_enable"] = "1";
            var events = new List<ClientEvalEvent>();
            using (var helper = new EvalHelper(TestAudio.EnginePath, new List<string>(), ""))
            {
                helper.EvalProcessing += (s, e) => events.Add(e.EventType);
                Evaluate(helper, record, TestAudio.Bursts(5, 12000), EvalWay.Local, null);
            }
            // If no endpoint arrives, IndexOf gives -1, Take(-1) yields nothing and the count of 5
            // fails.
            int end = events.IndexOf(ClientEvalEvent.VADEndpoint);
            // All five word events must come before the endpoint, and the endpoint must come
            // exactly once.
            Assert.Equal(5, events.Take(end).Count(x => x == ClientEvalEvent.EvalProcessing));
            Assert.Equal(1, events.Count(x => x == ClientEvalEvent.VADEndpoint));
        }

        [Fact]
        public void EngineRefusesUnknownParameterAndEmptyPaper()
        {
            using (var helper = new EvalHelper(TestAudio.EnginePath, new List<string>(), ""))
            {
                var parms = new Dictionary<string, string> { { "category", "read_sentence" }, { "no_such_param", "1" } };
                // An unknown parameter name must make BeginEval throw EvalException.
                var unknown = Assert.Throws<EvalException>(() => helper.BeginEval(Encoding.UTF8.GetBytes(TestAudio.Paper), parms));
                parms.Remove("no_such_param");
                // A paper of only whitespace must also be refused, with a different code, so the
                // two failures can be told apart.
                var empty = Assert.Throws<EvalException>(() => helper.BeginEval(Encoding.UTF8.GetBytes(" \n "), parms));
                Assert.NotEqual(0, unknown.ErrorCode);
                Assert.NotEqual(0, empty.ErrorCode);
                Assert.NotEqual(unknown.ErrorCode, empty.ErrorCode);
            }
            // A missing engine file must fail in the entry's constructor, with any exception type.
            Assert.ThrowsAny<Exception>(() => new EvaluateEntryDynamic("", TestAudio.EnginePath + ".missing", new List<string>()));
        }

        [Fact]
        public void DllImporterCallsAnExportByName()
        {
            IntPtr hLib = DllImporter.LoadLibraryW(TestAudio.EnginePath);
            Assert.NotEqual(IntPtr.Zero, hLib);
            var about = (ProcAbout)DllImporter.InvokeMethod<ProcAbout>(hLib, "IseAbout");
            var buf = new StringBuilder(30);
            Assert.Equal(0, about("version", buf, buf.Capacity));
            Assert.NotEqual(string.Empty, buf.ToString());
            Assert.NotEqual(0, DllImporter.FreeLibrary(hLib));
            // A zero module handle must give a zero address rather than an exception.
            Assert.Equal(IntPtr.Zero, DllImporter.GetProcAddress(IntPtr.Zero, "IseAbout"));

            byte[] bytes = { 1, 2, 3, 250 };
            GCHandle pin;
            // BytesToPtr hands back a pin that must be freed; the round trip must return the same
            // four bytes, 250 included.
            Assert.Equal(bytes, DllImporter.PtrToBytes(DllImporter.BytesToPtr(bytes, out pin), bytes.Length));
            pin.Free();
            IntPtr copy = DllImporter.BytesToPtr2(bytes);
            Assert.Equal(bytes, DllImporter.PtrToBytes(copy, bytes.Length));
            // The second form is freed with Marshal.FreeHGlobal, so it is treated as an unmanaged
            // copy with no pin.
            Marshal.FreeHGlobal(copy);
        }

        [Fact]
        public void OfflineEvalOnAFreshEntryReportsTheResult()
        {
            string dir = TestAudio.NewTempDir();
            TestAudio.WriteWav(dir, "rec.wav", TestAudio.Bursts(5, 12000));
            var entry = new EvaluateEntryDynamic("", TestAudio.EnginePath, new List<string>());
            var over = new List<OnEvalOverEventArgs>();
            OnEvalResultEventArgs result = null;
            entry.OnEvalOver += (s, e) => over.Add(e);
            entry.OnEvalResult += (s, e) => result = e;

            // The Server way raises EvalOver with a file that exists, but raises no OnEvalResult.
            entry.OfflineEval(TestAudio.Record(dir, EvalWay.Server, RecordPurpose.Evaluate));
            Assert.True(File.Exists(over.Single().DistFile));
            Assert.Null(result);

            // The Local way on the same entry raises a second EvalOver and also delivers the
            // scored result.
            entry.OfflineEval(TestAudio.Record(dir, EvalWay.Local, RecordPurpose.Evaluate));
            Assert.Equal(2, over.Count);
            Assert.True(result.EvalResult.EvalJsonModel.Score > 90);
            entry.Dispose();
            // /proc/self/maps lists the files mapped into this process, so the engine's absence
            // shows that Dispose unloaded it; this check works only on Linux.
            Assert.DoesNotContain("iFlySEDll.dll", File.ReadAllText("/proc/self/maps"));
        }

        [Fact]
        public void StepwiseOfflineEvalRaisesEvalOverOnAWorker()
        {
            string dir = TestAudio.NewTempDir();
            var entry = new EvaluateEntryDynamic("", TestAudio.EnginePath, new List<string>());
            var done = new ManualResetEvent(false);
            string distFile = null;
            entry.OnEvalOver += (s, e) => distFile = e.DistFile;
            // The test waits on the IseDestroyInstance log step, not on EndOffLineEval's return,
            // to know the pass is over.
            entry.EvalLogDetail += (s, e) => { if (e.EvalStep == "IseDestroyInstance") done.Set(); };

            var record = TestAudio.Record(dir, EvalWay.Server, RecordPurpose.Evaluate);
            entry.BeginOffLineEval(record);
            byte[] pcm = TestAudio.Bursts(5, 12000);
            for (int s = 0; s + 3200 <= pcm.Length; s += 3200)
            {
                entry.DoEval(pcm.Skip(s).Take(3200).ToArray());
            }
            entry.EndOffLineEval(record);
            Assert.True(done.WaitOne(10000));
            // The file is expected in dir under the name rec.dat.
            Assert.Equal(Path.Combine(dir, "rec.dat"), distFile);
            entry.Dispose();
        }
    }
}
