namespace BrameMex.AppKit.Feedback;

using System.Text.Json;

/// <summary>
/// Reports that could not be sent (the other end was not answering) are kept in a
/// folder until they get through. Production uses the user's own local data
/// folder, never the roaming one, so saved reports are not synchronised between
/// computers.
/// There is one file per report, beside a .state file that tracks it, so the send
/// can go through them one by one.
///
/// A report being sent is claimed with a handle that lets other processes delete
/// it but not open it otherwise. A report that cannot be claimed that way is in
/// use somewhere else and is left alone until the next round. Every file is
/// written to a temporary name and moved into place.
/// </summary>
public sealed record OutboxItem(string Id, string Server, string Kind,
    string Title, string Program, DateTimeOffset SavedAt, int Attempts,
    string? LastError, bool Held, bool Sending);

/// <summary>What one round of sending out a folder did.</summary>
public sealed class OutboxRound
{
    /// <summary>
    /// Reports skipped because another round, in this process or another, already holds them
    /// claimed.
    /// </summary>
    public int Busy { get; set; }

    /// <summary>Left for a person's choice: faulty, or a fault sent back by the server.</summary>
    public int Held { get; set; }

    /// <summary>
    /// Reports saved for a different server; they are skipped and never counted as left.
    /// </summary>
    public int OtherServer { get; set; }

    /// <summary>What stopped the round. Every report after it waits.</summary>
    public string? StoppedBecause { get; set; }

    /// <summary>
    /// Reports for this server that were not tried because the round had already stopped, including
    /// the one that stopped it.
    /// </summary>
    public int Left { get; set; }
    public List<(string Id, string Title, SubmitResult Result)> Sent { get; } = new();
}

/// <summary>
/// Every method works only from the files in Folder, so several instances or processes on one
/// folder see the same outbox.
/// </summary>
public sealed class FeedbackOutbox
{
    public FeedbackOutbox(string? folder = null) => Folder = folder ?? FeedbackPaths.OutboxFolder;

    public string Folder { get; }

