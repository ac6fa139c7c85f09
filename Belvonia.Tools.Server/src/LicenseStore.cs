/*
 * Stores and checks one product key per Windows user profile in a local folder, and turns it into
 * the LicenseView that callers read through Current, Refresh or Allows. Activate checks a pasted
 * key with LicenseEngine, fixes its expiry and device in an activation record, and writes the key
 * and the record through WriteSecret. WriteSecret stores each file as a four-byte tag, a format
 * byte and a CurrentUser DPAPI blob. Load runs the same checks again on every refresh: it decrypts
 * the key, re-reads it, reads or builds the activation record, refuses another device or a past
 * expiry, then hands off to Stamp for the clock check. Refresh, Activate and Clear share one lock,
 * and the failure counter and lockout time live only in memory.
 */
namespace Belvonia.Tools.Server;

using System.Globalization;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Belvonia.Tools.Core.License;

// ONE product key, many sub-tools. The key itself validates against
// the keyring no matter which tool you launch with it.
public sealed class LicenseStore
{
    /// <summary>
    /// Upper bound on the trimmed key text, in characters; Load also uses it to size-check the
    /// stored file before decrypting.
    /// </summary>
    private const int MaxKeyLength = 4096;  // far past any V5 token

    /// <summary>
    /// Directory that holds license.key, activation, seen and activations.log; every path in the
    /// class is built from it.
    /// </summary>
    private readonly string folder;
    /// <summary>
    /// Serialises Refresh, Activate and Clear so Current, failures and the files are not updated by
    /// two threads at once.
    /// </summary>
    private readonly object gate = new();

