namespace EvaluateLib
{
    #region RecordPurpose
    /// <summary>
    /// 录音目的
    /// </summary>
    public enum RecordPurpose
    {
        /// <summary>
        /// 纯录音
        /// </summary>
        JustRecord = 0,
        /// <summary>
        /// 评测
        /// </summary>
        Evaluate = 1,
        /// <summary>
        /// 校准
        /// </summary>
        Regulate = 2,
        /// <summary>
        /// 假测
        /// </summary>
        FakeEval = 3,
        /// <summary>
        /// 差分测评
        /// </summary>
        DesdEval = 5,
        /// <summary>
        /// Null sits far from the real purposes so it never collides with a value the engine uses;
        /// 4 is unused.
        /// </summary>
        Null = 9999,
    }
    #endregion
}
