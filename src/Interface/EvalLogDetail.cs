/*
 * Carries one logged engine step: its name, return code, formatted call text and a From string.
 */
using System;

namespace EvaluateLib.Interface
{
    [Serializable]
    public class EvalLogDetail:EventArgs
    {
        public string EvalStep { get; set; }
        public Int32 ErrCode { get; set; }
        public string EvalDetail { get; set; }
        public string From { get; set; }
    }
}
