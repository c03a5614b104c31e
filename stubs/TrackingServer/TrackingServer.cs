/*
 * Stand-in for the hosted error-tracking service's ingestion endpoint, which can't be reached from
 * here. It serves HTTPS on localhost, takes the SDK's POST /api/{projectId}/envelope/ (gzip
 * bodies included), checks that the sentry_key in X-Sentry-Auth is the configured key, and keeps
 * and prints each event it receives. Settings, from the environment: TRACKING_STANDIN_PORT,
 * TRACKING_STANDIN_KEY, and TRACKING_STANDIN_CERT and TRACKING_STANDIN_CERT_KEY, the PEM files of
 * a certificate for localhost (stubs/with-stubs makes a throwaway one).
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

await using var standIn = TrackingServer.TrackingStandIn.FromEnvironment();
await standIn.StartAsync();
await standIn.WaitForShutdownAsync();

namespace TrackingServer
{
    public record ReceivedEvent(string EventId, string? Message, string? Exception, IReadOnlyDictionary<string, string> Tags, string? UserId, string? Release);

    public sealed class TrackingStandIn : IAsyncDisposable
    {
        private readonly WebApplication _app;
        private readonly string _key;

        public ConcurrentQueue<ReceivedEvent> Events { get; } = new();

        public TrackingStandIn(int port, string key, string certificateFile, string certificateKeyFile)
        {
            _key = key;
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            var certificate = X509Certificate2.CreateFromPemFile(certificateFile, certificateKeyFile);
            builder.WebHost.ConfigureKestrel(options => options.ListenLocalhost(port, listen => listen.UseHttps(certificate)));
            _app = builder.Build();
            _app.MapPost("/api/{projectId}/envelope/", ReceiveEnvelopeAsync);
        }

        public static TrackingStandIn FromEnvironment()
        {
            static string Setting(string name) => Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException(name + " is not set");

            return new TrackingStandIn(int.Parse(Setting("TRACKING_STANDIN_PORT")), Setting("TRACKING_STANDIN_KEY"),
                                       Setting("TRACKING_STANDIN_CERT"), Setting("TRACKING_STANDIN_CERT_KEY"));
        }

        public async Task StartAsync()
        {
            await _app.StartAsync();
            Console.WriteLine("Tracking stand-in listening on " + string.Join(", ", _app.Urls));
        }

        public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

        public ValueTask DisposeAsync() => _app.DisposeAsync();

        private async Task<IResult> ReceiveEnvelopeAsync(string projectId, HttpRequest request)
        {
            // The header reads "Sentry sentry_version=7, sentry_client=…, sentry_key=…".
            var auth = request.Headers["X-Sentry-Auth"].ToString().Split([' ', ',']);
            if (!auth.Contains("sentry_key=" + _key))
            {
                return Results.Unauthorized();
            }

            var body = request.Headers.ContentEncoding == "gzip" ? new GZipStream(request.Body, CompressionMode.Decompress) : request.Body;
            var envelope = new MemoryStream();
            await body.CopyToAsync(envelope);
            var data = envelope.ToArray();

            // An envelope is a header line, then items: a header line each, then a payload of the
            // header's length in bytes, or up to the end of the line.
            var position = 0;
            ReadLine(data, ref position);
            while (position < data.Length)
            {
                var header = JsonNode.Parse(ReadLine(data, ref position));
                var length = header?["length"]?.GetValue<int>();
                var payload = length is { } bytes ? data.AsSpan(position, bytes) : ReadLine(data, ref position);
                if (length is { } skipped)
                {
                    position += skipped;
                    ReadLine(data, ref position);
                }

                // Items of other types, such as the sessions that automatic session tracking
                // sends, are read past and dropped, whereas the real service ingests them.
                if (header?["type"]?.GetValue<string>() == "event")
                {
                    Keep(projectId, JsonNode.Parse(payload)!);
                }
            }

            return Results.Ok();
        }

        private static ReadOnlySpan<byte> ReadLine(byte[] data, ref int position)
        {
            var end = Array.IndexOf(data, (byte)'\n', position);
            end = end == -1 ? data.Length : end;
            var line = data.AsSpan(position, end - position);
            position = Math.Min(end + 1, data.Length);

            return line;
        }

        private void Keep(string projectId, JsonNode sentEvent)
        {
            var message = (sentEvent["logentry"] ?? sentEvent["message"]) is JsonObject logEntry
                ? (logEntry["formatted"] ?? logEntry["message"])?.GetValue<string>()
                : sentEvent["message"]?.GetValue<string>();
            var exception = sentEvent["exception"]?["values"]?[0];
            var received = new ReceivedEvent(
                sentEvent["event_id"]?.GetValue<string>() ?? string.Empty,
                message,
                exception == null ? null : $"{exception["type"]}: {exception["value"]}",
                sentEvent["tags"]?.AsObject().ToDictionary(tag => tag.Key, tag => tag.Value?.ToString() ?? string.Empty) ?? [],
                sentEvent["user"]?["id"]?.GetValue<string>(),
                sentEvent["release"]?.GetValue<string>());

            Events.Enqueue(received);
            Console.WriteLine($"project {projectId}, event {received.EventId}: message {received.Message}, exception {received.Exception}, " +
                              $"user {received.UserId}, release {received.Release}, tags {string.Join(", ", received.Tags.Select(tag => $"{tag.Key}={tag.Value}"))}");
        }
    }
}
