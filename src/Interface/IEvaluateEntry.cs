/*
 * Defines the public, disposable entry point for recording and evaluation. Callers start and stop
 * recording, feed audio through DoEval, and run offline evaluation either in one call or as a
 * Begin/End pair. Recording, playback, metering, evaluation and OnRegumvOver stages are reported
 * through events.
 */
using System;

namespace EvaluateLib.Interface
{
    /// <summary>
    /// EvaluateEntry的信息接口
    /// </summary>
    public interface IEvaluateEntry : IDisposable
    {
        #region function

        void OfflineEval(RecordInfo recInfo);
        /// <summary>
        /// BeginOffLineEval and EndOffLineEval each take the RecordInfo, so the same record
        /// description is supplied at both ends of a split offline run.
        /// </summary>
        void BeginOffLineEval(RecordInfo recInfo);
        void EndOffLineEval(RecordInfo recInfo);
        void DoEval(byte[] recData);
        void StartRecord(RecordInfo recInfo);
        void StopRecord();
        #endregion

        #region event
        event EventHandler<OnRecordingEventArgs> OnRecording;

        event EventHandler<OnPlayingEventArgs> OnPlaying;

        event EventHandler<OnEvalProcessEventArgs> OnEvalProcess;

        event EventHandler<OnRecordBeginEventArgs> OnRecordBegin;

        event EventHandler<OnRecordEndEventArgs> OnRecordEnd;

        /// <summary>
        /// OnEvalBegin uses plain EventArgs, the only event here without its own payload type.
        /// </summary>
        event EventHandler<EventArgs> OnEvalBegin;

        event EventHandler<OnEvalOverEventArgs> OnEvalOver;

        event EventHandler<OnEvalResultEventArgs> OnEvalResult;

        event EventHandler<OnMeterChangedEventArgs> OnMeterChanged;
        
        event EventHandler<OnRegumvOverEventArgs> OnRegumvOver;

        /// <summary>
        /// IEvalHelper declares an event with the same name and payload type, so an implementation
        /// can forward helper log events unchanged.
        /// </summary>
        event EventHandler<EvalLogDetail> EvalLogDetail;

        #endregion
    }
}
