namespace BrameMex.AppKit.Feedback;

/// <summary>What became of one submission.</summary>
/// <param name="Sent">The acceptance the service gave, or null.</param>
/// <param name="SavedId">The saved report's id when it could not be sent and was kept, or null.</param>
/// <param name="Error">The failure that left it unsent, or null.</param>
public sealed record DeliveryResult(SubmitResult? Sent, string? SavedId, FeedbackException? Error)
{
    /// <summary>Whether the service has the report.</summary>
    public bool IsSent => Sent is not null;

    /// <summary>Whether the report was kept to send later.</summary>
    public bool IsSaved => SavedId is not null;
}
