/*
 * Models the scores read from the engine as a tree of a passage, its sentences and their words,
 * with each value held in a ScoreItem, and turns that tree into the client result. ToEvalResult
 * copies the passage's whole, fluency, accuracy and read-part scores into an EvaluatingResult. It
 * then adds one sentence detail per sentence and one word detail per word, each filled by
 * SetDetail. Missing items or lists are skipped rather than failing, so a partly read tree still
 * yields a result.
 */
using System;
using System.Collections.Generic;

namespace EvaluateLib.EvalResult
{
    /// <summary>
    /// One value read from the engine by IseGetResult. SyllIndex is -1 for a passage or a sentence.
    /// </summary>
    public class ScoreItem
    {
        /// <summary>
        /// Index of the item within its level; SetDetail falls back to it when SyllIndex is
        /// negative.
        /// </summary>
        private Int32 _itemIndex;
        public Int32 ItemIndex
        {
            get { return _itemIndex; }
            set { _itemIndex = value; }
        }

        private Int32 _syllIndex;
        public Int32 SyllIndex
        {
            get { return _syllIndex; }
            set { _syllIndex = value; }
        }

        /// <summary>
        /// Starts as an empty string, so the copied text is not null unless a caller sets null.
        /// </summary>
        private string _nameStr = string.Empty;
        public string NameStr
        {
            get { return _nameStr; }
            set { _nameStr = value; }
        }

        private Int32 _confidentce;
        public Int32 Confidentce
        {
            get { return _confidentce; }
            set { _confidentce = value; }
        }

        private Single _score;
        public Single Score
        {
            get { return _score; }
            set { _score = value; }
        }

        private Int32 _timeBegin;
        public Int32 TimeBegin
        {
            get { return _timeBegin; }
            set { _timeBegin = value; }
        }

        private Int32 _timeEnd;
        public Int32 TimeEnd
        {
            get { return _timeEnd; }
            set { _timeEnd = value; }
        }
    }

    /// <summary>
    /// 单词得分
    /// </summary>
    public class WordScore
    {
        private ScoreItem _wholeScore;
        public ScoreItem WholeScore
        {
            get { return _wholeScore; }
            set { _wholeScore = value; }
        }

        /// <summary>
        /// Only its Score is used, and it is turned into text on the word.
        /// </summary>
        private ScoreItem _errorDetectScore;
        public ScoreItem ErrorDetectScore
        {
            get { return _errorDetectScore; }
            set { _errorDetectScore = value; }
        }
    }

    /// <summary>
    /// 句子得分
    /// </summary>
    public class SentenceScore
    {
        private ScoreItem _wholeScore;
        public ScoreItem WholeScore
        {
            get { return _wholeScore; }
            set { _wholeScore = value; }
        }

        private ScoreItem _fluencyScore;
        public ScoreItem FluencyScore
        {
            get { return _fluencyScore; }
            set { _fluencyScore = value; }
        }

        private ScoreItem _accuracyScore;
        public ScoreItem AccuracyScore
        {
            get { return _accuracyScore; }
            set { _accuracyScore = value; }
        }

        private List<WordScore> _wordScores;
        public List<WordScore> WordScores
        {
            get { return _wordScores; }
            set { _wordScores = value; }
        }
    }

    /// <summary>
    /// 篇章得分，EvalHelper读取的全部评分
    /// </summary>
    public class PassageScore
    {
        private ScoreItem _wholeScore;
        public ScoreItem WholeScore
        {
            get { return _wholeScore; }
            set { _wholeScore = value; }
        }

        private ScoreItem _fluencyScore;
        public ScoreItem FluencyScore
        {
            get { return _fluencyScore; }
            set { _fluencyScore = value; }
        }

        private ScoreItem _accuracyScore;
        public ScoreItem AccuracyScore
        {
            get { return _accuracyScore; }
            set { _accuracyScore = value; }
        }

        /// <summary>
        /// Becomes the result's Integrity.
        /// </summary>
        private ScoreItem _readPartScore;
        public ScoreItem ReadPartScore
        {
            get { return _readPartScore; }
            set { _readPartScore = value; }
        }

        private List<SentenceScore> _sentenceScores;
        public List<SentenceScore> SentenceScores
        {
            get { return _sentenceScores; }
            set { _sentenceScores = value; }
        }

        /// <summary>
        /// 转换为客户端评测结果。A null item (a read that failed) leaves its fields at their
        /// defaults.
        /// </summary>
        public ClientEvalResult ToEvalResult()
        {
            var evalResult = new EvaluatingResult();
            // Set to 0 whatever was read, so a tree with every item missing still gives error code
            // 0 and default scores.
            evalResult.ErrorCode = 0;
            if (_wholeScore != null) evalResult.Score = _wholeScore.Score;
            if (_fluencyScore != null) evalResult.FluencyScore = _fluencyScore.Score;
            if (_accuracyScore != null) evalResult.AccuracyScore = _accuracyScore.Score;
            if (_readPartScore != null) evalResult.Integrity = _readPartScore.Score;
            if (_sentenceScores != null)
            {
                // Each sentence becomes one detail in list order, and it is added even when it has
                // no words or no whole score.
                foreach (var sentenceScore in _sentenceScores)
                {
                    var sentence = new SentEvalDetailVeracity();
                    SetDetail(sentence, sentenceScore.WholeScore);
                    if (sentenceScore.FluencyScore != null) sentence.FS = sentenceScore.FluencyScore.Score;
                    if (sentenceScore.WordScores != null)
                    {
                        foreach (var wordScore in sentenceScore.WordScores)
                        {
                            var word = new WordEvalDetailVeracity();
                            SetDetail(word, wordScore.WholeScore);
                            // Single.ToString uses the current culture, so 0 gives "0" and 1 gives
                            // "1", while a fraction such as 0.5 may come out as "0,5" under a
                            // comma-decimal culture.
                            if (wordScore.ErrorDetectScore != null) word.EC = wordScore.ErrorDetectScore.Score.ToString();
                            sentence.Words.Add(word);
                        }
                    }
                    evalResult.DetailVeracity.Add(sentence);
                }
            }
            // The client result only wraps the model; each call builds new objects, so changing
            // one result does not reach another.
            var result = new ClientEvalResult();
            result.EvalJsonModel = evalResult;
            return result;
        }

        /// <summary>
        /// A sentence takes its item index, a word its syllable index.
        /// </summary>
        private static void SetDetail(WordEvalDetailVeracity detail, ScoreItem item)
        {
            if (item == null) return;
            // E.g. a sentence item with ItemIndex 1 and SyllIndex -1 gives 1, and a word item with
            // ItemIndex 1 and SyllIndex 2 gives 2; any negative SyllIndex falls back to ItemIndex.
            detail.I = item.SyllIndex < 0 ? item.ItemIndex : item.SyllIndex;
            // The remaining values, confidence and times included, are copied unchanged with no
            // scaling.
            detail.S = item.Score;
            detail.Txt = item.NameStr;
            detail.ST = item.TimeBegin;
            detail.ET = item.TimeEnd;
            detail.SC = item.Confidentce;
        }
    }
}
