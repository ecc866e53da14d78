/*
 * Runs a short-lived HTTP helper on a fixed loopback port that signs browser challenges with the
 * installation key for one web origin. In the default mode only /proof exists; it answers one
 * valid request and then stops the helper. In Open Titles mode, /proof records each signed
 * challenge with a 90-second expiry, and /watch consumes one recorded challenge to sign it
 * together with a launch code, then stops. Both endpoints share the origin and host checks and the
 * challenge table. A 90-second cancellation bounds the whole run.
 */
using System.Security.Cryptography;
using MisaVex.UniversalPlayer.Windows;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MisaVex.UniversalPlayer;

/// <summary>
/// Signs browser challenges for the PHP site from a local-only helper.
/// </summary>
internal static class PhpLocalLaunch
{
    private const string Origin = "https://developer.vendor.example";

    /// <summary>
    /// Open Titles uses WatchPort for the narrower browser-to-native action.
    /// </summary>
    private const int ProofPort = 53177;
    private const int WatchPort = 53178;

    /// <summary>
    /// Accepts exactly 64 lowercase hexadecimal characters. Uppercase digits, null and any other
    /// length are rejected.
    /// </summary>
    private static bool IsCode(string? value) =>
        value is { Length: 64 } && value.All(c =>
            c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    internal static async Task<int> RunAsync(bool openTitles = false)
    {
        // Each mode has its own port. With openTitles true the helper listens on 53178, otherwise
        // on 53177.
        var port = openTitles ? WatchPort : ProofPort;

        // A stalled opener process must not keep the helper alive forever: it
        // releases its fixed local port after a short explicit bound.
        using var expiry = new CancellationTokenSource(TimeSpan.FromSeconds(90));

        // The slim builder with no logging providers keeps the helper small and silent.
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrel(options => {
            options.AddServerHeader = false;
            // Binds only the IPv4 loopback address, so nothing off this machine can connect.
            options.Listen(System.Net.IPAddress.Loopback, port);
            // 512 bytes is enough for a JSON body with two 64-character codes and rejects anything
            // much larger.
            options.Limits.MaxRequestBodySize = 512;
        });
        // Lets the browser's preflight succeed only for this origin, for POST, and for a JSON
        // content-type header.
        builder.Services.AddCors(options => options.AddDefaultPolicy(policy => policy
            .WithOrigins(Origin)
            .WithMethods("POST")
            .WithHeaders("content-type")));
        await using var app = builder.Build();

        app.UseCors();
        // Maps each issued challenge to its expiry time. It is written by /proof and consumed by
        // /watch, and is always accessed under a lock because requests can run concurrently.
        var challenges = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        // Set to 1 atomically by the first accepted /proof request in the default mode.
        var used = 0;

        bool IsTrustedRequest(HttpContext context)
        {
            context.Response.Headers.CacheControl = "no-store";
            // Requires the literal loopback address and port in the Host header, so a request sent
            // under any host name is refused. It also requires the exact Origin header.
            return context.Request.Host.Value == $"127.0.0.1:{port}" &&
                context.Request.Headers.Origin == Origin;
        }

        app.MapPost("/proof", (HttpContext context, Challenge input) =>
        {
            if (!IsTrustedRequest(context))
            {
                return Results.StatusCode(403);
            }

            var challenge = input.ChallengeValue;
            if (!IsCode(challenge))
            {
                return Results.BadRequest();
            }
            // In the default mode, the first valid request wins and later ones get 409. Shutdown
            // is registered even if signing then fails with 503.
            if (!openTitles)
            {
                // The ordinary Proof user click is single-use.
                if (Interlocked.Exchange(ref used, 1) != 0)
                {
                    return Results.Conflict();
                }
                // Stopping after the response completes lets the client receive its JSON before
                // the helper exits.
                context.Response.OnCompleted(() =>
                {
                    app.Lifetime.StopApplication();
                    return Task.CompletedTask;
                });
            }

            try
            {
                var key = WindowsInstallation.PublicKey();
                var signature = WindowsInstallation.SignPhpBrowserChallenge(
                    challenge);

                if (openTitles)
                {
                    // A leaked Web Challenge is useful only until expiry.
                    var now = DateTimeOffset.UtcNow;
                    lock (challenges)
                    {
                        // Purges entries whose expiry has passed before counting, so stale
                        // challenges don't use up the 32-entry cap.
                        foreach (var expired in challenges
                            .Where(item => item.Value <= now)
                            .Select(item => item.Key).ToArray())
                        {
                            challenges.Remove(expired);
                        }
                        if (challenges.Count >= 32)
                        {
                            return Results.StatusCode(429);
                        }
                        // Repeating a challenge overwrites its entry and refreshes its expiry
                        // without adding a second entry.
                        challenges[challenge] = now.AddSeconds(90);
                    }
                    // Pushes shutdown to 90 seconds after this request, so a recorded challenge
                    // can still be redeemed. For example, a proof at second 80 moves the end to
                    // second 170.
                    expiry.CancelAfter(TimeSpan.FromSeconds(90));
                }
                return Results.Json(new { publicKey = key, signature });
            }
            catch (CryptographicException)
            {
                return Results.StatusCode(503);
            }
        });

        if (openTitles)
        {
            app.MapPost("/watch", (HttpContext context, Watch input) =>
            {
                context.Response.Headers.CacheControl = "no-store";
                if (context.Request.Host.Value != $"127.0.0.1:{port}" ||
                    context.Request.Headers.Origin != Origin)
                {
                    return Results.StatusCode(403);
                }
                if (!IsCode(input.ChallengeValue) || !IsCode(input.LaunchCode))
                {
                    return Results.BadRequest();
                }
                bool accepted;
                lock (challenges)
                {
                    // Remove makes each recorded challenge redeemable once. A second /watch with
                    // the same value gets 409.
                    accepted = challenges.Remove(input.ChallengeValue);
                }
                if (!accepted)
                {
                    return Results.Conflict();
                }
                // Registered before signing, so the helper stops after this response even when
                // signing fails.
                context.Response.OnCompleted(() =>
                {
                    app.Lifetime.StopApplication();
                    return Task.CompletedTask;
                });
                try
                {
                    return Results.Json(new {
                        publicKey = WindowsInstallation.PublicKey(),
                        signature = WindowsInstallation.SignPhpWatchChallenge(
                            input.ChallengeValue, input.LaunchCode)
                    });
                }
                catch (CryptographicException)
                {
                    return Results.StatusCode(503);
                }
            });
        }

        try
        {
            // Cancellation from expiry counts as a normal finish and returns 0. An IOException,
            // such as a failure to bind the fixed port, returns 1.
            await app.StartAsync(expiry.Token);
            await app.WaitForShutdownAsync(expiry.Token);
            return 0;
        }
        catch (OperationCanceledException) when (expiry.IsCancellationRequested)
        {
            return 0;
        }
        catch (IOException)
        {
            return 1;
        }
    }

    /// <summary>
    /// JSON body shapes bound by the minimal API, for example {"challengeValue": "..."} and, for
    /// /watch, "launchCode" as well.
    /// </summary>
    private sealed record Challenge(string ChallengeValue);
    private sealed record Watch(string ChallengeValue, string LaunchCode);
}