    /// <summary>
    /// Returns the id, which is also the file name. The id begins with the UTC time, so the ordinal
    /// sort in List and SendAll sends the oldest first, for example "20250101-093000-1a2b3c4d".
    /// </summary>
    public string Save(FeedbackReport report, string server, int attemptsSoFar = 0, string? lastError = null)
    {
        Directory.CreateDirectory(Folder);
        // The four random bytes keep two saves in the same second apart.
        var id = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4)).ToLowerInvariant()}";
        var now = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
            System.Globalization.CultureInfo.InvariantCulture);
        // The state is written first; the report itself goes in last, and only
        // under its final name. A program closed half way, or killed, leaves
        // nothing a send would stumble over.
        WriteState(id, new State { Server = server, Kind = report.Kind, Title = report.Title,
            Program = report.Program, SavedAt = now, Attempts = attemptsSoFar, LastError = lastError,
            LastTried = attemptsSoFar > 0 ? now : null });
        // The envelope repeats the server and the save time, so StateFromReport can rebuild the
        // state when the .state file is lost.
        var envelope = new Envelope { Id = id, Server = server, SavedAt = now, Report = report };
        AtomicFile.Write(ReportPath(id), JsonSerializer.SerializeToUtf8Bytes(envelope, FeedbackJson.Options));
        return id;
    }

    public IReadOnlyList<OutboxItem> List(string? server = null)
    {
        var result = new List<OutboxItem>();
        if (!Directory.Exists(Folder)) return result;
        foreach (var path in Directory.GetFiles(Folder, "*.json").OrderBy(p => p, StringComparer.Ordinal))
        {
            var id = Path.GetFileNameWithoutExtension(path);
            // A report whose .state file is missing or unreadable is still listed, from what the
            // envelope itself holds.
            var state = ReadState(id) ?? StateFromReport(path);
            // A report with a SentTicket has already gone through and is only waiting to be
            // deleted, so it is not listed.
            if (state is null || state.SentTicket is not null) continue;
            if (server is not null && !FeedbackPaths.SameServer(state.Server, server)) continue;
            // An unparsable SavedAt leaves the default time rather than dropping the item.
            DateTimeOffset.TryParse(state.SavedAt, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var when);
            // A report that a program still holds open, because it is being
            // sent, is marked as such.
            result.Add(new OutboxItem(id, state.Server, state.Kind, state.Title, state.Program, when,
                state.Attempts, state.LastError, state.Held, IsClaimed(path)));
        }
        return result;
    }

    public int Count(string? server = null) => List(server).Count;

    /// <summary>Send out every report for the client's server that has not been held for a person to look at.</summary>
    public async Task<OutboxRound> SendAll(FeedbackClient client, FeedbackSentLog? sentLog = null,
        bool includeHeld = false, CancellationToken ct = default)
    {
        var round = new OutboxRound();
        if (!Directory.Exists(Folder)) return round;
        // Orphans are swept before the files are listed, so a stale .state file never counts as a
        // report.
        CleanOrphans();
        foreach (var path in Directory.GetFiles(Folder, "*.json").OrderBy(p => p, StringComparer.Ordinal))
        {
            ct.ThrowIfCancellationRequested();
            var id = Path.GetFileNameWithoutExtension(path);
            var state = ReadState(id) ?? StateFromReport(path);
            if (state is null) continue;
            // The report went through on an earlier round but could not be deleted then. It is
            // deleted now, or keeps its ticket until a later round can delete it; it is never
            // sent again.
            if (state.SentTicket is not null) { if (TryDelete(path)) DeleteState(id); continue; }
            // Reports for other servers are counted even after a stop, so OtherServer does not
            // depend on where the round stopped.
            if (!FeedbackPaths.SameServer(state.Server, client.ServerKey)) { round.OtherServer++; continue; }
            // After a transient failure the rest are only counted. Trying them against a server
            // that is not answering would only raise their attempt counts.
            if (round.StoppedBecause is not null) { round.Left++; continue; }
            if (state.Held && !includeHeld) { round.Held++; continue; }

            Envelope? envelope;
            using (var claim = TryClaim(path))
            {
                // Another round, in this process or another, holds it.
                if (claim is null) { round.Busy++; continue; }

                // The report is read through the claiming handle itself, so no other process can
                // change it between the claim and the send.
                try { envelope = JsonSerializer.Deserialize<Envelope>(claim, FeedbackJson.Options); }
                catch (JsonException) { envelope = null; }
                if (envelope is null)
                {
                    // A report that cannot be read is held, not deleted, so a person can still
                    // look at it.
                    state.Held = true; state.LastError = "This saved report cannot be read.";
                    WriteState(id, state); round.Held++; continue;
                }

                // The state is read again under the claim, because another process may have
                // changed it since the first read.
                state = ReadState(id) ?? state;
                state.Attempts++;
                state.LastTried = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
                    System.Globalization.CultureInfo.InvariantCulture);
                // The attempt number goes out with the report. StateFromReport later takes one off
                // to recover the count.
                envelope.Report.OutboxAttempt = state.Attempts;
                try
                {
                    var result = await client.Submit(envelope.Report, ct);
                    round.Sent.Add((id, envelope.Report.Title, result));
                    sentLog?.Add(client.ServerKey, envelope.Report, result);
                    // If the report cannot be deleted, its ticket is recorded instead, so the next
                    // round deletes it rather than sending it twice.
                    if (TryDelete(path)) DeleteState(id);
                    else { state.SentTicket = result.Ticket; WriteState(id, state); }
                }
                catch (FeedbackException ex)
                {
                    state.LastError = ex.Message;
                    // A transient failure stops the round; a permanent one holds only this report
                    // and the round goes on.
                    if (ex.IsTransient) { round.StoppedBecause = ex.Message; round.Left++; }
                    else { state.Held = true; round.Held++; }
                    WriteState(id, state);
                }
            }
        }
        return round;
    }

    /// <summary>Delete a saved report that is no longer wanted, sent or not.</summary>
    public bool Discard(string id)
    {
        var path = ReportPath(id);
        // A report that a program still holds open must not be thrown away out
        // from under it. It is turned away then; a second attempt works after
        // the program lets go.
        using var claim = TryClaim(path);
        // If the report cannot be claimed but is already gone, the discard still counts as done.
        if (claim is null) return !File.Exists(path);
        var deleted = TryDelete(path);
        if (deleted) DeleteState(id);
        return deleted;
    }

    public FeedbackReport? Read(string id)
    {
        try
        {
            using var stream = new FileStream(ReportPath(id), FileMode.Open,
                FileAccess.Read, SharedWithOthers);
            return JsonSerializer.Deserialize<Envelope>(stream, FeedbackJson.Options)?.Report;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Readers use this share so they never block a claim by a sender, nor its delete.
    /// </summary>
    private const FileShare SharedWithOthers = FileShare.ReadWrite | FileShare.Delete;

    private string ReportPath(string id) => Path.Combine(Folder, id + ".json");
    private string StatePath(string id) => Path.Combine(Folder, id + ".state");

    /// <summary>
    /// The handle a report is claimed on while it is read and sent. On Windows
    /// other processes may still delete the report but not open it; elsewhere
    /// nobody else may open it. Returns null when the report is held somewhere
    /// else or cannot be opened.
    /// </summary>
    private static FileStream? TryClaim(string path)
    {
        try
        {
            // Windows can delete a file that is open with FileShare.Delete, so the sender can
            // still delete the report while holding it. Other systems get an exclusive open.
            return new FileStream(path, FileMode.Open, FileAccess.Read,
                OperatingSystem.IsWindows() ? FileShare.Delete : FileShare.None);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Whether a program still has the report claimed, because it is sending it.</summary>
    private static bool IsClaimed(string path)
    {
        try
        {
            // This open fails only while some program holds the report under TryClaim.
            using var _ = new FileStream(path, FileMode.Open, FileAccess.Read, SharedWithOthers);
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A report that vanished between listing and this check counts as not claimed.
            return File.Exists(path);
        }
    }

    private static bool TryDelete(string path)
    {
        try { File.Delete(path); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    private State? ReadState(string id)
    {
        // A state file being moved into place by another process can fail to open for a moment. It
        // is retried 20 times, 25 ms apart, about half a second in all, before the IOException is
        // let through.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                var path = StatePath(id);
                if (!File.Exists(path)) return null;
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, SharedWithOthers);
                return JsonSerializer.Deserialize<State>(stream, FeedbackJson.Options);
            }
            catch (IOException) when (attempt < 20) { Thread.Sleep(25); }
            // An unreadable state counts as missing.
            catch (JsonException) { return null; }
        }
    }

    private void WriteState(string id, State state)
        => AtomicFile.Write(StatePath(id), JsonSerializer.SerializeToUtf8Bytes(state, FeedbackJson.Indented));

    private void DeleteState(string id)
    {
        try { File.Delete(StatePath(id)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The tracking state rebuilt from the report itself, for a report without a readable .state file.</summary>
    private State? StateFromReport(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, SharedWithOthers);
            var envelope = JsonSerializer.Deserialize<Envelope>(stream, FeedbackJson.Options);
            if (envelope is null) return null;
            // Held, LastError and SentTicket are not in the envelope, so a rebuilt state starts
            // without them.
            return new State { Server = envelope.Server, Kind = envelope.Report.Kind,
                Title = envelope.Report.Title, Program = envelope.Report.Program,
                SavedAt = envelope.SavedAt,
                Attempts = Math.Max(0, envelope.Report.OutboxAttempt - 1) };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Leftovers of a save that was cut off half way by a crash, a reboot or a kill.</summary>
    private void CleanOrphans()
    {
        try
        {
            // Only leftovers older than an hour are removed, so a save still being written by
            // another process is never touched.
            var oldEnough = DateTime.UtcNow.AddHours(-1);
            foreach (var path in Directory.GetFiles(Folder, "*.state"))
                if (!File.Exists(Path.ChangeExtension(path, ".json")) && File.GetLastWriteTimeUtc(path) < oldEnough)
                    File.Delete(path);
            foreach (var path in Directory.GetFiles(Folder, "*.tmp"))
                if (File.GetLastWriteTimeUtc(path) < oldEnough) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private sealed class Envelope
    {
        public int Format { get; set; } = 1;
        public string Id { get; set; } = "";
        public string Server { get; set; } = "";
        public string SavedAt { get; set; } = "";
        public FeedbackReport Report { get; set; } = new();
    }

    private sealed class State
    {
        public string Server { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Title { get; set; } = "";
        public string Program { get; set; } = "";
        public string SavedAt { get; set; } = "";
        public int Attempts { get; set; }
        public string? LastError { get; set; }
        public string? LastTried { get; set; }
        public bool Held { get; set; }
        public string? SentTicket { get; set; }
    }
}
