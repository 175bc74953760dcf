/*
 * Carries one engine callback event: its kind, a number, detail text and unit info.
 */
using System;

namespace EvaluateLib.Interface
{
    [Serializable]
    public class EvalProcessingArgs:EventArgs
    {
        public ClientEvalEvent EventType { get; set; }
        public uint Value { get; set; }
        public string Detail { get; set; }
        public ISE_UNIT_INFO UnitDetail { get; set; }
    }
}
