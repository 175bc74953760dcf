using System;

namespace EvaluateLib
{
    /// <summary>
    /// An engine step that returned a non-zero code.
    /// </summary>
    public class EvalException : Exception
    {
        private readonly Int32 _errorCode;

        public EvalException(string step, Int32 errorCode)
            : base(string.Format("{0}:ErrorCode:{1}", step, errorCode))
        {
            _errorCode = errorCode;
        }

        public Int32 ErrorCode
        {
            get { return _errorCode; }
        }
    }
}
