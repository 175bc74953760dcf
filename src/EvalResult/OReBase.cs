/*
 * Base for engine wrappers. It keeps an engine version and an EvaluatingResult, and offers virtual
 * methods for evaluation, result retrieval, markup parsing and message signing that return fixed
 * defaults until a derived class overrides them. Setting EvalOptions stores the options inside the
 * held result and copies their EngineVersion, so the two agree until either EngineVersion or
 * EvalResult is reassigned.
 */
namespace EvaluateLib.EvalResult
{
    public class OREBase
    {
        private string _engineVersion;
        public string EngineVersion
        {
            get { return _engineVersion; }
            set { this._engineVersion = value; }
        }

        /// <summary>
        /// Created up front because both EvalOptions accessors dereference it. Assigning null to
        /// EvalResult makes those accessors throw.
        /// </summary>
        private EvaluatingResult _evalResult = new EvaluatingResult();
        public EvaluatingResult EvalResult
        {
            get { return _evalResult; }
            set { this._evalResult = value; }
        }

        public EvalOptions EvalOptions
        {
            get { return _evalResult.EvalOptions; }
            set
            {
                // The value must be non-null: a null is stored first, and then reading its
                // EngineVersion on the next line throws, leaving the result holding null options.
                _evalResult.EvalOptions = value;
                this.EngineVersion = value.EngineVersion;
            }
        }

        public OREBase()
        { }


        public virtual string GetEnginePath()
        {
            return string.Empty;
        }

        /// <summary>
        /// 是否使用了Hasp HL硬件加密（不同厂家或者版本调用接口不同）
        /// </summary>
        public virtual bool IsHaspHL()
        {
            return true;
        }

        /// <summary>
        /// 进行评测
        /// </summary>
        public virtual int Evaluate(byte[] fileData, byte[] pitchs)
        {
            return 0;
        }

        /// <summary>
        /// 得到句子评测结果
        /// </summary>
        public virtual EvaluatingResult GetEvaluateResult()
        {
            // The base returns null, not the held EvalResult, so callers that may reach this
            // default must handle null.
            return null;
        }

        /// <summary>
        /// 得到句子评测结果以Xml格式数据
        /// </summary>
        public virtual string GetEvaluateResultXml()
        {
            return string.Empty;
        }

        /// <summary>
        /// 文本标注语法解析
        /// </summary>
        public virtual byte[] ParsePaper(ref string content)
        {
            return null;
        }

        /// <summary>
        /// 根据待签名消息签名
        /// </summary>
        public virtual int SignVerifyingMsg(byte[] verifyingMsg, byte[] signedBuf, ref int signedBufLen)
        {
            // The default returns 0 without writing signedBuf or changing signedBufLen.
            return 0;
        }
    }
}
