/*
 * Declares a disposable evaluation helper with a begin, data and end sequence (BeginEval, DoEval,
 * EndEval) whose progress, final result and log details are reported through events.
 */
using System;
using System.Collections.Generic;

namespace EvaluateLib.Interface
{
    interface IEvalHelper : IDisposable
    {
        void BeginEval(byte[] paperBuf, IDictionary<string, string> evalParms);
        void DoEval(byte[] recData);
        void EndEval(EvalWay evalWay, string distFile, RecordInfo recordInfo);
        string About(string infoKey);

        event EventHandler<EvalProcessingArgs> EvalProcessing;
        event EventHandler<ClientEvalResultArgs> EvalFinished;
        event EventHandler<EvalLogDetail> EvalLogDetail;
    }
}
