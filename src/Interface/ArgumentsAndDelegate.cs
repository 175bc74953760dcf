/*
 * Event-argument classes for recording progress, playback progress, evaluation results, meter
 * changes, evaluation end, recording begin and end, per-word evaluation progress and
 * volume-calibration end, plus WordParms, which groups a word's integer metrics. They only carry
 * data: no validation runs, and every property starts at the language default (0 or null) until
 * the raiser sets it.
 */
using System;
using EvaluateLib.EvalResult;

namespace EvaluateLib.Interface
{
    #region 事件参数

    //录音事件参数
    public class OnRecordingEventArgs : EventArgs
    {
        private int _processValue;
        public int ProcessValue
        {
            get { return _processValue; }
            set { _processValue = value; }
        }
    }

    //播放事件参数
    public class OnPlayingEventArgs : EventArgs
    {
        private int _processValue;
        public int ProcessValue
        {
            get { return _processValue; }
            set { _processValue = value; }
        }
    }

    //评测结果参数
    public class OnEvalResultEventArgs : EventArgs
    {
        /// <summary>
        /// Set independently of ErrorCode, so handlers cannot assume a result object accompanies a
        /// particular code and should check it for null.
        /// </summary>
        private ClientEvalResult _evalResult;
        public ClientEvalResult EvalResult
        {
            get { return _evalResult; }
            set { _evalResult = value; }
        }

        private int _errorCode;
        public int ErrorCode
        {
            get { return _errorCode; }
            set { _errorCode = value; }
        }
    }

    //录音音量值变化参数
    public class OnMeterChangedEventArgs : EventArgs
    {
        public int Value { get; set; }

        /// <summary>
        /// Null unless the raiser attaches audio data alongside the level in Value.
        /// </summary>
        public byte[] WavBuffer { get; set; }
    }

    //评测结束参数
    public class OnEvalOverEventArgs : EventArgs
    {
        public string DistFile { get; set; }
    }

    //录音开始参数
    public class OnRecordBeginEventArgs : EventArgs
    {
        /// <summary>
        /// The property has the same name as its enum type. C# resolves the name by context, so
        /// renaming either one affects references in this class and in both recording event
        /// classes.
        /// </summary>
        public OnRecordType OnRecordType { get; set; }

        public string ErrorMsg { get; set; }

        public string ErrorMsgDetail { get; set; }
    }

    //录音结束参数
    public class OnRecordEndEventArgs : EventArgs
    {
        public OnRecordType OnRecordType { get; set; }

        public string ErrorMsg { get; set; }

        public string ErrorMsgDetail { get; set; }
    }

    //评测过程参数
    public class OnEvalProcessEventArgs : EventArgs
    {
        public int WordIndex { get; set; }

        public int Status { get; set; }

        /// <summary>
        /// Null unless set. WordIndex and Status are filled separately and do not depend on it.
        /// </summary>
        public WordParms WordParms { get; set; }
    }

    //单词评测参数
    public class WordParms
    {
        public int Accuracy { get; set; }

        public int Confidence { get; set; }

        public int ErrCheckStatus { get; set; }

        public int Fluency { get; set; }

        public int Score { get; set; }

        public int TimeBegin { get; set; }

        public int TimeEnd { get; set; }

        public int Utype { get; set; }
    }

    //音量校准结束参数
    public class OnRegumvOverEventArgs : EventArgs
    {
        public int Result { get; set; }
    }

    #endregion
    
}
