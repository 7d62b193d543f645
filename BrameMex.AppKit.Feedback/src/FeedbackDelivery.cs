namespace BrameMex.AppKit.Feedback;

/// <summary>
/// One submission, however it left the computer.
/// </summary>
public static class FeedbackDelivery
{
    /// <summary>Send right away, and save a copy when a passing failure stops that.</summary>
    public static async Task<DeliveryResult> SendOrSave(FeedbackClient client, FeedbackReport report,
        FeedbackOutbox outbox, FeedbackSentLog? sentLog = null, CancellationToken ct = default)
    {
        // Only a FeedbackException is caught here; any other exception from Submit or the sent log
        // leaves the method unhandled.
        try
        {
            report.OutboxAttempt = 1;
            var ticket = await client.Submit(report, ct);
            sentLog?.Add(client.ServerKey, report, ticket);
            return new DeliveryResult(ticket, null, null);
        }
        catch (FeedbackException error) when (error.IsTransient)
        {
            // A transient failure is kept as attempt 1 so a later retry can count on from it; the
            // result's saved id says where it went.
            return new DeliveryResult(null, outbox.Save(report, client.ServerKey, 1, error.Message), error);
        }
        catch (FeedbackException error)
        {
            // A lasting failure is not saved, since sending the same report again would fail the
            // same way.
            return new DeliveryResult(null, null, error);
        }
    }
}
