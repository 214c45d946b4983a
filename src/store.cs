/*
 * Holds the authenticated HTTP connection to the store and decides when a failed write leaves its
 * outcome unknown. StoreConnection reads the origin and one credential from environment variables.
 * Send lets a failed read fail, but raises UncertainWrite, carrying any parsed reply, for a write
 * that failed in flight or got a 5xx answer. Call binds arguments into a request and, for some
 * operations, sets a recovery hint; for a completed upload it probes the status to return a
 * confirmed result instead. UploadTransfer.Resume reads the upload status, sends only the missing
 * ZIP parts one at a time, and probes status again when a part's outcome is unknown.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlbeTo;

/// <summary>
/// Success mirrors a 2xx status. Resume clears it with a 'with' copy to report a non-uploading
/// state as failure.
/// </summary>
sealed record ApiReply(int Status, JsonObject Json, bool Success);

/// <summary>
/// A mutation outcome is not known. A side effect may already have been persisted,
/// so callers must inspect the target and recover before submitting another write.
/// </summary>
sealed class UncertainWrite : Exception
{
    public ApiReply? Reply { get; }
    /// <summary>
    /// Settable so Call and Resume can replace the generic hint with an operation-specific one
    /// before rethrowing.
    /// </summary>
    public string Recovery { get; set; }
    public UncertainWrite(ApiReply? reply = null)
    {
        Reply = reply;
        Recovery = "Check the current state before submitting another change.";
    }
}

sealed class StoreConnection : IDisposable
{
    readonly HttpClient http;
    /// <summary>
    /// Resolved here so a catalog without this operation fails at construction rather than partway
    /// through a recovery.
    /// </summary>
    readonly Operation uploadStatus;
    public string Credential { get; }

    public StoreConnection(OperationCatalog catalog)
    {
        uploadStatus = catalog.Named("get_build_status") ?? throw new InvalidDataException("The upload status operation is missing.");
        var raw = Environment.GetEnvironmentVariable("BELLARIO_API_ORIGIN");
        var key = Environment.GetEnvironmentVariable("BELLARIO_API_KEY");
        var token = Environment.GetEnvironmentVariable("BELLARIO_ACCESS_TOKEN");
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var origin)
            || (origin.Scheme != Uri.UriSchemeHttps
                && (origin.Scheme != Uri.UriSchemeHttp || !origin.IsLoopback))
            || origin.UserInfo.Length != 0 || origin.AbsolutePath != "/"
            || origin.Query.Length != 0 || origin.Fragment.Length != 0)
            throw new ArgumentException("Set BELLARIO_API_ORIGIN to an HTTPS origin or a loopback HTTP origin.");
        var usingKey = !string.IsNullOrWhiteSpace(key);
        var usingToken = !string.IsNullOrWhiteSpace(token);
        // Both set, or neither set, is rejected, so the header chosen below is never ambiguous.
        if (usingKey == usingToken)
            throw new ArgumentException("Set exactly one of BELLARIO_API_KEY and BELLARIO_ACCESS_TOKEN.");
        Credential = usingKey ? key! : token!;
        // Only printable ASCII without spaces is accepted, so the value can go into a header as
        // is.
        if (Credential.Any(c => c <= 0x20 || c > 0x7E))
            throw new ArgumentException("The configured credential contains an invalid character.");
        // Redirects are not followed and no cookies are kept. The two-minute timeout raises an
        // OperationCanceledException that is not tied to the caller's token, which Send treats as
        // an unknown write outcome.
        http = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false }) { BaseAddress = origin, Timeout = TimeSpan.FromMinutes(2) };
        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (usingKey)
            http.DefaultRequestHeaders.Add("X-Api-Key", Credential);
        else
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Credential);
    }

    public async Task<ApiReply> Call(Operation operation, JsonObject arguments, CancellationToken ct)
    {
        using var request = operation.Bind(arguments);
        try
        {
            return await Send(request, ct);
        }
        catch (UncertainWrite error)
        {
            // Only these operations get a specific hint; the rest keep the generic one. Every path
            // rethrows except a confirmed completion.
            switch (operation.Name)
            {
                case "complete_build_upload":
                    error.Recovery = "Run 'bellario uploads status' with the same upload ID and inspect its jobId.";
                    // A fresh status with a jobId is taken as proof that the completion was
                    // recorded, so it is returned as the result. A failed or cancelled probe
                    // yields null, and the error is rethrown.
                    if (Guid.TryParse((string?)arguments["uploadId"], out var uploadId)
                        && await TryUploadStatus(uploadId, ct) is { Success: true } status
                        && status.Json["data"]?["jobId"] is not null)
                        return status;
                    break;
                case "begin_build_upload" or "create_game":
                    // Single expects exactly one body binding. A requestId in the body that parses
                    // as a GUID is echoed, so the user can repeat the request with the same ID.
                    var body = operation.Bindings.Single(binding => binding.Source == "body");
                    var suffix = Guid.TryParse(arguments[body.Name]?["requestId"]?.ToString(), out var requestId)
                        ? $" ({requestId:D})"
                        : "";
                    error.Recovery = $"To recover the result, run 'bellario {operation.Command}' with the same saved input and requestId{suffix}.";
                    break;
                case "post_game_news":
                    error.Recovery = "Inspect 'bellario news list' for this game before posting again.";
                    break;
            }
            throw;
        }
    }

    public async Task<ApiReply> UploadStatus(Guid id, CancellationToken ct)
    {
        using var request = uploadStatus.Bind(new JsonObject { ["uploadId"] = id.ToString("D") });
        return await Send(request, ct);
    }

    public async Task<ApiReply?> TryUploadStatus(Guid id, CancellationToken ct)
    {
        // Returns null instead of throwing, so callers inside a catch block can probe without
        // replacing the original error.
        if (ct.IsCancellationRequested) return null;
        try { return await UploadStatus(id, ct); }
        catch (Exception e) when (e is HttpRequestException or IOException or OperationCanceledException or JsonException or InvalidDataException) { return null; }
    }

    public async Task<ApiReply> Send(HttpRequestMessage request, CancellationToken ct)
    {
        // A write that failed in flight may still have reached the store, so its outcome is
        // unknown; a read can simply fail.
        var write = request.Method != HttpMethod.Get;
        HttpResponseMessage response;
        // Cancellation by the caller's own token passes through even for writes. Only a transport
        // failure or a timeout makes a write uncertain, and failed reads rethrow unchanged.
        try { response = await http.SendAsync(request, ct); }
        catch (Exception e) when (write && (e is HttpRequestException || e is OperationCanceledException && !ct.IsCancellationRequested))
        {
            throw new UncertainWrite();
        }
        using (response)
        {
            JsonObject? json;
            // A body that is empty, is invalid JSON or is JSON but not an object leaves json null.
            try { json = await JsonNode.ParseAsync(await response.Content.ReadAsStreamAsync(ct), cancellationToken: ct) as JsonObject; }
            catch (JsonException) { json = null; }
            var reply = json is null ? null : new ApiReply((int)response.StatusCode, json, response.IsSuccessStatusCode);
            // A 5xx answer to a write does not say whether the change was kept.
            if (write && (int)response.StatusCode >= 500) throw new UncertainWrite(reply);
            // Non-2xx replies that carry a JSON object are returned rather than thrown, so a 404
            // with an error object comes back with Success false.
            return reply ?? throw new InvalidDataException($"The store answered {(int)response.StatusCode} without a JSON object.");
        }
    }

    public void Dispose() => http.Dispose();
}

static class UploadTransfer
{
    /// <summary>
    /// The status field maps onto State. The other properties bind through the camelCase,
    /// case-insensitive web defaults.
    /// </summary>
    sealed record UploadState(Guid UploadId, [property: System.Text.Json.Serialization.JsonPropertyName("status")] string State,
        long ExpectedBytes, int PartSizeBytes, int PartCount, int[] ReceivedParts, int? JobId);

    static UploadState ReadStatus(ApiReply reply, Guid id)
    {
        var status = reply.Json["data"] is { } data
            ? data.Deserialize<UploadState>(JsonSerializerOptions.Web) : null;
        // The status must describe a consistent split of the file, with PartCount equal to
        // ExpectedBytes divided by PartSizeBytes, rounded up. For 10,000,001 bytes at 4,194,304
        // per part, that is 1 + 10,000,000 / 4,194,304 = 1 + 2 = 3 parts. Every received part
        // number must also lie between 1 and PartCount.
        if (status is null || status.UploadId != id || string.IsNullOrEmpty(status.State)
            || status.ExpectedBytes <= 0 || status.PartSizeBytes is <= 0 or > 4_194_304
            || status.PartCount != 1 + (status.ExpectedBytes - 1) / status.PartSizeBytes
            || status.ReceivedParts is null
            || status.ReceivedParts.Any(part => part < 1 || part > status.PartCount))
            throw new InvalidDataException("The store returned invalid upload status.");
        return status;
    }

    /// <summary>
    /// Uploads only parts missing from the store's authoritative status.
    /// </summary>
    public static async Task<ApiReply?> Resume(StoreConnection store, Guid id, string file, CancellationToken ct)
    {
        var statusReply = await store.UploadStatus(id, ct);
        if (!statusReply.Success)
            return statusReply;
        var status = ReadStatus(statusReply, id);
        // An upload that is no longer uploading, has a job and has not failed is reported as
        // success. Any other state is printed and reported as failure.
        if (status.State != "uploading")
        {
            if (status.JobId is not null && status.State is not "failed")
                return statusReply;
            Console.Error.WriteLine($"Upload status is '{status.State}'.");
            return statusReply with { Success = false };
        }
        using var archive = File.OpenRead(file);
        // The file must match the reserved length so part boundaries line up with the reservation.
        if (archive.Length != status.ExpectedBytes)
            throw new ArgumentException("The file length differs from the upload reservation. Use the original ZIP.");
        var received = status.ReceivedParts.ToHashSet();
        // One buffer is reused for every part, sized to a part or to the whole file if that is
        // smaller.
        var buffer = new byte[Math.Min(status.PartSizeBytes, archive.Length)];
        for (var part = 1; part <= status.PartCount; part++)
        {
            if (received.Contains(part))
                continue;
            // The offset is computed in long, so part 3 of 4,194,304-byte parts starts at
            // 8,388,608. The last part reads only the bytes that remain.
            archive.Position = (long)(part - 1) * status.PartSizeBytes;
            var length = (int)Math.Min(archive.Length - archive.Position, status.PartSizeBytes);
            await archive.ReadExactlyAsync(buffer.AsMemory(0, length), ct);
            using var request = new HttpRequestMessage(HttpMethod.Put, $"/api/store/uploads/v1/{id:D}/parts/{part}");
            request.Content = new ByteArrayContent(buffer, 0, length);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // The hash covers exactly the bytes sent, in lowercase hex.
            request.Headers.Add("X-Part-SHA256", Convert.ToHexStringLower(SHA256.HashData(buffer.AsSpan(0, length))));
            try { statusReply = await store.Send(request, ct); }
            catch (UncertainWrite uncertain)
            {
                // After an unknown outcome, the part counts as sent only if a fresh status lists
                // it. Otherwise the error propagates with a hint to resume, and a resume resends
                // just the outstanding parts.
                var probe = await store.TryUploadStatus(id, ct);
                if (probe is null || !probe.Success || !ReadStatus(probe, id).ReceivedParts.Contains(part))
                {
                    uncertain.Recovery = "Run 'bellario uploads resume' with the same upload ID and original ZIP to send the outstanding parts.";
                    throw;
                }
                statusReply = probe;
            }
            // The first unsuccessful part reply is returned, and later parts are not attempted.
            if (!statusReply.Success)
                return statusReply;
        }
        // This is the reply from the last part sent or probed. If every part was already received,
        // it is the initial status reply.
        return statusReply;
    }
}
