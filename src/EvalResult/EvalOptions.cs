/*
 * Carries the engine version as a serializable object; the class neither sets nor checks the
 * value.
 */
using System;

namespace EvaluateLib.EvalResult
{
    /// <summary>
    /// 评测参数
    /// </summary>
    [Serializable]
    public class EvalOptions
    {
        private string _engineVersion;
        /// <summary>
        /// 引擎版本
        /// </summary>
        public string EngineVersion
        {
            get { return _engineVersion; }
            set { _engineVersion = value; }
        }
    }
}
