namespace EvaluateLib.Interface
{
    /// <summary>
    /// RecordHasStopped and RecordEnd are separate values, so handlers can tell a stop request from
    /// the end of the recording.
    /// </summary>
    public enum OnRecordType
    {
        /// <summary>
        /// 录音开始
        /// </summary>
        RecordBegin = 0,

        /// <summary>
        /// 录音已经停止
        /// </summary>
        RecordHasStopped = 1,

        /// <summary>
        /// 录音结束
        /// </summary>
        RecordEnd = 2,
        
        /// <summary>
        /// 录音错误
        /// </summary>
        RecordError = 3,
    }  
}
