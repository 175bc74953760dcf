/*
 * Holds the outcome of one evaluation (error code, scores, options, per-sentence details and a
 * free-form table of extra information) and renders it as JSON through Newtonsoft's
 * JavaScriptConvert. The extra information lives in a Hashtable. It can be read directly through
 * GetAdditionalInfo or exchanged as a JSON string through AdditionalInfo, whose setter replaces
 * the whole table. DetailVeracity starts as an empty list, while RepeatSentences and
 * InsertSentences stay null until assigned. OREBase keeps one of these and writes its options into
 * it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace EvaluateLib.EvalResult
{
    /// <summary>
    /// 评测结果类
    /// </summary>
    [Serializable]
    public class EvaluatingResult
    {
        #region 构造
        /// <summary>
        /// Only the detail list is created here, so code reading RepeatSentences or InsertSentences
        /// on a fresh result must expect null.
        /// </summary>
        public EvaluatingResult()
        {
            _detailVeracity = new List<SentEvalDetailVeracity>();
        }
        #endregion
        #region 定义 / 字段
        /// <summary>
        /// Starts at -999 rather than 0, so a result whose code was never set differs from one
        /// whose code was explicitly set to 0, while every score starts at 0.
        /// </summary>
        private int _errorCode = -999;
        private float _score = 0;
        private float _accuracyScore = 0;
        private float _fluencyScore = 0;
        private float _oriScore = 0;
        private float _averageScore = 0;
        private float _integrity = 0;
        /// <summary>
        /// Created non-null, so GetAdditionalInfo returns a usable table that callers can add to
        /// until the AdditionalInfo setter swaps in a deserialized one.
        /// </summary>
        private Hashtable _htAdditionalInfo = new System.Collections.Hashtable();
        /// <summary>
        /// Null until assigned; OREBase's EvalOptions setter is one place that fills it.
        /// </summary>
        private EvalOptions _evalOptions = null;
        private double _speakingSpeed = 0; //语速
        private string _longPause = string.Empty; //长停顿
        private List<SentEvalDetailVeracity> _detailVeracity;
        #endregion

        #region 属性
        /// <summary>
        /// 错误码
        /// </summary>
        public int ErrorCode
        {
            get { return _errorCode; }
            set { _errorCode = value; }
        }

        /// <summary>
        /// 分数
        /// </summary>
        public float Score
        {
            get { return _score; }
            set { _score = value; }
        }

        /// <summary>
        /// 发音准确度（段落专用）
        /// </summary>
        public float AccuracyScore
        {
            get { return _accuracyScore; }
            set { _accuracyScore = value; }
        }

        /// <summary>
        /// 流利度（段落专用）
        /// </summary>
        public float FluencyScore
        {
            get { return _fluencyScore; }
            set { _fluencyScore = value; }
        }

        /// <summary>
        /// 完整度（段落专用）
        /// </summary>
        public float Integrity
        {
            get { return _integrity; }
            set { _integrity = value; }
        }

        /// <summary>
        /// 原始分（段落专用）
        /// </summary>
        public float OrigenScore
        {
            get { return _oriScore; }
            set { _oriScore = value; }
        }

        /// <summary>
        /// 对应级别（段落专用）
        /// </summary>
        public float AverageScore
        {
            get { return _averageScore; }
            set { _averageScore = value; }
        }
        /// <summary>
        /// 以HashTable格式返回评测所有附加信息。
        /// </summary>
        public Hashtable GetAdditionalInfo()
        {
            return _htAdditionalInfo;
        }

        /// <summary>
        /// 以JSON格式返回评测所有附加信息,第一个字符"{"。
        /// </summary>
        public string AdditionalInfo
        {
            get
            {
                // A null table yields an empty string instead of JSON, so a reader cannot rely on
                // the text starting with "{" in that case.
                if (_htAdditionalInfo == null) return string.Empty;
                return JavaScriptConvert.SerializeObject(_htAdditionalInfo);
            }
            set
            {
                // Null, empty or whitespace-only text leaves the current table untouched, so
                // assigning "" cannot be used to clear the extra information.
                if (value == null) { return; }
                if (string.IsNullOrEmpty(value.Trim())) { return; }
                // Any other text replaces the whole table, and keys absent from the new JSON are
                // lost. If parsing throws, the old table stays, because the field is assigned only
                // after deserialization returns.
                _htAdditionalInfo = (Hashtable)JavaScriptConvert.DeserializeObject(value, typeof(System.Collections.Hashtable));
            }
        }

        /// <summary>
        /// 评测参数
        /// </summary>
        public EvalOptions EvalOptions
        {
            get { return _evalOptions; }
            set { _evalOptions = value; }
        }

        /// <summary>
        /// 单词/句子详细评测结果
        /// </summary>
        public List<SentEvalDetailVeracity> DetailVeracity
        {
            get { return _detailVeracity; }
            set { _detailVeracity = value; }
        }

        /// <summary>
        /// 重复单词/句子
        /// </summary>
        public List<SentEvalDetailVeracity> RepeatSentences
        {
            get { return _repeatSentences; }
            set { _repeatSentences = value; }
        }
        /// <summary>
        /// Backing field for RepeatSentences, declared after its property; it is not set by the
        /// constructor.
        /// </summary>
        private List<SentEvalDetailVeracity> _repeatSentences;

        /// <summary>
        /// 插入单词/句子
        /// </summary>
        public List<SentEvalDetailVeracity> InsertSentences
        {
            get { return _insertSentences; }
            set { _insertSentences = value; }
        }
        private List<SentEvalDetailVeracity> _insertSentences;

        /// <summary>
        /// 语速
        /// </summary>
        public double SpeakingSpeed
        {
            get { return _speakingSpeed; }
            set { _speakingSpeed = value; }
        }

        /// <summary>
        /// 是否存在长停顿
        /// </summary>
        public string LongPause
        {
            get { return _longPause; }
            set { _longPause = value; }
        }
        #endregion
        #region 方法

        /// <summary>
        /// 获取Json格式的所有评测结果
        /// </summary>
        public override string ToString()
        {
            // Serializes this object as a whole, so the JSON reflects the scores, options and
            // detail lists as they are at the time of the call.
            return JavaScriptConvert.SerializeObject(this);
        }
        #endregion


    }
}
