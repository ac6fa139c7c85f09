/*
 * Wraps a Velopack update manager to report, check, offer and install releases from a configured
 * feed. Peek validates the feed and reads install state, and CheckAsync builds on Peek to ask for
 * a newer release. OfferAsync and InstallAsync build on CheckAsync to download and apply it.
 * Results travel as Status records whose State is no-feed, dev, error, ready, latest, available or
 * restarting.
 */
using Microsoft.Extensions.Configuration;
using Velopack;

namespace Belvonia.Tools.Server.Desktop;

/// <summary>
/// Check-and-install against a Velopack release feed.
/// </summary>
public static class UpdateCheck
{
	/// <summary>Is the feed a source the app may open: absolute https, or a local folder?</summary>
	public static bool FeedAllowed(string? feed)
	{
		if (string.IsNullOrWhiteSpace(feed))
			return false;
		return Uri.TryCreate(feed, UriKind.Absolute, out Uri? uri) && uri.IsAbsoluteUri && !uri.IsFile ? uri.Scheme == Uri.UriSchemeHttps : Directory.Exists(feed);
	}

	public static string? FeedFromConfig(IConfiguration config)
	{
		if (!string.IsNullOrWhiteSpace(config["Updates:Feed"]))
			return config["Updates:Feed"]!.Trim();
		return null;
	}

	private static string AppVersion() => (typeof(UpdateCheck).Assembly.GetName().Version?.ToString(3)) ?? "0.0.0";

	private static string ReleaseVersion(Velopack.UpdateInfo update) => update.TargetFullRelease.Version.ToString();

	/// <summary>What the app's own version is, plus whether a feed may be consulted at all.</summary>
	public static Status Peek(string? feed)
	{
		string current = AppVersion();
		if (string.IsNullOrWhiteSpace(feed) || !FeedAllowed(feed))
			return new Status(false, current, null, "no-feed", null);
		try
		{
			var manager = new UpdateManager(feed);
			// Only an installed app reports ready, and a run outside a Velopack install reports
			// dev.
			return manager.IsInstalled ? new Status(true, manager.CurrentVersion?.ToString() ?? current, null, "ready", null) : new Status(false, current, null, "dev", null);
		}
		catch (Exception exception)
		{
			return new Status(false, current, null, "error", exception.Message);
		}
	}

	/// <summary>Ask the feed for the newest release.</summary>
	public static async Task<Status> CheckAsync(string? feed)
	{
		Status status = Peek(feed);
		// Only ready continues, so feed is known to be non-null below.
		if (status.State is "no-feed" or "dev" or "error")
			return status;
		try
		{
			var manager = new UpdateManager(feed!);
			Velopack.UpdateInfo? update = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
			return update is null ? status with { State = "latest", Available = null } : status with { State = "available", Available = ReleaseVersion(update) };
		}
		catch (Exception exception)
		{
			return status with { State = "error", Error = exception.Message };
		}
	}

#if WINDOWS
	/// <summary>Check at launch, and if a newer release exists, offer to install it.</summary>
	public static async Task OfferAsync(Form owner, string feed)
	{
		Status status = await CheckAsync(feed).ConfigureAwait(false);
		if (status.State != "available" || status.Available is null)
			return;
		// Any failure from here on ends the offer without a message.
		try
		{
			var manager = new UpdateManager(feed);
			Velopack.UpdateInfo? update = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
			if (update is null)
				return;
			await manager.DownloadUpdatesAsync(update).ConfigureAwait(false);
			// After ConfigureAwait(false) this code is off the UI thread, so the prompt goes back
			// through BeginInvoke.
			_ = owner.BeginInvoke(() =>
			{
				if (MessageBox.Show(
					owner,
					"Belvonia Tools " + status.Available + " is ready. Restart to install it.",
					owner.Text,
					MessageBoxButtons.YesNo,
					MessageBoxIcon.Information)
					== DialogResult.Yes)
					manager.ApplyUpdatesAndRestart(update);
			});
		}
		catch
		{
		}
	}
#endif

	/// <summary>Download the newest release and restart into it. No confirmation prompt.</summary>
	public static async Task<Status> InstallAsync(string? feed)
	{
		Status status = await CheckAsync(feed).ConfigureAwait(false);
		if (status.State != "available")
			return status;
		try
		{
			var manager = new UpdateManager(feed!);
			Velopack.UpdateInfo? update = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
			if (update is null)
				return status with { State = "latest", Available = null };
			await manager.DownloadUpdatesAsync(update).ConfigureAwait(false);
			// The restarting state is returned only if this call comes back to the caller.
			manager.ApplyUpdatesAndRestart(update);
			return status with { State = "restarting" };
		}
		catch (Exception exception)
		{
			return status with { State = "error", Error = exception.Message };
		}
	}

	/// <summary>
	/// Later states are derived with with-expressions, keeping Installed and Current.
	/// </summary>
	public sealed record Status(bool Installed, string Current, string? Available, string State, string? Error);
}
