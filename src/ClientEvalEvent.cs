namespace EvaluateLib
{
    #region ClientEvalEvent
    /// <summary>
    /// The engine callback events as EvalHelper passes them on.
    /// </summary>
    public enum ClientEvalEvent
    {
        Error = 0,
        State = 1,
        VADEndpoint = 2,
        Score = 3,
        EvalProcessing = 4,
        RMScore = 5,
    }
    #endregion
}
