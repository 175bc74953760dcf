using System.Collections.Generic;

namespace EvaluateLib
{
    /// <summary>
    /// What EvaluateEntryDynamic needs to start the engine: its key, its library and the libraries
    /// loaded before it.
    /// </summary>
    public class EvalEntryModel
    {
        private string _activeKey;
        private string _iflyseDll;
        private List<string> _dependDlls = new List<string>();

        public string ActiveKey
        {
            get { return _activeKey; }
            set { _activeKey = value; }
        }

        public string IflyseDll
        {
            get { return _iflyseDll; }
            set { _iflyseDll = value; }
        }

        public List<string> DependDlls
        {
            get { return _dependDlls; }
            set { _dependDlls = value; }
        }
    }
}
