using System;
using EvaluateLib.EvalResult;

namespace EvaluateLib.Interface
{
    [Serializable]
    public class ClientEvalResultArgs : EventArgs
    {
        /// <summary>
        /// Holds 0 on success; otherwise the code of the first engine step that failed.
        /// </summary>
        public Int32 ErrCode { get; set; } 
        public ClientEvalResult EvalResultDetail { get; set; }
        /// <summary>
        /// The way and the result file that EndEval was given.
        /// </summary>
        public EvalWay EvalWay { get; set; }
        public string DistFile { get; set; }
    }
}