    /// <summary>
    /// Each tag is both the file prefix checked by IsWrapped and the DPAPI entropy, so a blob only
    /// unprotects with the tag of its own file type.
    /// </summary>
    private static readonly byte[] KeyMagic = "B6KY"u8.ToArray();
    private static readonly byte[] SeenMagic = "B6SN"u8.ToArray();
    private static readonly byte[] ActMagic = "B6AC"u8.ToArray();
    /// <summary>
    /// One shared options instance for writing and reading ActivationRecord, so both sides use the
    /// same settings.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
    };

    // Activation record for a key. The term of a Ready key starts at the
    // first activation, not at signing time, and is bound to this device.
    private sealed record ActivationRecord(string Holder, string PlatformId,
        string DeviceName, DateTimeOffset ActivatedAt, DateTimeOffset ExpiresAt,
        int TermDays, bool ReadyKey, string KeyHolder);

    /// <summary>
    /// Consecutive failed key reads; after eight it resets to zero and lockedUntil moves one minute
    /// ahead.
    /// </summary>
    private int failures;
    /// <summary>
    /// Starts at the default (minimum) value, so no lockout applies until eight failures have
    /// happened.
    /// </summary>
    private DateTimeOffset lockedUntil;

    /// <summary>
    /// Compared case-insensitively with the PlatformId saved in the activation record to detect a
    /// key moved to another machine.
    /// </summary>
    public string PlatformId { get; }

    public string DeviceName { get; }

    public LicenseView Current { get; private set; }

    /// <summary>
    /// Default location is LocalApplicationData\Belvonia\Tools under the current user's profile.
    /// </summary>
    public LicenseStore() : this(
        Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "Belvonia", "Tools"))
    {
    }

    /// <summary>
    /// Load runs here without taking the lock, because no other thread can reach the instance
    /// before the constructor returns.
    /// </summary>
    public LicenseStore(string directory)
    {
        folder = directory;
        PlatformId = LicenseEngine.Code(MachineStamp.Read());
        DeviceName = Environment.MachineName;
        Current = Load();
    }

    /// <summary>
    /// Re-reads everything from disk on each call rather than trusting Current, so files changed by
    /// another instance are picked up.
    /// </summary>
    public LicenseView Refresh()
    {
        lock (gate)
        {
            Current = Load();
            return Current;
        }
    }

    // A launch gate: one cheap read, no port, no window.
    // Always reads from disk, so an activation in another window of the
    // same process is seen immediately.
    public bool Allows() => Refresh().Licensed;

    // Paste any issued key from this device.
    public LicenseView Activate(string key, string holderName = null)
    {
        lock (gate)
        {
            // Trimming comes first, so a key of only whitespace counts as empty and is rejected
            // without counting as a failure.
            key = key.Trim();
            if (key.Length == 0 || key.Length > MaxKeyLength)
            {
                return View(null, null, "That key isn't valid.");
            }

            // During a lockout the key is not read at all and the try is not counted, so waiting
            // out the minute always gives eight fresh tries.
            if (DateTimeOffset.UtcNow < lockedUntil)
            {
                return View(null, null, "Too many tries. Wait a minute.");
            }

            // Only a null Claim counts as a failure; an expired result further down does not add
            // to the counter.
            var first = LicenseEngine.Read(key, PlatformId, DateTimeOffset.UtcNow);
            if (first.Claim is null)
            {
                failures++;
                if (failures >= 8)
                {
                    failures = 0;
                    lockedUntil = DateTimeOffset.UtcNow.AddMinutes(1);
                }

                return View(null, null, first.Error);
            }

            // Any successful read clears the streak, so seven bad tries followed by a good one
            // start the count again from zero.
            failures = 0;

            var now = DateTimeOffset.UtcNow;
            // An anonymous Ready key may be blank or the unstable USERNAME
            // value. The launcher supplies a real display name instead.
            var holder = string.IsNullOrWhiteSpace(holderName)
                ? first.Claim.Holder
                : holderName!.Trim();
            // Display names are capped at 64 characters; a 70-character name keeps only its first
            // 64.
            if (holder.Length > 64)
            {
                holder = holder[..64];
            }

            // Checked after truncation, so a blank claim holder with no supplied name ends up as
            // "Customer".
            if (string.IsNullOrWhiteSpace(holder))
            {
                holder = "Customer";
            }
            var term = first.Claim.TermDays;
            // A Ready key's term starts now: a 30-day Ready key activated today expires 30 days
            // from now, whenever it was signed. Other keys keep the fixed expiry from the claim.
            var expiry = first.Claim.Ready ? now.AddDays(term) : first.Claim.Expires;
            if (expiry <= now)
            {
                return View(null, null, "This key has expired.");
            }

            // KeyHolder keeps the name signed into the key, while Holder is the display name
            // chosen above.
            var record = new ActivationRecord(
                holder,
                PlatformId,
                DeviceName,
                now,
                expiry,
                term,
                first.Claim.Ready,
                first.Claim.Holder);

            // The folder is created and its access rules tightened before any secret is written
            // into it.
            Directory.CreateDirectory(folder);
            Tighten(folder);

            // The key is written before the activation record; Load builds a record on its own if
            // only the key exists.
            WriteSecret(Path.Combine(folder, "license.key"), KeyMagic, Encoding.UTF8.GetBytes(key));
            WriteActivation(record);
            AppendActivationLog(record);

            // Passing through Stamp records the current time as the latest seen, so a later clock
            // rollback is caught against it.
            Current = Stamp(first.Claim, record);
            return Current;
        }
    }

    // Each machine's records stay where it signed; this is the
    // developer's own running tally of who is on V5.
    private void AppendActivationLog(ActivationRecord record)
    {
        // Any failure while logging is swallowed, so an activation that has already been saved
        // still returns success.
        try
        {
            // ActivatedAt comes from UtcNow, so its offset is zero and the Z suffix holds; fields
            // are tab-separated key=value pairs ending in CRLF.
            var line = $"{record.ActivatedAt:yyyy-MM-dd HH:mm:ss}Z\tholder={record.Holder}\tdevice={record.DeviceName}\tplatform={record.PlatformId}\texpires={record.ExpiresAt:yyyy-MM-dd}\tterm={record.TermDays}d\r\n";

            // The local log is appended to and never removed, and Clear leaves it in place.
            File.AppendAllText(Path.Combine(folder, "activations.log"), line);

            // The developer's own machine: the tally keeps in the repo
            // too, durable with the other signing keys.
            var keysFolder = FindRepoKeysFolder();
            if (keysFolder is not null)
            {
                File.AppendAllText(Path.Combine(keysFolder, "activations.log"), line);
            }
        }
        catch
        {
            // The tally is bookkeeping, never a reason to stop a user.
        }
    }

    private static string FindRepoKeysFolder()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Checks the base directory and up to seven parents, eight directories in all, stopping
        // early at the drive root where Parent is null.
        for (var step = 0; step < 8 && directory is not null; step++, directory = directory.Parent)
        {
            var candidate = Path.Combine(directory.FullName, "keys");
            // A keys folder only counts when it also contains license.private.
            if (Directory.Exists(candidate) &&
                File.Exists(Path.Combine(candidate, "license.private")))
            {
                return candidate;
            }
        }

        return null;
    }

    public LicenseView Clear()
    {
        lock (gate)
        {
            // Only these three files are deleted; activations.log stays, and the failure counter
            // and lockout are not reset.
            foreach (var name in new[] { "license.key", "activation", "seen" })
            {
                var path = Path.Combine(folder, name);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }

            // With no claim, record or error, the view reads as unlicensed with no message.
            Current = View(null, null, null);
            return Current;
        }
    }

    private LicenseView Load()
    {
        var path = Path.Combine(folder, "license.key");
        // A missing key file means never activated, so the view carries no error.
        if (!File.Exists(path))
        {
            return View(null, null, null);
        }

        string key;
        try
        {
            var raw = File.ReadAllBytes(path);
            // Rejects an oversized file before any decryption, with margin above MaxKeyLength for
            // the header and the encrypted form.
            if (raw.Length > MaxKeyLength + 512)
            {
                return View(null, null, "That key isn't valid.");
            }

            if (IsWrapped(raw, KeyMagic))
            {
                key = Encoding.UTF8.GetString(Unwrap(raw, KeyMagic));
            }
            else
            {
                // A file without the tag is read as plain UTF-8 text and, if its length is in
                // range, rewritten in encrypted form so later loads take the wrapped path.
                key = Encoding.UTF8.GetString(raw).Trim();
                if (key.Length > 0 && key.Length <= MaxKeyLength)
                {
                    WriteSecret(path, KeyMagic, Encoding.UTF8.GetBytes(key));
                }
            }
        }
        catch (Exception ex) when (ex is IOException or CryptographicException)
        {
            return View(null, null, "The saved key could not be read.");
        }

        // The key is checked again on every load against this machine's PlatformId and the current
        // time, not only at activation.
        var read = LicenseEngine.Read(key, PlatformId, DateTimeOffset.UtcNow);
        if (read.Claim is null)
        {
            return View(null, null, read.Error);
        }

        // ReadActivation returns null on any read or parse failure, so a damaged record is handled
        // the same as a missing one.
        var activationRecord = ReadActivation();

        if (activationRecord is null)
        {
            // A Ready key without a record starts its term at this load and saves the new record;
            // if that write fails the swallow lets the view still be built.
            if (read.Claim.Ready)
            {
                var now = DateTimeOffset.UtcNow;
                activationRecord = new ActivationRecord(
                    string.IsNullOrWhiteSpace(read.Claim.Holder)
                        ? "Customer"
                        : read.Claim.Holder,
                    PlatformId,
                    DeviceName,
                    now,
                    now.AddDays(read.Claim.TermDays),
                    read.Claim.TermDays,
                    true,
                    read.Claim.Holder);
                try
                {
                    WriteActivation(activationRecord);
                }
                catch
                {
                }
            }
            else
            {
                // For other keys the record is built from the claim's own dates each time and
                // never saved.
                activationRecord = new ActivationRecord(
                    read.Claim.Holder,
                    PlatformId,
                    DeviceName,
                    read.Claim.Issued,
                    read.Claim.Expires,
                    read.Claim.TermDays,
                    false,
                    read.Claim.Holder);
            }
        }

        // A record carried over from another machine fails here even when the key itself reads
        // correctly.
        if (!string.Equals(
                activationRecord.PlatformId,
                PlatformId,
                StringComparison.OrdinalIgnoreCase))
        {
            return View(null, activationRecord, "This key is for another device.");
        }

        // Uses the record's expiry, which for Ready keys is the activation date plus the term, not
        // a date inside the key.
        if (activationRecord.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            return View(null, activationRecord, "This key has expired.");
        }

        return Stamp(read.Claim, activationRecord);
    }

    // Remembers the latest time seen on this device and refuses a clock
    // set back by more than an hour from it.
    private LicenseView Stamp(LicenseClaim claim, ActivationRecord activation)
    {
        // Whole Unix seconds; the tolerances below are in seconds too.
        var currentSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var seenPath = Path.Combine(folder, "seen");
        try
        {
            Directory.CreateDirectory(folder);

            long lastSeen = 0;
            var known = false;
            if (File.Exists(seenPath))
            {
                var seenRaw = File.ReadAllBytes(seenPath);
                // A seen file that is empty or won't parse leaves known false, so it is simply
                // overwritten with the current time.
                known = long.TryParse(
                    (IsWrapped(seenRaw, SeenMagic)
                        ? Encoding.UTF8.GetString(Unwrap(seenRaw, SeenMagic))
                        : Encoding.UTF8.GetString(seenRaw)).Trim(),
                    out lastSeen);
            }

            // Allows up to an hour of backward drift: with lastSeen 10000 and now 6000, 6000 +
            // 3600 = 9600 < 10000, so the view is refused.
            if (known && currentSeconds + 3600L < lastSeen)
            {
                return View(
                    claim,
                    activation,
                    "The clock on this device moved back. Set it and open the program again.");
            }

            // Rewrites only when time has moved more than 30 seconds past the stored value, which
            // avoids a disk write on every Allows call. The stored value never goes backward.
            if (!known || currentSeconds > lastSeen + 30L)
            {
                WriteSecret(
                    seenPath,
                    SeenMagic,
                    Encoding.UTF8.GetBytes(
                        currentSeconds.ToString(CultureInfo.InvariantCulture)));
            }
        }
        catch (Exception ex) when (ex is IOException or
                                  CryptographicException or
                                  UnauthorizedAccessException)
        {
            // The claim and record are passed through, so the view still shows holder and dates,
            // but the error makes it unlicensed.
            return View(claim, activation, "The saved key could not be read.");
        }

        return View(claim, activation, null);
    }

    private void WriteActivation(ActivationRecord record)
    {
        // The record is stored as one-line JSON, encrypted under ActMagic.
        var json = JsonSerializer.Serialize(record, Json);
        WriteSecret(
            Path.Combine(folder, "activation"),
            ActMagic,
            Encoding.UTF8.GetBytes(json));
    }

    private ActivationRecord ReadActivation()
    {
        var path = Path.Combine(folder, "activation");
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var raw = File.ReadAllBytes(path);
            // Untagged content is parsed as plain JSON, the same fallback Load uses for the key
            // file.
            var json = IsWrapped(raw, ActMagic)
                ? Encoding.UTF8.GetString(Unwrap(raw, ActMagic))
                : Encoding.UTF8.GetString(raw);
            return JsonSerializer.Deserialize<ActivationRecord>(json, Json);
        }
        catch
        {
            return null;
        }
    }

    // Stored on the user's own machine, protected to them, so the key
    // survives a restart without sitting in the folder in the clear.
    private static void WriteSecret(string path, byte[] magic, byte[] plain)
    {
        // CurrentUser scope ties the blob to this Windows account, and the tag serves as entropy.
        var sealed_ = ProtectedData.Protect(plain, magic, DataProtectionScope.CurrentUser);
        // Layout is tag bytes, a format byte of 1, then the DPAPI blob; Unwrap skips exactly the
        // tag length plus one.
        var record = new byte[magic.Length + 1 + sealed_.Length];
        magic.CopyTo(record, 0);
        record[magic.Length] = 1;
        sealed_.CopyTo(record, magic.Length + 1);

        File.WriteAllBytes(path, record);

        // Both buffers are zeroed after writing, so callers must pass an array they no longer
        // need, as every caller here does with a fresh GetBytes result.
        CryptographicOperations.ZeroMemory(plain);
        CryptographicOperations.ZeroMemory(sealed_);
    }

    /// <summary>
    /// Needs at least one byte after the tag and format byte; a file of exactly five bytes counts
    /// as unwrapped.
    /// </summary>
    private static bool IsWrapped(byte[] raw, byte[] magic)
        => raw.Length > magic.Length + 1 &&
           raw.AsSpan(0, magic.Length).SequenceEqual(magic);

    private static byte[] Unwrap(byte[] raw, byte[] magic)
        => ProtectedData.Unprotect(raw.AsSpan(magic.Length + 1).ToArray(),
            magic, DataProtectionScope.CurrentUser);

    // Only the person who stored the key can read it back, so a copy of
    // this folder from another account is a copy of nothing.
    private static void Tighten(string folder)
    {
        try
        {
            var user = WindowsIdentity.GetCurrent().User;
            if (user is null)
            {
                return;
            }

            var info = new DirectoryInfo(folder);
            var rules = info.GetAccessControl();
            // Removes inherited entries and keeps none of them, then grants the current user full
            // control inherited by every file and subfolder.
            rules.SetAccessRuleProtection(true, false);
            rules.AddAccessRule(new FileSystemAccessRule(
                user,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
            info.SetAccessControl(rules);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or
                                  System.Security.SecurityException or
                                  IdentityNotMappedException or
                                  PlatformNotSupportedException)
        {
            // The key is still encrypted if the rules cannot tighten.
        }
    }

    private LicenseView View(
        LicenseClaim claim,
        ActivationRecord activation,
        string error)
    {
        // The assembly version is cut to three parts, or "0.0.0" when there is none.
        var version = typeof(LicenseStore).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        var holder = activation?.Holder ?? claim?.Holder;
        var issued = activation?.ActivatedAt ?? claim?.Issued;
        var expires = activation?.ExpiresAt ?? claim?.Expires;

        // Licensed is true only with a claim, a record, no error and a record expiry still ahead;
        // any other mix produces the unlicensed view, with whatever dates are known.
        return claim is { }
               && activation is { }
               && error is null
               && activation.ExpiresAt > DateTimeOffset.UtcNow
            ? new LicenseView(
                PlatformId,
                true,
                string.IsNullOrWhiteSpace(holder) ? null : holder,
                Date(issued),
                Date(expires),
                Days(expires!.Value),
                version,
                null,
                DeviceName,
                Date(activation.ActivatedAt))
            : new LicenseView(
                PlatformId,
                false,
                holder,
                Date(issued),
                Date(expires),
                expires is null ? null : Days(expires.Value),
                version,
                error,
                DeviceName,
                Date(activation?.ActivatedAt));
    }

    /// <summary>
    /// Formats the UTC calendar date and returns null for null.
    /// </summary>
    private static string Date(DateTimeOffset? value)
        => value?.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    // Days until the expiry, rounded up.
    private static int Days(DateTimeOffset expires)
    {
        var remaining = (expires - DateTimeOffset.UtcNow).TotalDays;
        // A past or zero remainder gives 0; 2.1 days left gives 3, and exactly 2.0 gives 2.
        return remaining <= 0 ? 0 : (int)Math.Ceiling(remaining);
    }
}
