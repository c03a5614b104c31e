using System.Diagnostics;
using System.Runtime.CompilerServices;
using NLog;
using NLog.Config;

namespace SolvaRia.Utils.Utils;

public static class NLogConfigurator
{
    /// <summary>
    /// Returns the logger named after the calling class, also from a static field initialiser.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Logger GetLogger4CurrentClass()
    {
        var callingClass = new StackFrame(1, false).GetMethod()?.DeclaringType;

        return LogManager.GetLogger(callingClass?.FullName ?? nameof(NLogConfigurator));
    }

    /// <summary>
    /// With IntegrateNLog set, NLog entries are forwarded to the error tracking that InitTracking
    /// has set up, without initialising the SDK a second time. The levels are NLog level ordinals.
    /// </summary>
    public static void SetTrackingContext(TrackingContext trackingContext)
    {
        if (!trackingContext.IntegrateNLog)
        {
            return;
        }

        var configuration = LogManager.Configuration ?? new LoggingConfiguration();

        configuration.AddSentry(options =>
        {
            options.InitializeSdk = false;
            options.MinimumBreadcrumbLevel = LogLevel.FromOrdinal(trackingContext.MinimumBreadcrumbLevel);
            options.MinimumEventLevel = LogLevel.FromOrdinal(trackingContext.MinimumEventLevel);
            options.IncludeEventDataOnBreadcrumbs = trackingContext.IncludeEventDataOnBreadcrumbs;
            options.IncludeEventPropertiesAsTags = trackingContext.IncludeEventPropertiesAsTags;
        });

        LogManager.Configuration = configuration;
    }
}
