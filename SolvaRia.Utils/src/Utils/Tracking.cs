/*
 * Reports errors, events and metrics to a hosted error-tracking service through Sentry, after a
 * one-time setup from a TrackingContext. InitTracking builds the connection string and tags the
 * shared global scope with a hashed user id, the session, the UI language, a terminal-server flag
 * and the CPU type. It then passes the context to the NLog setup and sets the flag that every
 * Track method checks. Before that flag is set, every call returns an empty string and sends
 * nothing.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Sentry;
using Sentry.Extensibility;
using Sentry.Protocol;

namespace SolvaRia.Utils.Utils;

public static class Tracking
{
    private static string?       _anonymousUserId;
    /// <summary>
    /// Set only after the SDK, the scope and NLog have all been configured without throwing. Until
    /// then, every Track method is a no-op.
    /// </summary>
    private static bool          _isInitialized;

    public static string AnonymizedUserId
    {
        get
        {
            // The value is computed on the first read and cached for the rest of the process.
            _anonymousUserId ??= CalculateAnonymizedUserId(Environment.UserName, Environment.MachineName, Environment.UserDomainName);

            return _anonymousUserId;
        }
    }

    /// <summary>
    /// This is a new GUID per process, so all events from one run share the same SessionId tag.
    /// </summary>
    private static readonly string SessionId        = Guid.NewGuid().ToString();
    private static readonly string WindowsUiCulture = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;

    public static void InitTracking(TrackingContext trackingContext)
    {
        try
        {
            SentrySdk.Init(config =>
            {
                // The API key forms the user part of the address, the host name forms the host,
                // and the project id forms the path.
                config.Dsn = $"https://{trackingContext.ApiKey}@{trackingContext.TrackingHostDnsName}/{trackingContext.ProjectId}";
                config.Debug = trackingContext.Debug;
                config.TracesSampleRate = 1.0;
                config.Release = trackingContext.AppVersion;
                // Global mode shares one scope across threads, so the tags set below apply to
                // every later event.
                config.IsGlobalModeEnabled = true;
                config.StackTraceMode = StackTraceMode.Enhanced;
                config.AttachStacktrace = false;
                config.AutoSessionTracking = true;
                
                // Automatic capture of these two crash sources is turned off. Such exceptions are
                // reported as unhandled only when passed to TrackError with markAsUnhandled set.
                config.DisableUnobservedTaskExceptionCapture();
                config.DisableAppDomainUnhandledExceptionCapture();
            });

            SentrySdk.ConfigureScope(scope =>
            {
                scope.User = new SentryUser { Id = AnonymizedUserId };
                scope.SetTag("SessionId", SessionId);
                scope.SetTag("LanguageCodeWindows", WindowsUiCulture);
                scope.SetTag("TerminalServer", RdpUtils.IsRunningOnTerminalServer().ToString());
                scope.SetTag("CPU", NativeImports.IsArm64() ? "ARM64" : "x64");

                scope.Contexts.Runtime.Name = ".NET";
                scope.Contexts.Runtime.Version = Environment.Version.ToString();
            });

            NLogConfigurator.SetTrackingContext(trackingContext);

            _isInitialized = true;
        }
        catch (Exception)
        {
            // ignored
        }
    }

    public static string TrackError(Exception exception, string key, object? value, bool markAsUnhandled = false)
    {
        if (!_isInitialized)
            return string.Empty;

        // An empty key or a null value falls back to the overload without a tag.
        if (string.IsNullOrEmpty(key) || value is null)
            return TrackError(exception, markAsUnhandled);

        return SentrySdk.CaptureException(exception, scope =>
        {
            scope.SetTag(key, value?.ToString() ?? "N/A");

            if (markAsUnhandled)
                scope.AddEventProcessor(new UnhandledExceptionProcessor());
        }).ToString();
    }

    public static string TrackError(Exception exception, bool markAsUnhandled = false)
    {
        if (!_isInitialized)
            return string.Empty;

        return SentrySdk.CaptureException(exception, scope =>
        {
            if (markAsUnhandled)
                scope.AddEventProcessor(new UnhandledExceptionProcessor());
        }).ToString();
    }

    /// <summary>
    /// For example, TrackMetrics("Export", 3) sends a message named "Metrics" with the tag
    /// Export=3.
    /// </summary>
    public static string TrackMetrics(string metricName, object? metricValue = null)
    {
        return TrackEvent("Metrics", metricName, metricValue);
    }

    public static string TrackEvent(string eventName, string tagName, object? tagValue = null)
    {
        if (!_isInitialized)
            return string.Empty;

        return SentrySdk.CaptureMessage(eventName, scope =>
        {
            // This clears the scope used for this one message, so the user, session and other tags
            // from InitTracking are not attached. Only the single tag below is sent.
            scope.Clear();
            scope.SetTag(tagName, tagValue?.ToString() ?? "N/A");
        }).ToString();
    }

    public static string TrackEvent(string eventName)
    {
        if (!_isInitialized)
            return string.Empty;

        return SentrySdk.CaptureMessage(eventName, scope => { scope.Clear(); }).ToString();
    }

    public static string CalculateAnonymizedUserId(string userName, string machineName, string domainName)
    {
        string combinedValue = $"{userName}@{machineName}.{domainName}";

        return combinedValue.GetSha512HashStringLower();
    }

    /// <summary>
    /// Marks the first exception of an event as not handled, so the service counts it as a crash.
    /// Events without exceptions pass through unchanged.
    /// </summary>
    private class UnhandledExceptionProcessor : ISentryEventProcessor
    {
        public SentryEvent Process(SentryEvent @event)
        {
            SentryException? sentryException = @event.SentryExceptions?.FirstOrDefault();

            if (sentryException is not null)
                sentryException.Mechanism = new Mechanism
                                            {
                                                Handled = false,
                                                Type = "AppDomain.UnhandledException",
                                            };

            return @event;
        }
    }
}

/// <summary>
/// The four required values build the connection address. The whole object is also handed to the
/// NLog setup.
/// </summary>
public class TrackingContext
{
    public required string TrackingHostDnsName { get; init; }
    public required string ApiKey { get; init; }
    public required string AppVersion { get; init; }
    public required string ProjectId { get; init; }
    public bool Debug { get; init; }
    public bool IntegrateNLog { get; init; }
    public int MinimumBreadcrumbLevel { get; init; }
    public int MinimumEventLevel { get; init; }
    public bool IncludeEventDataOnBreadcrumbs { get; init; }
    public bool IncludeEventPropertiesAsTags { get; init; }
}
