/*
 * Drives speech evaluations through the native IFlySE engine, one evaluation per instance at a
 * time. Callers run BeginEval, then DoEval for each audio chunk, then EndEval. EndEval blocks
 * until the engine callback signals completion, then either reads scores locally or serializes the
 * engine instance to a file. OnEvalCallback, invoked from native code, turns engine events into
 * EvalProcessing events and sets endSignal, which is the only thing that releases EndEval's wait.
 * A chapter-category run saves a user model file that later non-chapter BeginEval calls load and
 * bind, and FreeInstance unloads it when that run's EndEval finishes. Each engine call is reported
 * as an EvalLogDetail event through WriteEvalLog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using EvaluateLib.Interface;
using EvaluateLib.EvalResult;

namespace EvaluateLib.Dynamic
{
	/// <summary>
	/// dll内部类，无需外部引用
	/// EvalHelper: 测评流程助手，其中IFlySE类情况较为复杂，使用委托，
	/// 所有的操作通过对EvalHelper类的操作来实现
	/// </summary>
	public class EvalHelper : IEvalHelper, IDisposable
    {
        /// <summary>
        /// GetResultDetails treats this return code as the end of its sentence and word loops; any
        /// other error code there is logged and the loop moves on.
        /// </summary>
        private const Int32 NOMOREDATA = 19;
        #region  成员及其属性

        /// <summary>
        /// Wraps the native library. It is created once in the constructor and disposed only by
        /// Dispose.
        /// </summary>
        private readonly IFlySE _iflyseMgr;
        /// <summary>
        /// Each EvalHelper has its own, set by its own callback, so a second instance leaves the
        /// signal the first one's EndEval may be waiting on alone.
        /// </summary>
        private ManualResetEvent endSignal;
        /*************** 回调函数 ******************/
        private ISECALLBACK _onIseCallBack;

        /*******************回调事件面向编程*******************/
        public event EventHandler<EvalProcessingArgs> EvalProcessing;
        public event EventHandler<ClientEvalResultArgs> EvalFinished;
        public event EventHandler<EvalLogDetail> EvalLogDetail;
        /// <summary>
        /// Handlers run synchronously inside OnEvalCallback, so they execute on whatever thread the
        /// engine calls back on, and the engine waits for them to return.
        /// </summary>
        private void RaiseProcessingEvent(EvalProcessingArgs arg)
        {
            if (EvalProcessing != null) {EvalProcessing(this, arg); }
        }
        
        /// <summary>
        /// Holds the loaded user model's handle, or 0 when none is loaded. BeginEval binds only
        /// when it is nonzero, and FreeInstance resets it after unloading.
        /// </summary>
        private Int32 _hModelHandle;
        /// <summary>
        /// Holds the RecordInfo given to the most recent EndEval, and is null before the first one.
        /// FreeInstance reads its category to decide whether to unload the model.
        /// </summary>
        private RecordInfo _recordInfo;
        /// <summary>
        /// Holds the path SaveUserModel last wrote and is null until then. File.Exists(null) is
        /// false, so BeginEval loads nothing before a chapter run has finished.
        /// </summary>
        private string _userModelFile;


        #endregion

        /// <summary>
        /// 最重要的类方法。
        /// 调用dll库进行语音评测的初始化操作。
        /// </summary>
        /// <param name="iflyseDll">调用iFlySEDll.dll库</param>
        /// <param name="activeKey">16Bytes秘钥</param>
        public EvalHelper(string iflyseDll, List<string> dependDlls, string activeKey)
        {
            // The library wrapper and the callback delegate exist before IseInitialize runs. A
            // nonzero result throws before the resource is decrypted or endSignal is created.
            _iflyseMgr = new IFlySE(iflyseDll, dependDlls);
            // Kept in a field of this helper so the delegate passed to native code is not collected
            // while the engine can still call back, and a second helper does not replace it.
            _onIseCallBack = new ISECALLBACK(OnEvalCallback);

            Int32 retVal = _iflyseMgr.IseInitialize();
            WriteEvalLog(retVal, "IseInitialize");

            if (retVal != 0)
            {
                LogUtil.Log.ErrorFormat("EvalHelper::IseInitialize:ErrorCode:{0}", retVal);
                throw new EvalException("IseInitialize", retVal);
            }

            // Decryption runs only for a non-empty key, and its return value is discarded.
            if (!string.IsNullOrEmpty(activeKey)) _iflyseMgr.IseDecryptResource(activeKey);
            // Created unsignaled; BeginEval resets it again before each run.
            endSignal = new ManualResetEvent(false);
        }

        #region  评测流程辅助方法

        /// <summary>
        /// 创建执行语音评测的“实例”，此处的实例非面向对象编程的实例。
        /// </summary>
        private void CreateInstance()
        {
            // Throws on any nonzero code, so BeginEval stops before any parameters are loaded when
            // no instance could be created.
            Int32 retVal = _iflyseMgr.IseCreateInstance();
            WriteEvalLog(retVal, "IseCreateInstance");

            if (retVal != 0) throw new EvalException("IseCreateInstance", retVal);
        }

        /// <summary>
        /// 获取语音评测的结果,此方法在整体评测完成之后统一获取结果。
        /// </summary>
        /// <returns></returns>
        private ScoreItem GetResult(Int32 itemIndex, Int32 syllIndex)
        {
            // Only the indexes are set up front; the other fields are filled only on success. On
            // failure the EvalException carries the code, which GetResultDetails compares with
            // NOMOREDATA. Index -1 means no specific item: (-1,-1) reads the passage, (i,-1) reads
            // sentence i and (i,j) reads word j of sentence i.
            var item = new ScoreItem();
            item.ItemIndex = itemIndex;
            item.SyllIndex = syllIndex;

            StringBuilder nameVal = new StringBuilder(1024);
            Int32 confidence = 0;
            Single score = 0;
            Int32 beginPos = 0;
            Int32 endPos = 0;
            // A capacity of 1024 holds a whole sentence; the native call writes the name into it.
            Int32 retVal = _iflyseMgr.IseGetResult(itemIndex, syllIndex, nameVal, ref confidence, ref score, ref beginPos, ref endPos);

            WriteEvalLog(retVal, "IseGetResult", itemIndex, syllIndex, nameVal, confidence, score, beginPos, endPos);

            if (retVal == 0)
            {
                item.NameStr = nameVal.ToString();
                item.Confidentce = confidence;
                item.Score = score;
                item.TimeBegin = beginPos;
                item.TimeEnd = endPos;
            }
            else
            {
                throw new EvalException("IseGetResult", retVal);
            }
            return item;
        }

        /// <summary>
        /// 获取全部评分信息
        /// </summary>
        private PassageScore GetResultDetails()
        {
            // IseGetResult returns the score named by the result_type set just before it, so each
            // set/get pair must stay adjacent. A passage-level failure jumps to the outer catch
            // and returns what was filled so far, with SentenceScores still null.
            PassageScore passageScore = new PassageScore();

            Int32 i, j;
            SentenceScore sentenceScore;
            WordScore wordScore;

            try
            {
                // Passage score
                _iflyseMgr.IseSetParam("result_type", "score");
                passageScore.WholeScore = GetResult(-1, -1);

                _iflyseMgr.IseSetParam("result_type", "fluency_score");
                passageScore.FluencyScore = GetResult(-1, -1);

                _iflyseMgr.IseSetParam("result_type", "accuracy_score");
                passageScore.AccuracyScore = GetResult(-1, -1);

                _iflyseMgr.IseSetParam("result_type", "read_part_score");
                passageScore.ReadPartScore = GetResult(-1, -1);

                // Sentence scores
                passageScore.SentenceScores = new List<SentenceScore>();

                // Sentence-loop
                for (i = -1;;)
                {
                    try
                    {
                        i++;
                        sentenceScore = new SentenceScore();

                        _iflyseMgr.IseSetParam("result_type", "score");
                        sentenceScore.WholeScore = GetResult(i, -1);

                        _iflyseMgr.IseSetParam("result_type", "fluency_score");
                        sentenceScore.FluencyScore = GetResult(i, -1);

                        _iflyseMgr.IseSetParam("result_type", "accuracy_score");
                        sentenceScore.AccuracyScore = GetResult(i, -1);

                        // Word scores
                        sentenceScore.WordScores = new List<WordScore>();

                        //Word-loop
                        for (j = -1;;)
                        {
                            try
                            {
                                j++;
                                wordScore = new WordScore();

                                _iflyseMgr.IseSetParam("result_type", "score");
                                wordScore.WholeScore = GetResult(i, j);

                                _iflyseMgr.IseSetParam("result_type", "error_detect");
                                wordScore.ErrorDetectScore = GetResult(i, j);

                                sentenceScore.WordScores.Add(wordScore);
                            }
                            catch (EvalException ex)
                            {
                                if (ex.ErrorCode == NOMOREDATA)
                                {
                                    break;
                                }
                                else
                                {
                                    LogUtil.Log.ErrorFormat("EvalHelper::GetResultDetails : IseGetResult:WordScore:ErrorCode:{0}", ex.ErrorCode);
                                }
                            }
                        }

                        // A sentence is added only after its word loop ends. If one of its three
                        // sentence-level reads fails with another code, the whole sentence is
                        // skipped.
                        passageScore.SentenceScores.Add(sentenceScore);
                    }
                    catch (EvalException ex)
                    {
                        if (ex.ErrorCode == NOMOREDATA)
                        {
                            break;
                        }
                        else
                        {
                            LogUtil.Log.ErrorFormat("EvalHelper::IseGetResult:SentenceScore:ErrorCode:{0}", ex.ErrorCode);
                        }
                    }
                }
            }
            catch (EvalException ex)
            {
                LogUtil.Log.ErrorFormat("EvalHelper::IseGetResult:ErrorCode:{0}", ex.ErrorCode);
            }

            return passageScore;
        }

        /// <summary>
        /// 所有的评测参数通过此函数设置
        /// </summary>
        /// <param name="parms">所有的评测参数KeyValuePair</param>
        private void LoadParams(IDictionary<string, string> parms)
        {
            // Keys are sent in the dictionary's enumeration order, and the first nonzero code
            // throws. Parameters already sent stay set on the instance.
            Int32 retVal;
            foreach (var param in parms)
            {
                retVal = _iflyseMgr.IseSetParam(param.Key, param.Value);
                WriteEvalLog(retVal, "IseSetParam", param.Key, param.Value);
                if (retVal != 0)
                {
                    throw new EvalException("IseSetParam", retVal);
                }
            }
        }

        /// <summary>
        /// 释放评测实例，与“创建评测实例”相对应的方法。
        /// </summary>
        private void FreeInstance()
        {
            // Failures here are logged, not thrown, so calling this from EndEval's finally block
            // does not replace an exception already in flight.
            Int32 retVal = _iflyseMgr.IseDestroyInstance();
            WriteEvalLog(retVal, "IseDestroyInstance");

            if (retVal != 0)
            {
                LogUtil.Log.ErrorFormat("EvalHelper::IseDestroyInstance:ErrorCode:{0}", retVal);
            }

            // _recordInfo is the RecordInfo from the previous EndEval, and the index read throws
            // if EvalParms has no "category" key. Chapter categories skip the unload.
            if (_recordInfo != null && _recordInfo.EvalParms["category"] != "read_chapter" && _recordInfo.EvalParms["category"] != "read_chapter_js" && _hModelHandle != 0)
            {
                // _hModelHandle is reset after the unload, so BeginEval binds only a model it has
                // loaded again.
                retVal = _iflyseMgr.IseUnloadUserModel(_hModelHandle);
                WriteEvalLog(retVal, "IseUnloadUserModel", _hModelHandle);
                if (retVal != 0)
                {
                    LogUtil.Log.ErrorFormat("EvalHelper::IseUnloadUserModel:ErrorCode:{0}", retVal);
                }
                _hModelHandle = 0;
            }
        }

        /// <summary>
        /// 回调函数
        /// </summary>
        private Int32 OnEvalCallback(IntPtr hInst, Int32 eEventId, Int32 wParam, Int32 lParam, IntPtr pUserData)
        {
            // Ids 3 and 4, and id 2 with wParam 2 or 5, set endSignal and release EndEval. Ids 6,
            // 7 and 9 only raise events, and other ids raise nothing. The callback returns 0 for
            // every event.
            EvalProcessingArgs epa = new EvalProcessingArgs();
            switch (eEventId)
            {
                case 3:
                    epa.EventType = ClientEvalEvent.Error;
                    RaiseProcessingEvent(epa);
                    endSignal.Set();
                    break;
                case 2:
                    if (wParam == 5 || wParam == 2)
                    {
                        endSignal.Set();
                    }
                    epa.EventType = ClientEvalEvent.State;
                    epa.Value = (UInt32)wParam;
                    RaiseProcessingEvent(epa);
                    break;
                case 6:
                    if (wParam == 2)
                    {
                        epa.EventType = ClientEvalEvent.VADEndpoint;
                        RaiseProcessingEvent(epa);
                    }
                    break;
                case 4:
                    // For ids 4, 7 and 9, wParam is read as the address of an ISE_UNIT_INFO and
                    // copied into a managed struct before the handler runs.
                    ISE_UNIT_INFO units1 = (ISE_UNIT_INFO)Marshal.PtrToStructure(new IntPtr(wParam), typeof(ISE_UNIT_INFO));
                    epa.EventType = ClientEvalEvent.Score;
                    epa.UnitDetail = units1;
                    RaiseProcessingEvent(epa);
                    endSignal.Set();
                    break;
                case 7:
                    ISE_UNIT_INFO units2 = (ISE_UNIT_INFO)Marshal.PtrToStructure(new IntPtr(wParam), typeof(ISE_UNIT_INFO));
                    epa.EventType = ClientEvalEvent.EvalProcessing;
                    epa.UnitDetail = units2;
                    RaiseProcessingEvent(epa);
                    break;
                case 9:
                    ISE_UNIT_INFO units3 = (ISE_UNIT_INFO)Marshal.PtrToStructure(new IntPtr(wParam), typeof(ISE_UNIT_INFO));
                    epa.EventType = ClientEvalEvent.RMScore;
                    epa.UnitDetail = units3;
                    RaiseProcessingEvent(epa);
                    break;
            }
            return 0;
        }

        /// <summary>
        /// 生成模型文件
        /// </summary>
        /// <param name="recordInfo"></param>
        private void SaveUserModel(RecordInfo recordInfo)
        {
            // The file name is fixed, so each chapter run overwrites the same file in its
            // TempPath. The path stored here is what the next non-chapter BeginEval loads.
            _userModelFile = recordInfo.TempPath + "\\" + "SEE43_EN_suit.irp";

            Int32 retVal = _iflyseMgr.IseSaveUserModel(_userModelFile, "iflytek_SEE43");
            WriteEvalLog(retVal, "IseSaveUserModel", _userModelFile, "iflytek_SEE43", "", "");
            // A save failure is only logged, and the path stays set. BeginEval's File.Exists check
            // then finds no file and skips the load.
            if (retVal != 0)
            {
                LogUtil.Log.ErrorFormat("EvalHelper::IseSaveUserModel:ErrorCode:{0}", retVal);
            }
        }

        private void WriteEvalLog(Int32 errCode, string evalStep, params Object[] parms)
        {
            // WriteEvalLog(0, "IseSetParam", "category", "read_chapter") yields "IseSetParam(
            // category,read_chapter,);", with every argument followed by a comma. Arguments are
            // formatted with ToString, so a byte array appears as its type name. The event is
            // raised only when there is a subscriber.
            EvalLogDetail evalLogDetail = new EvalLogDetail();
            evalLogDetail.EvalStep = evalStep;
            evalLogDetail.ErrCode = errCode;

            StringBuilder logStr = new StringBuilder();
            logStr.AppendFormat("{0}( ", evalStep);
            foreach (var obj in parms)
            {
                logStr.Append(obj.ToString());
                logStr.Append(",");
            }
            logStr.AppendFormat(");");
            evalLogDetail.EvalDetail = logStr.ToString();
            if (EvalLogDetail != null) EvalLogDetail(this, evalLogDetail);
        }

        #endregion
        #region 文件的与外部操作的实现
        /***
        *本文只有一个类，EvalHelper类是实现对外操作的实现类。下述的方法分别代表着一个流程
        *中的最关键的函数。当然，语音评测还需要调用其它的方法，所以内部使用不需要全部给出
        *
        *已经全部的流程只需要开始---DoEval---结束即可完成评测、
        ***/
        public void BeginEval(byte[] paperBuf, IDictionary<string, string> evalParms)
        {
            // evalParms must contain "category", or this index read throws before any engine call.
            // A non-chapter run loads the model saved by an earlier chapter run, creates the
            // instance, then binds the model to it; load and bind failures are only logged.
            if (evalParms["category"] != "read_chapter" && evalParms["category"] != "read_chapter_js")
            {
                if (File.Exists(_userModelFile))
                {
                    // Passes the same name string that SaveUserModel used when writing the model.
                    StringBuilder sparseLastErr = new StringBuilder("iflytek_SEE43");

                    Int32 retVal = _iflyseMgr.IseLoadUserModel(_userModelFile, ref _hModelHandle, sparseLastErr);
                    WriteEvalLog(retVal, "IseLoadUserModel", _userModelFile, _hModelHandle, sparseLastErr);
                    if (retVal != 0) LogUtil.Log.ErrorFormat("EvalHelper::IseLoadUserModel:ErrorCode:{0}", retVal);
                }

                CreateInstance();

                if (_hModelHandle != 0)//已经加载了语法模型
                {
                    Int32 retVal = _iflyseMgr.IseBindUserModel(_hModelHandle);
                    WriteEvalLog(retVal, "IseBindUserModel", _hModelHandle);
                    if (retVal != 0) LogUtil.Log.ErrorFormat("EvalHelper::IseBindUserModel:ErrorCode:{0}", retVal);
                }
            }
            else
            {
                CreateInstance();
            }

            LoadParams(evalParms);
            // Reset right before input starts, so a Set left over from the previous run cannot
            // release the next EndEval early.
            endSignal.Reset();

            Int32 retVal1 = _iflyseMgr.IseInputBegin(paperBuf, _onIseCallBack);
            WriteEvalLog(retVal1, "IseInputBegin", paperBuf, _onIseCallBack);
            if (retVal1 != 0)
            {
                // The instance is released before throwing. FreeInstance still sees the previous
                // run's _recordInfo when it decides whether to unload the model.
                FreeInstance();

                throw new EvalException("IseInputBegin", retVal1);
            }
        }

        public void DoEval(byte[] recData)
        {
            // Throws on failure but does not free the instance; only EndEval and a failed
            // BeginEval call FreeInstance.
            Int32 retVal = _iflyseMgr.IseInputAppend(recData);
            if (retVal != 0)
            {
                LogUtil.Log.ErrorFormat("EvalHelper::IseInputAppend:ErrorCode:{0}", retVal);
                throw new EvalException("IseInputAppend", retVal);
            }
        }

        public void EndEval(EvalWay evalWay, string distFile,RecordInfo recordInfo)
        {
            // Stored first so that FreeInstance in the finally block decides on unloading from
            // this run's category.
            _recordInfo = recordInfo;
            ClientEvalResultArgs ea = new ClientEvalResultArgs();
            ea.ErrCode = 0;
            ea.EvalWay = evalWay;
            ea.DistFile = distFile;
            ClientEvalResult result = new ClientEvalResult();
            result.EvalJsonModel = new EvaluatingResult();
            try
            {
                Int32 retVal = _iflyseMgr.IseInputFinish();
                WriteEvalLog(retVal, "IseInputFinish");

                // With no EvalFinished subscriber, nothing waits or reads results; only
                // IseInputFinish and FreeInstance run. With a subscriber, a failed finish is
                // cancelled and reported through ErrCode without waiting.
                if (EvalFinished != null)
                {
                    if (retVal != 0)
                    {
                        ea.ErrCode = retVal;
                        LogUtil.Log.ErrorFormat("EvalHelper::IseInputFinish:ErrorCode:{0}", retVal);
                        retVal = _iflyseMgr.IseCancel();
                        WriteEvalLog(retVal, "IseCancel");
                        if (retVal != 0) LogUtil.Log.ErrorFormat("EvalHelper::IseCancel:ErrorCode:{0}", retVal);
                    }
                    else
                    {
                        // Waits with no timeout until OnEvalCallback sets endSignal; if the engine
                        // raises none of those events, this call does not return.
                        endSignal.WaitOne(); //阻塞
                        // Chapter runs save the user model here, after scoring ends and before the
                        // instance is freed. This is the file the next non-chapter BeginEval
                        // loads.
                        if (recordInfo.EvalParms["category"] == "read_chapter" || recordInfo.EvalParms["category"] == "read_chapter_js")
                        {
                            SaveUserModel(recordInfo);
                        }
                        switch (evalWay)
                        {
                            case EvalWay.Local:
                                LogUtil.Log.Info("Local: getting evaluate data!");
                                // A nonzero IseFinalProcess code is recorded in ErrCode, but the
                                // results are still read. The warning is logged for every code,
                                // including 0.
                                retVal = _iflyseMgr.IseFinalProcess();
                                WriteEvalLog(retVal, "IseFinalProcess");
                                if (retVal != 0) 
                                {
                                    ea.ErrCode = retVal; 
                                }
                                LogUtil.Log.WarnFormat("EvalHelper::IseFinalProcess:ErrorCode:{0}", retVal);

                                LogUtil.Log.Info("EvalHelper::Begin get evaluate result!");

                                // 读取测评结果.
                                ea.EvalResultDetail = GetResultDetails().ToEvalResult();
                                var eval_result = ea.EvalResultDetail.EvalJsonModel;
                                LogUtil.Log.InfoFormat("EvalHelper::evaluate result: Score:{0};FluencyScore:{1};AccuracyScore:{2}", 
                                    eval_result.Score, eval_result.FluencyScore, eval_result.AccuracyScore);

                                LogUtil.Log.Info("Local: get evaluate over!");
                                break;
                            case EvalWay.Server:
                                LogUtil.Log.Info("EvalHelper::Server: building dat file!");
                                Int32 serializeSize = 0;
                                // Server mode asks for the serialized size, fills a buffer of
                                // exactly that many bytes and writes it to distFile, replacing any
                                // existing file. A failure at either step sets ErrCode and writes
                                // nothing.
                                retVal = _iflyseMgr.IseGetSerializeSize(ref serializeSize);
                                WriteEvalLog(retVal, "IseGetSerializeSize", serializeSize);
                                if (retVal != 0)
                                {
                                    LogUtil.Log.ErrorFormat("EvalHelper::IseGetSerializeSize:ErrorCode:{0}", retVal);
                                    ea.ErrCode = retVal;
                                }
                                else
                                {
                                    byte[] data = new byte[serializeSize];
                                    retVal = _iflyseMgr.IseSerializeInstance(data, serializeSize);
                                    WriteEvalLog(retVal, "IseSerializeInstance", data, serializeSize);
                                    if (retVal != 0)
                                    {
                                        LogUtil.Log.ErrorFormat("EvalHelper::IseSerializeInstance:ErrorCode:{0}", retVal);
                                        ea.ErrCode = retVal;
                                    }
                                    else
                                    {
                                        File.WriteAllBytes(distFile, data);
                                        LogUtil.Log.Info("EvalHelper::Server: build dat file over!");
                                    }
                                }
                                break;
                        }

                    }
                    // Server runs and failures never set EvalResultDetail, so subscribers then
                    // receive the empty result holding a fresh EvaluatingResult instead of null.
                    ea.EvalResultDetail = ea.EvalResultDetail?? result;
                    EvalFinished(this, ea);     
                }
            }
            finally
            {
                // Always runs after the finish handling, including after a cancel or a failure.
                FreeInstance();
            }
        }

        public string About(string infoKey)
        {
            // The buffer starts with capacity 30. A nonzero code yields string.Empty rather than
            // an exception.
            StringBuilder msgBuf = new StringBuilder(30);
            Int32 retVal = _iflyseMgr.IseAbout(infoKey, msgBuf);
            WriteEvalLog(retVal, "IseAbout", infoKey, msgBuf);

            if (retVal != 0)
            {
                LogUtil.Log.WarnFormat("EvalHelper::IseAbout:ErrorCode:{0}", retVal);
                return string.Empty;
            }
            else
            {
                return msgBuf.ToString();
            }
        }

        public void Dispose()
        {
            // Disposes the IFlySE wrapper created in the constructor; it does not call
            // FreeInstance.
            _iflyseMgr.Dispose();
        }

    }
    #endregion
}
