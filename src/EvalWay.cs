namespace EvaluateLib
{
    #region EvalWay
    /// <summary>
    /// 评测方式
    /// </summary>
    public enum EvalWay
    {
        /// <summary>
        /// 本地评测，直接得到分数
        /// </summary>
        Local = 0,
        /// <summary>
        /// 生成结果文件，交给服务器评分
        /// </summary>
        Server = 1,
    }
    #endregion
}
