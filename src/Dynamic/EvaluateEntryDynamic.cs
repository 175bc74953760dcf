/*
 * Records 16 kHz 16-bit mono microphone audio to a WAV file through NAudio and, depending on the
 * record's purpose, also streams it to a speech evaluation helper, only records it, or measures
 * the average input level for volume calibration. StartRecord picks the mode, opens a fresh WaveIn
 * and WaveFileWriter and marks the status Recording. The DataAvailable handlers then write, meter
 * and, when evaluating, forward each buffer while that status holds. StopRecord stops and releases
 * the device and, for evaluation, runs EndEval on a new thread; the helper's progress and finish
 * callbacks are turned into this class's public events. OfflineEval and the
 * BeginOffLineEval/EndOffLineEval pair score an existing WAV file or caller-fed data through the
 * same helper.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using EvaluateLib.Interface;
using NAudio;
using NAudio.Wave;

#endregion

namespace EvaluateLib.Dynamic
{
    /// <summary>
    /// One instance holds at most one capture device and one WAV writer at a time; each recording
    /// mode calls AudioReset before opening new ones.
    /// </summary>
    public class EvaluateEntryDynamic : IEvaluateEntry, IDisposable
    {
        #region 私有变量

        private readonly IEvalHelper _evalMgr;
        /// <summary>
        /// Record of the last accepted StartRecord. StopRecord uses its purpose to choose a stop
        /// path, and the meter code reads it on every buffer.
        /// </summary>
        private RecordInfo _recInfo;
        /// <summary>
        /// Gate for the data handlers: buffers are written and forwarded only while this is
        /// Recording. StartRecord sets Recording, and StopRecord sets RecordStoped or, after
        /// calibration, Null.
        /// </summary>
        private EvalStatus _curRecStatus;
        /// <summary>
        /// Result file path chosen in StartRecord and handed to EndEval when an evaluation
        /// recording stops.
        /// </summary>
        private string _distFile;
        private WaveIn _speechMgr;
        private WaveFileWriter _wavWriter;
        private readonly List<string> _dependDlls;
        /// <summary>
        /// Sum of the positive meter values seen during a calibration recording; _energyCount
        /// counts them. StopRecord turns the two into an integer average and clears both.
        /// </summary>
        private int _energy;
        private int _energyCount;

        #endregion

        #region Contructors

        /// <summary>
        /// Unpacks the model into the key, engine library path and dependency list used by the
        /// other constructor.
        /// </summary>
        public EvaluateEntryDynamic(EvalEntryModel entryModel)
            : this(entryModel.ActiveKey, entryModel.IflyseDll, entryModel.DependDlls)
        {
        }

        public EvaluateEntryDynamic(string activeKey, string iflyseDll, List<string> dependDlls)
        {
            try
            {
                _disposed = false;
                _activeKey = activeKey;
                _iflyseDll = iflyseDll;
                _dependDlls = dependDlls;
                // The helper is built first, and all three of its events are wired before any
                // recording can start, so no progress, finish or log callback is missed.
                _evalMgr = new EvalHelper(_iflyseDll, _dependDlls, _activeKey);
                _evalMgr.EvalProcessing += evalMgr_EvalProcessing;
                _evalMgr.EvalFinished += evalMgr_EvalFinished;
                _evalMgr.EvalLogDetail += _evalMgr_EvalLogDetail;
                _curRecStatus = EvalStatus.Null;
            }
            catch (Exception ex)
            {
                LogUtil.Log.Error("EvaluateEntryDynamic::ctor", ex);
                // An entry without its engine helper can do nothing: the caller learns why here.
                throw;
            }
        }

        #endregion

        private void _evalMgr_EvalLogDetail(object sender, EvalLogDetail e)
        {
            // Tags the log entry with its origin before it is passed on unchanged to this class's
            // own EvalLogDetail subscribers.
            e.From = "Client";
            //Just Invoke...
            if (EvalLogDetail != null)
                EvalLogDetail(sender, e);
        }

        #region Events

        /// <summary>
        /// Readonly, so these values are fixed once the constructor has run and are only used to
        /// build the helper.
        /// </summary>
        private readonly string _activeKey = string.Empty;
        private readonly string _iflyseDll = string.Empty;

        #endregion

        #region EventHandler

        /// <summary>
        /// DataAvailable handler for the Evaluate and Regulate modes; only Evaluate forwards audio
        /// to the engine, and both write the WAV file and update the meter.
        /// </summary>
        private void speechMgr_DataAvailable(object sender, WaveInEventArgs e)
        {
            try
            {
                //录音状态 发送 数据到科大的mgr进行处理；   
                if (_curRecStatus == EvalStatus.Recording)
                {
                    // Only the first BytesRecorded bytes hold audio: a buffer the device hands back
                    // when capture stops may be partly filled.
                    byte[] recData = new byte[e.BytesRecorded];
                    Array.Copy(e.Buffer, recData, e.BytesRecorded);
                    // A calibration recording also arrives here; it is written and metered but not
                    // scored.
                    if (_recInfo.RecordPurpose == RecordPurpose.Evaluate)
                        _evalMgr.DoEval(recData);
                    //保存录音数据
                    _wavWriter.Write(recData, 0, recData.Length);
                    int value = ByteToMeter(recData);
                    //显示音频数据
                    InvokeOnMeterChanged(value, recData);
                }
            }
            catch (Exception ex)
            {
                // Any failure while handling a buffer ends the whole recording through the normal
                // stop path and then logs the error.
                StopRecord();
                LogUtil.Log.Error("EvaluateEntryDynamic::speechMgr_DataAvailable", ex);
            }
        }

        /// <summary>
        /// DataAvailable handler for JustRecord mode: writes to the WAV file and meters, with no
        /// engine involved.
        /// </summary>
        private void speechMgr_DataAvailable_JustRecord(object sender, WaveInEventArgs e)
        {
            try
            {
                //录音状态
                if (_curRecStatus == EvalStatus.Recording)
                {
                    //保存录音数据
                    _wavWriter.Write(e.Buffer, 0, e.BytesRecorded);
                    // The meter event gets its own copy of the recorded bytes, so a subscriber
                    // holding it is not affected when the device reuses e.Buffer.
                    byte[] recData = new byte[e.BytesRecorded];
                    Array.Copy(e.Buffer, recData, e.BytesRecorded);
                    int value = ByteToMeter(recData);
                    //显示音频数据
                    InvokeOnMeterChanged(value, recData);
                }
            }
            catch (Exception ex)
            {
                StopRecord();
                LogUtil.Log.Error("EvaluateEntryDynamic::speechMgr_DataAvailable", ex);
            }
        }

        /// <summary>
        /// Reports by the way and result file of the evaluation that finished, which a recording
        /// started since leaves alone.
        /// </summary>
        private void evalMgr_EvalFinished(object sender, ClientEvalResultArgs e)
        {
            switch (e.EvalWay)
            {
                case EvalWay.Server:
                   if (OnEvalOver != null)
                    {
                        var args = new OnEvalOverEventArgs();
                        // For server evaluation the result path is reported only when the file is
                        // actually on disk; otherwise the event still fires with DistFile left
                        // unset.
                        if (File.Exists(e.DistFile))
                        {
                            args.DistFile = e.DistFile;
                        }
                        OnEvalOver(this, args);
                    }
                    break;
                case EvalWay.Local://本地评测 因为本地评测的评测是异步的，所以要用评测结束的事件来通知前台。
                    //先通知评测完成，再发送结果
                    if (OnEvalOver != null)
                    {
                        OnEvalOver(this, new OnEvalOverEventArgs());
                    }
                    if (OnEvalResult != null)
                    {
                        var args = new OnEvalResultEventArgs();
                        args.EvalResult = e.EvalResultDetail;
                        args.ErrorCode = e.ErrCode;
                        OnEvalResult(this, args);
                    }
                    break;
            }
        }

        /// <summary>
        /// Converts helper progress into public events: a State event with value 1 raises
        /// OnEvalBegin, a per-unit score is copied into OnEvalProcess, and a voice endpoint stops
        /// capture.
        /// </summary>
        private void evalMgr_EvalProcessing(object sender, EvalProcessingArgs e)
        {
            if (e.EventType == ClientEvalEvent.State)
            {
                if (e.Value == 1)
                {
                    if (OnEvalBegin != null)
                    {
                        OnEvalBegin(this, new EventArgs());
                    }
                }
            }

            if (e.EventType == ClientEvalEvent.EvalProcessing)
            {
                if (OnEvalProcess != null)
                {
                    var args = new OnEvalProcessEventArgs();
                    // Field-by-field copy of the engine's unit detail into the public WordParms
                    // shape, so subscribers never see the engine's own structure.
                    args.WordIndex = e.UnitDetail.unit_index;
                    args.Status = e.UnitDetail.unit_read_status;
                    var wp = new WordParms();
                    wp.Accuracy = e.UnitDetail.unit_accuracy;
                    wp.Confidence = e.UnitDetail.unit_score_confidence;
                    wp.ErrCheckStatus = e.UnitDetail.unit_errcheck_status;
                    wp.Fluency = e.UnitDetail.unit_fluency;
                    wp.Score = e.UnitDetail.unit_score;
                    wp.TimeBegin = e.UnitDetail.time_beg;
                    wp.TimeEnd = e.UnitDetail.time_end;
                    wp.Utype = e.UnitDetail.unit_type;

                    args.WordParms = wp;
                    OnEvalProcess(this, args);
                }
            }
            if (e.EventType == ClientEvalEvent.VADEndpoint)
            {                
                // Stops capture on the device only. The status, the writer and the EndEval call
                // are still handled by StopRecord.
                _speechMgr.StopRecording();
            }
        }

        #endregion

        #region Method   可以不让子类继承，只是让引用本类的使用

        /// <summary>
        /// Evaluate mode: stores a copy of the paper next to the recording, starts the engine with
        /// the paper and parameters, then opens the WAV file and starts capture. If TempPath is
        /// null or empty, nothing is opened and no exception is raised.
        /// </summary>
        private void RecordEval(RecordInfo recInfo)
        {
            if (!string.IsNullOrEmpty(recInfo.TempPath))
            {
                AudioReset();
                //开设备文件准备录音
                _speechMgr = new WaveIn();
                // 16000 samples per second, 2 bytes each, one channel, so 32000 bytes of audio per
                // second. The engine, the WAV writer and the meter all assume this format.
                _speechMgr.WaveFormat = new WaveFormat(16000, 16, 1);
                _speechMgr.DataAvailable += speechMgr_DataAvailable;
                //init eval
                //将试卷保存到temp_dir
                //方便以后查看
                if (!Directory.Exists(recInfo.TempPath)) Directory.CreateDirectory(recInfo.TempPath);
                string tempPaperPath = Path.Combine(recInfo.TempPath, recInfo.PaperName);
                File.WriteAllBytes(tempPaperPath, recInfo.PaperBuffer);

                // The engine is started before the device, so the first forwarded buffer reaches
                // an evaluation that is already open.
                _evalMgr.BeginEval(recInfo.PaperBuffer,recInfo.EvalParms);
                string recFile = GetSoundFile(recInfo);
                _wavWriter = new WaveFileWriter(recFile, _speechMgr.WaveFormat);

                // BeginRecord keeps the data handler inactive. StartRecord changes it to Recording
                // after this method returns.
                _curRecStatus = EvalStatus.BeginRecord;
                _speechMgr.StartRecording();
            }
        }

        /// <summary>
        /// Returns TempPath combined with SoundName after deleting any file already there, so the
        /// writer always starts an empty WAV.
        /// </summary>
        private static string GetSoundFile(RecordInfo recInfo)
        {

            var recFile = Path.Combine(recInfo.TempPath, recInfo.SoundName);
            //delete exist wavFile
            if (File.Exists(recFile))
            {
                File.Delete(recFile);
            }
            return recFile;
        }

        /// <summary>
        /// Deleting an earlier result first means the File.Exists check in evalMgr_EvalFinished
        /// only finds a file written after this call.
        /// </summary>
        private static string GetDistFile(RecordInfo recInfo)
        {
            var distFile = Path.Combine(recInfo.TempPath, recInfo.DistName);
            //delete exist distFile
            if (File.Exists(distFile))
            {
                File.Delete(distFile);
            }
            return distFile;
        }

        /// <summary>
        /// JustRecord mode: same setup as RecordEval, including the paper copy, but the engine is
        /// never started and the record-only data handler is attached.
        /// </summary>
        private void JustRecord(RecordInfo recInfo)
        {
            if (!string.IsNullOrEmpty(recInfo.TempPath))
            {
                AudioReset();
                //开设备文件准备录音
                _speechMgr = new WaveIn();
                _speechMgr.WaveFormat = new WaveFormat(16000, 16, 1);
                _speechMgr.DataAvailable += speechMgr_DataAvailable_JustRecord;
                //将试卷保存到temp_dir
                //方便以后查看
                if (!Directory.Exists(recInfo.TempPath)) Directory.CreateDirectory(recInfo.TempPath);
                string tempPaperPath = Path.Combine(recInfo.TempPath, recInfo.PaperName);
                File.WriteAllBytes(tempPaperPath, recInfo.PaperBuffer);
                string recFile = GetSoundFile(recInfo);
                _wavWriter = new WaveFileWriter(recFile, _speechMgr.WaveFormat);

                _curRecStatus = EvalStatus.BeginRecord;
                _speechMgr.StartRecording();
            }
        }

        /// <summary>
        /// byte 数据转换为能量值
        /// </summary>
        /// <param name="buffer">要被测试的数据</param>
        /// <returns>能量值</returns>
        private static int ByteToMeter(byte[] buffer)
        {
            // Steps through the buffer four bytes at a time and reads one 16-bit sample at each
            // step, so it uses every other sample of the mono stream. The result is the mean
            // absolute value as a percentage of full scale (32768). Example: readings 16384 and
            // -16384 give a total of 32768, a mean of 16384, and 16384 / 32768 * 100 = 50.
            double[] data = new double[buffer.Length / 4];
            int j = 0;
            for (var i = 0; i < buffer.Length; i = i + 4)
            {
                data[j] = BitConverter.ToInt16(buffer, i);
                j++;
            }
            double total = 0;
            foreach (var sample in data)
            {
                if (sample > 0) total += sample;
                else total += -sample;
            }
            // The integer cast truncates, so quiet input such as a mean of 300 gives 300 / 32768 *
            // 100 ≈ 0.9, reported as 0.
            int value = (int)(total / data.Length / 32768 * 100);
            return value;
        }

        /// <summary>
        /// Scores a saved WAV file synchronously on the caller's thread: opens the engine, feeds
        /// the file's data after the header in fixed chunks, then calls EndEval with a freshly
        /// cleared result path.
        /// </summary>
        public void OfflineEval(RecordInfo recInfo)
        {
            _evalMgr.BeginEval(recInfo.PaperBuffer, recInfo.EvalParms);
            string waveFile = Path.Combine(recInfo.TempPath, recInfo.SoundName);
            var buffer = File.ReadAllBytes(waveFile);

            int length = buffer.Length;
            // For the 16 kHz 16-bit mono files this class writes, 3200 bytes is 100 ms of audio. A
            // tail shorter than a full chunk is not sent: a file of 44 + 7000 bytes feeds two
            // chunks (6400 bytes), and the last 600 bytes are dropped.
            int size = 3200;
            // Skips a fixed 44-byte header. This matches the canonical PCM WAV header layout.
            int s = 44;//去掉wav得到head-44 
            try
            {
                while (s + size <= length)
                {
                    var tempBuffer = new byte[size];

                    Buffer.BlockCopy(buffer, s, tempBuffer, 0, size);
                    s = s + size;
                    _evalMgr.DoEval(tempBuffer);
                }
            }
            catch (Exception ex)
            {
                // A failure while feeding chunks is only logged; EndEval below still runs on
                // whatever was fed.
                LogUtil.Log.Error("EvaluateEntryDynamic::OfflineEval : ",ex);
            }

            string distFile = GetDistFile(recInfo);
            _evalMgr.EndEval(recInfo.EvalWay, distFile, recInfo);
        }

        /// <summary>
        /// First half of caller-driven offline scoring: opens the engine with the paper. Data is
        /// then pushed through DoEval, and EndOffLineEval closes it.
        /// </summary>
        public void BeginOffLineEval(RecordInfo recInfo)
        {
            _evalMgr.BeginEval(recInfo.PaperBuffer, recInfo.EvalParms);
        }

        public void EndOffLineEval(RecordInfo recInfo)
        {
            //方便起见
            //离线评测是在主前台执行中的
            //这里使用一个线程来处理
            //但是会有问题，就是评测中再次用本类对象发起评测
            //就会出现二义性
            //如果对这个处理按无效处理
            var thread = new Thread(() =>
                                        {
                                            string distFile = GetDistFile(recInfo);
                                            _evalMgr.EndEval(recInfo.EvalWay, distFile, recInfo);
                                        });
            thread.Start();
        }

        /// <summary>
        /// Forwards caller-supplied audio to the engine. A failure stops any current recording and
        /// is logged instead of being thrown.
        /// </summary>
        public void DoEval(byte[] recData)
        {
            try
            {
                _evalMgr.DoEval(recData);
            }
            catch (Exception ex)
            {
                StopRecord();
                LogUtil.Log.Error("EvaluateEntryDynamic::DoEval:", ex);
            }
        }

        /// <summary>
        /// Entry point for all recording modes. It ignores the call while a recording is running or
        /// when recInfo is null, remembers the record and result path, opens the mode's device, and
        /// reports the outcome through OnRecordBegin.
        /// </summary>
        public void StartRecord(RecordInfo recInfo)
        {
            if (_curRecStatus == EvalStatus.Recording) return;
            //记录录音动机
            if (recInfo == null) return;
            _recInfo = recInfo;
            _distFile = GetDistFile(recInfo);
            try
            {
                if (EvalStatus.Recording == _curRecStatus)
                    StopRecord();
                switch (recInfo.RecordPurpose)
                {
                    case RecordPurpose.JustRecord:
                        JustRecord(recInfo);
                        break;
                    case RecordPurpose.Evaluate:
                        RecordEval(recInfo);
                        break;
                    case RecordPurpose.Regulate:
                        Audition(recInfo);
                        break;
                    // This purpose opens no device or file, but the status below still becomes
                    // Recording.
                    case RecordPurpose.DesdEval:
                        break;
                }

                // Set only after the mode method returned without throwing; this is what lets the
                // data handlers start writing.
                _curRecStatus = EvalStatus.Recording;
                InvokeOnRecordBegin(OnRecordType.RecordBegin, MmResult.NoError);
            }
            catch(EvalException eEx)
            {
                // Every failure branch reports RecordError, marks the status stopped, and releases
                // any half-opened device and writer. An engine error carries its own code, logged
                // here, while a device error passes NAudio's MmResult to subscribers.
                InvokeOnRecordBegin(OnRecordType.RecordError, MmResult.UnspecifiedError);
                _curRecStatus = EvalStatus.RecordStoped;
                AudioReset();
                LogUtil.Log.Error(string.Format("EvaluateEntryDynamic::StartRecord:ErrorCode:{0}", eEx.ErrorCode));
            }
            catch (MmException mEx)
            {
                InvokeOnRecordBegin(OnRecordType.RecordError, mEx.Result);
                _curRecStatus = EvalStatus.RecordStoped;
                AudioReset();
                LogUtil.Log.Error("EvaluateEntryDynamic::StartRecord", mEx);
            }
            catch (Exception ex)
            {
                InvokeOnRecordBegin(OnRecordType.RecordError, MmResult.UnspecifiedError);
                _curRecStatus = EvalStatus.RecordStoped;
                AudioReset();
                LogUtil.Log.Error("EvaluateEntryDynamic::StartRecord", ex);                
            }
        }

        public void StopRecord()
        {
            #region 音频调节专用  判断调节音量 直接返回能量值给上层
            // Volume calibration has its own stop path. It reports the average meter value,
            // clears the purpose and counters, then stops and resets the device.
            if (_recInfo != null && _recInfo.RecordPurpose == RecordPurpose.Regulate)
            {
                int result = 0;
                // Guards the average against no positive readings. Example: meter values 10, 0 and
                // 20 are stored as energy 30 over count 2 (zero is skipped), so the result is 15.
                if (_energyCount != 0)
                {
                    result = _energy/_energyCount;
                }
                var eEventArgs = new OnRegumvOverEventArgs() { Result = result};
                if (OnRegumvOver != null)
                    OnRegumvOver(this, eEventArgs);
                _curRecStatus = EvalStatus.Null;//重置录音状态
                // Clearing the purpose sends the next StopRecord to the branches below. With the
                // status now Null, that call reports RecordHasStopped.
                _recInfo.RecordPurpose = RecordPurpose.Null;
                _energy = 0;
                _energyCount = 0;
                AudioReset();
            }
            #endregion
            else if (_curRecStatus == EvalStatus.RecordStoped || _curRecStatus == EvalStatus.Null)
            {
                //通知前台有误 录音已经停止
                InvokeOnRecordEnd(OnRecordType.RecordHasStopped, MmResult.NoError);
            }
            else
            {
                // Marked stopped before the device is stopped, so buffers still being delivered
                // are ignored by the data handlers.
                _curRecStatus = EvalStatus.RecordStoped;
                try
                {
                    try
                    {
                        // A device error is reported to subscribers as RecordError. Any other
                        // exception is only logged, and no OnRecordEnd is raised for it.
                        _speechMgr.StopRecording();
                        InvokeOnRecordEnd(OnRecordType.RecordEnd, MmResult.NoError);
                    }
                    catch (MmException mEx)
                    {
                        InvokeOnRecordEnd(OnRecordType.RecordError, mEx.Result);
                        LogUtil.Log.Error("EvaluateEntryDynamic::StopRecord", mEx);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Log.Error("EvaluateEntryDynamic::StopRecord", ex);
                    }
                }
                finally
                {
                    //防止出现case 停止录音分装在一个try中 导致后续语句无法继续执行
                    AudioReset();
                }
                //录音正常结束，开始调用评测
                if (_recInfo != null && _recInfo.RecordPurpose == RecordPurpose.Evaluate)
                {
                    // Scoring is finished off the caller's thread. OnEvalOver and OnEvalResult are
                    // therefore raised on a worker thread. It keeps this recording's record and
                    // result file, which a new StartRecord replaces.
                    var recInfo = _recInfo;
                    var distFile = _distFile;
                    var thread = new Thread(() => _evalMgr.EndEval(recInfo.EvalWay, distFile, recInfo));
                    thread.Start();
                }
            }
        }

        #endregion

        #region Event Triggers

        /// <summary>
        /// Public events raised by this class. Evaluation events come from the helper's callbacks
        /// and may arrive on the helper's or a worker thread.
        /// </summary>
        public event EventHandler<OnRecordingEventArgs> OnRecording;
        public event EventHandler<OnPlayingEventArgs> OnPlaying;
        public event EventHandler<OnRecordBeginEventArgs> OnRecordBegin;
        public event EventHandler<OnRecordEndEventArgs> OnRecordEnd;
        public event EventHandler<EventArgs> OnEvalBegin;
        public event EventHandler<OnEvalProcessEventArgs> OnEvalProcess;
        public event EventHandler<OnEvalOverEventArgs> OnEvalOver;
        public event EventHandler<OnEvalResultEventArgs> OnEvalResult;
        public event EventHandler<OnMeterChangedEventArgs> OnMeterChanged;
        public event EventHandler<OnRegumvOverEventArgs> OnRegumvOver;
        public event EventHandler<EvalLogDetail> EvalLogDetail;
        /// <summary>
        /// Builds the start notification: ErrorMsgDetail is the MmResult name, and ErrorMsg is
        /// empty unless the type is RecordError, in which case it is a fixed Chinese message asking
        /// the user to check the microphone.
        /// </summary>
        private void InvokeOnRecordBegin(OnRecordType recordType, MmResult result)
        {
            if (OnRecordBegin != null)
            {
                string safeTips = string.Empty;
                var eEventArgs = new OnRecordBeginEventArgs();
                eEventArgs.OnRecordType = recordType;
                eEventArgs.ErrorMsgDetail = result.ToString();
                if (recordType == OnRecordType.RecordError)
                {
                    safeTips = "很抱歉，无法正常录音，请检查您的麦克风能否正常使用！";
                }
                eEventArgs.ErrorMsg = safeTips;
                OnRecordBegin(this, eEventArgs);
            }
        }

        /// <summary>
        /// Same message rules as InvokeOnRecordBegin, applied to the stop notification.
        /// </summary>
        private void InvokeOnRecordEnd(OnRecordType recordType, MmResult result)
        {
            if (OnRecordEnd != null)
            {
                string safeTips = string.Empty;
                var eEventArgs = new OnRecordEndEventArgs();
                eEventArgs.OnRecordType = recordType;
                if (recordType == OnRecordType.RecordError)
                {
                    safeTips = "很抱歉，无法正常录音，请检查您的麦克风能否正常使用！";
                }
                eEventArgs.ErrorMsg = safeTips;
                eEventArgs.ErrorMsgDetail = result.ToString();
                OnRecordEnd(this, eEventArgs);
            }
        }

        /// <summary>
        /// Raises the meter event with the level and its own copy of the buffer, then, during
        /// calibration, adds positive levels to the running energy total used by StopRecord.
        /// </summary>
        private void InvokeOnMeterChanged(int value, byte[] wavBuffer)
        {
            // Copying the delegate to a local means a subscriber removed between the null check
            // and the call cannot cause a null invocation.
            var eventHandle = OnMeterChanged;
            var e = new OnMeterChangedEventArgs() {Value = value, WavBuffer = wavBuffer};
            if (eventHandle != null)
                eventHandle(this, e);
            if(this._recInfo.RecordPurpose == RecordPurpose.Regulate && value > 0)
            {
                this._energy += value;
                _energyCount++;
            }
        }

        #endregion

        #region 音频管理

        /// <summary>
        /// Regulate (volume calibration) mode: opens the device and WAV file without a paper copy
        /// or engine start. The shared data handler writes and meters the audio, and
        /// InvokeOnMeterChanged collects the energy.
        /// </summary>
        private void Audition(RecordInfo recInfo)
        {
            if (!string.IsNullOrEmpty(recInfo.TempPath))
            {
                AudioReset();
                //开设备文件准备录音
                _speechMgr = new WaveIn();
                _speechMgr.WaveFormat = new WaveFormat(16000, 16, 1);
                _speechMgr.DataAvailable += speechMgr_DataAvailable;
                if (!Directory.Exists(recInfo.TempPath)) Directory.CreateDirectory(recInfo.TempPath);
                string recFile = GetSoundFile(recInfo);
                _wavWriter = new WaveFileWriter(recFile, _speechMgr.WaveFormat);

                _curRecStatus = EvalStatus.BeginRecord;
                _speechMgr.StartRecording();
            }
        }
        #endregion

        #region Destructor

        /// <summary>
        /// Releases the device, the writer and the evaluation helper. Errors are logged, not
        /// thrown, and the object is marked disposed even if a release fails, so the finalizer will
        /// not repeat the work.
        /// </summary>
        public void Dispose()
        {
            try
            {
                AudioReset();
                _evalMgr.Dispose();
            }
            catch (Exception ex)
            {
                LogUtil.Log.Error("EvaluateEntryDynamic::Dispose", ex);
            }
            finally
            {
                _disposed = true;
                GC.Collect();
            }
        }

        /// <summary>
        /// Each release has its own try block, so a failure disposing the device still lets the
        /// writer close. Setting both fields to null makes repeated calls do nothing.
        /// </summary>
        private void AudioReset()
        {
            try
            {
                if (_speechMgr != null)
                {
                    _speechMgr.Dispose();
                    _speechMgr = null;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Log.Error("EvaluateEntryDynamic::AudioReset", ex);
            }
            try
            {
                if (_wavWriter != null)
                {
                    _wavWriter.Close();
                    _wavWriter.Dispose();
                    _wavWriter = null;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Log.Error("EvaluateEntryDynamic::AudioReset", ex);
            }
        }
        /// <summary>
        /// Runs Dispose only if the object was never disposed explicitly.
        /// </summary>
        ~EvaluateEntryDynamic()
        {
            if (!_disposed)
            {
                Dispose();
            }
        }

        private bool _disposed = false;

        #endregion

    }
}
