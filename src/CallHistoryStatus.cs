namespace Softphone
{
    /// <summary>
    /// Estados de una llamada en el historial; CallHistoryEntry.StatusLabel da el texto de cada uno.
    /// </summary>
    public enum CallHistoryStatus
    {
        Dialing,
        Ringing,
        Answered,
        Completed,
        Cancelled,
        Missed,
        Rejected,
        Failed
    }
}
