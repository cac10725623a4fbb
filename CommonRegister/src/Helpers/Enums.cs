namespace CommonRegister.Helpers
{
    /// <summary>
    /// Which view of the activation window is shown.
    /// </summary>
    public enum RegisterState
    {
        CanRegister,
        IsRegisting,
        RegisterSuccess,
        RegisterFailed,
        BlackOrWithOutAccount,
        RegisterOutOffNetWork,
    }

    /// <summary>
    /// Whether the background licence check opens its prompt window.
    /// </summary>
    public enum AutoCheckRgState
    {
        Normal,
        ShowPrompt,
    }

    /// <summary>
    /// What the feedback message box shows.
    /// </summary>
    public enum FeedBackState
    {
        IsSending,
        SendSuccess,
        SendFailed,
    }
}
