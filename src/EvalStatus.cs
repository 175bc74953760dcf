/*
 * Numbers the recording states from none through recording to stopped.
 */
namespace EvaluateLib
{
    #region EvalStatus
    /// <summary>
    /// 录音状态
    /// </summary>
    public enum EvalStatus
    {
        Null = 0,
        BeginRecord = 1,
        Recording = 2,
        RecordStoped = 3,
    }
    #endregion
}
