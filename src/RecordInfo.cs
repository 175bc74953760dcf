/*
 * Carries one recording job's settings as plain properties with no checks; every field can be
 * replaced, including with null, and the consumer decides what each one means.
 */
using System.Collections.Generic;

namespace EvaluateLib
{
    /// <summary>
    /// One recording or evaluation: where its files go, the paper, the engine parameters, why it
    /// records and how the result comes back.
    /// </summary>
    public class RecordInfo
    {
        private string _tempPath;
        private string _paperName;
        /// <summary>
        /// The paper as raw bytes, which the example reads straight from its file; nothing here
        /// copies or validates it.
        /// </summary>
        private byte[] _paperBuffer;
        private string _soundName;
        private string _distName;
        /// <summary>
        /// Starts as an empty dictionary so callers can add engine parameters such as category
        /// directly; the setter may still replace it with null.
        /// </summary>
        private Dictionary<string, string> _evalParms = new Dictionary<string, string>();
        private RecordPurpose _recordPurpose;
        private EvalWay _evalWay;

        public string TempPath
        {
            get { return _tempPath; }
            set { _tempPath = value; }
        }

        public string PaperName
        {
            get { return _paperName; }
            set { _paperName = value; }
        }

        public byte[] PaperBuffer
        {
            get { return _paperBuffer; }
            set { _paperBuffer = value; }
        }

        public string SoundName
        {
            get { return _soundName; }
            set { _soundName = value; }
        }

        public string DistName
        {
            get { return _distName; }
            set { _distName = value; }
        }

        public Dictionary<string, string> EvalParms
        {
            get { return _evalParms; }
            set { _evalParms = value; }
        }

        public RecordPurpose RecordPurpose
        {
            get { return _recordPurpose; }
            set { _recordPurpose = value; }
        }

        public EvalWay EvalWay
        {
            get { return _evalWay; }
            set { _evalWay = value; }
        }
    }
}
