/*
 * Describes scored evaluation units as a tree. A WordEvalDetailVeracity carries an index, score,
 * confidence, error fields, start and end times, text and an optional PR list of child items of
 * the same type. SentEvalDetailVeracity extends it with a score string, fluency and lists of
 * words, garbage, repeated and inserted items, all created empty. Its copying constructor lifts a
 * word-level item into a sentence-level one by copying base scalar fields only. ClientEvalResult
 * pairs a report string with an EvaluatingResult and serializes both to JSON together.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace EvaluateLib.EvalResult
{
    [Serializable]
    public class WordEvalDetailVeracity
    {
        private int _index = -1;
        /// <summary>
        /// 序标
        /// </summary>
        public int I
        {
            get { return _index; }
            set { _index = value; }
        }

        private float _score = 0;
        /// <summary>
        /// 分数
        /// </summary>
        public float S
        {
            get { return _score; }
            set { _score = value; }
        }

        /// <summary>
        /// Defaults to 100, not 0, so an item never given a confidence reads as 100.
        /// </summary>
        private int _scoreConfidence = 100;
        /// <summary>
        /// 是否异常点
        /// </summary>
        public int SC
        {
            get { return _scoreConfidence; }
            set { _scoreConfidence = value; }
        }

        /// <summary>
        /// 出错/警告码
        /// </summary>
        private string _errorDesc = string.Empty;
        /// <summary>
        /// 错误码
        /// </summary>
        private string _errorCode = string.Empty;

        /// <summary>
        /// 出错/警告码
        /// </summary>
        public string ED
        {
            get { return _errorDesc; }
            set { _errorDesc = value; }
        }
        /// <summary>
        /// 错误码
        /// </summary>
        public string EC
        {
            get { return _errorCode; }
            set { _errorCode = value; }
        }

        private double _startTime = 0;
        /// <summary>
        /// 起始时间
        /// </summary>
        public double ST
        {
            get { return _startTime; }
            set { _startTime = value; }
        }

        /// <summary>
        /// End-time counterpart of ST. Both start at 0, and the copying constructor carries both
        /// across.
        /// </summary>
        private double _endTime = 0;
        public double ET
        {
            get { return _endTime; }
            set { _endTime = value; }
        }

        private string _s1 = string.Empty;
        /// <summary>
        /// 问题指示
        /// </summary>
        public string S1
        {
            get { return _s1; }
            set { _s1 = value; }
        }


        #region  H分

        private int _gi = 0;
        /// <summary>
        /// h分简单等级
        /// </summary>
        public int GI
        {
            get { return _gi; }
            set { _gi = value; }
        }

        private string _text = string.Empty;
        /// <summary>
        /// 评测单词文本
        /// </summary>
        public string Txt
        {
            get { return _text; }
            set { _text = value; }
        }
        #endregion

        /// <summary>
        /// Null by default, unlike the list fields of SentEvalDetailVeracity, so code walking child
        /// items must check PR for null before iterating.
        /// </summary>
        private List<WordEvalDetailVeracity> _phonemeVeracity = null;
        public List<WordEvalDetailVeracity> PR
        {
            get { return _phonemeVeracity; }
            set { _phonemeVeracity = value; }
        }


        public WordEvalDetailVeracity()
        { }
    }

    /// <summary>
    /// The four list fields below are created empty, so items can be appended to them straight
    /// away. Their setters can still replace them with null.
    /// </summary>
    [Serializable]
    public class SentEvalDetailVeracity : WordEvalDetailVeracity
    {
        private string _imitateScore = string.Empty;
        /// <summary>
        /// 评分
        /// </summary>
        public string IS
        { get { return _imitateScore; } set { _imitateScore = value; } }

        private float _fluencyScore = 0;
        /// <summary>
        /// 流利度(段落专用)
        /// </summary>
        public float FS
        {
            get { return _fluencyScore; }
            set { _fluencyScore = value; }
        }

        private List<WordEvalDetailVeracity> _detailVeracity = new List<WordEvalDetailVeracity>();
        /// <summary>
        /// 单词/句子详细评测结果
        /// </summary>
        public List<WordEvalDetailVeracity> Words
        {
            get { return _detailVeracity; }
            set { _detailVeracity = value; }
        }

        private List<WordEvalDetailVeracity> _garbageInfo = new List<WordEvalDetailVeracity>();
        /// <summary>
        /// 垃圾信息
        /// </summary>
        public List<WordEvalDetailVeracity> Garbage
        {
            get { return _garbageInfo; }
            set { _garbageInfo = value; }
        }

        private List<WordEvalDetailVeracity> _repeatWords = new List<WordEvalDetailVeracity>();
        /// <summary>
        /// 重复单词
        /// </summary>
        public List<WordEvalDetailVeracity> Repeat
        {
            get { return _repeatWords; }
            set { _repeatWords = value; }
        }

        private List<WordEvalDetailVeracity> _insertWords = new List<WordEvalDetailVeracity>();

        /// <summary>
        /// 插入单词
        /// </summary>
        public List<WordEvalDetailVeracity> Insert
        {
            get { return _insertWords; }
            set { _insertWords = value; }
        }

        public SentEvalDetailVeracity()
        { }

        /// <summary>
        /// Copies nine base fields (ET, I, S1, S, ST, Txt, EC, ED, SC). GI and PR keep their
        /// defaults, and the four lists start empty. For example, a word with I=3, S=80 and a PR
        /// list becomes a sentence item with I=3, S=80, PR null and an empty Words list. A null
        /// argument throws on the first read.
        /// </summary>
        public SentEvalDetailVeracity(WordEvalDetailVeracity evalDetail)
        {
            this.ET = evalDetail.ET;
            this.I = evalDetail.I;
            this.S1 = evalDetail.S1;
            this.S = evalDetail.S;
            this.ST = evalDetail.ST;
            this.Txt = evalDetail.Txt;
            this.EC = evalDetail.EC;
            this.ED = evalDetail.ED;
            this.SC = evalDetail.SC;
        }

    }

    /// <summary>
    /// 客户端评测结果类，用于客户端呈现
    /// </summary>
    [Serializable]
    public class ClientEvalResult
    {
        private string _evalReport = string.Empty;
        /// <summary>
        /// 评测报告
        /// </summary>
        public string EvalReport
        {
            get { return _evalReport; }
            set { _evalReport = value; }
        }

        /// <summary>
        /// Null until assigned. ToString serializes whatever it holds at the time of the call.
        /// </summary>
        private EvaluatingResult _ejm;
        /// <summary>
        /// 发音质量评测结果对象
        /// </summary>
        public EvaluatingResult EvalJsonModel
        {
            get { return _ejm; }
            set { _ejm = value; }
        }

        /// <summary>
        /// Produces one JSON text holding the report string together with the nested evaluation
        /// result.
        /// </summary>
        public override string ToString()
        {
            return JavaScriptConvert.SerializeObject(this);
        }
    }
}
