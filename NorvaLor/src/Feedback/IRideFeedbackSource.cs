namespace NorvaLor.Feedback
{
    /// <summary>Whatever fills the feedback input each frame.</summary>
    public interface IRideFeedbackSource
    {
        RideFeedbackInput Current { get; }
    }
}
