/*
 * Keeps a per-user license record, encrypted with DPAPI in license.dat under the given root,
 * holding the user ID, consumed IDs, launch count, last seen day and expiry. The constructor loads
 * the record or creates one, counts the launch and saves it. Activate and Remove change a working
 * copy of the state and roll back if saving fails. Output is allowed while registered, or while
 * unlicensed within five launches, and only if the UTC date is not earlier than the last recorded
 * day.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LANRERIA.WorkersComp;

internal sealed class LicenseState
{
    private sealed class State
    {
        public string UserId { get; set; } = "";
        public List<string> UsedIds { get; set; } = new();
        public int Launches { get; set; }
        public string LastDay { get; set; } = "";
        public int Months { get; set; }
        public string Token { get; set; } = "";
        public string ExpiresAt { get; set; } = "";
    }

    private readonly string path;
    private State state;
    /// <summary>
    /// The same entropy must be used to protect and to unprotect the file, so changing it makes
    /// existing files unreadable.
    /// </summary>
    private readonly byte[] entropy = Encoding.UTF8.GetBytes("LANRERIA.WorkersComp.License.v1");
    public LicenseState(string root)
    {
        path = Path.Combine(root, "license.dat");
        state = File.Exists(path)
            ? JsonSerializer.Deserialize<State>(ProtectedData.Unprotect(File.ReadAllBytes(path), entropy, DataProtectionScope.CurrentUser)) ?? throw new InvalidDataException("Invalid license record.")
            : new State { UserId = CmsRegistration.NewId() };
        if (state.Launches < 0 || !CmsRegistration.Digits(state.UserId, 6)) throw new InvalidDataException("Invalid license record.");
        state.UsedIds ??= new();
        // Capped at 6, so the counter stays bounded and any value above 5 ends the evaluation.
        state.Launches = Math.Min(6, state.Launches + 1);
        Touch();
    }

    private static string Day() => DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Ordinal comparison works because yyyy-MM-dd strings sort in date order, and an empty LastDay
    /// always passes.
    /// </summary>
    private bool ClockOk => string.CompareOrdinal(Day(), state.LastDay) >= 0;
    private void Touch()
    {
        // LastDay only moves forward, so a clock set back stays flagged until the date passes
        // LastDay again.
        if (ClockOk) state.LastDay = Day();
        // Writing to a temp file and then replacing the record means a failed write leaves the
        // previous file intact.
        var tempPath = path + ".tmp";
        File.WriteAllBytes(tempPath, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(state), entropy, DataProtectionScope.CurrentUser));
        File.Move(tempPath, path, overwrite: true);
    }

    /// <summary>
    /// Null when Months is outside 1–12 or ExpiresAt does not parse as a round-trip date.
    /// </summary>
    private DateTimeOffset? Expiry =>
        state.Months is >= 1 and <= 12 && DateTimeOffset.TryParseExact(
            state.ExpiresAt, "O", CultureInfo.InvariantCulture, DateTimeStyles.None, out var result)
            ? result : null;
    private bool HasLicense => !string.IsNullOrEmpty(state.ExpiresAt) || !string.IsNullOrEmpty(state.Token);
    public bool Registered => ClockOk && Expiry is { } date && DateTimeOffset.UtcNow < date;
    public bool CanOutput => ClockOk && (Registered || (!HasLicense && state.Launches <= 5));
    public object Info() => new
    {
        userId = state.UserId,
        registered = Registered,
        canOutput = CanOutput,
        remaining = HasLicense ? 0 : Math.Max(0, 5 - state.Launches),
        expires = Expiry?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
        configured = true, hasLicense = HasLicense, clockOk = ClockOk
    };
    private State Copy() => JsonSerializer.Deserialize<State>(JsonSerializer.SerializeToUtf8Bytes(state))!;
    public object Activate(string code)
    {
        if (!ClockOk) throw new InvalidOperationException("Correct the system date before registering.");
        var months = CmsRegistration.Validate(state.UserId, code);
        if (months == 0) throw new InvalidOperationException("Passcode does not match your current User ID. Check your registration or renewal code.");
        var now = DateTimeOffset.UtcNow;
        // A renewal made before expiry extends the current expiry date, and otherwise the new term
        // runs from now.
        var baseDate = Expiry is { } current && current > now ? current : now;
        var original = Copy();
        // The current ID is recorded as used and replaced with a fresh unused one, so a code
        // accepted once no longer matches the new ID.
        var used = new HashSet<string>(state.UsedIds, StringComparer.Ordinal) { state.UserId };
        // Without this check, the loop below would never end once every possible ID had been used.
        if (used.Count >= 61 * 61 * 25) throw new InvalidOperationException("Contact LANRERIA Corporation for registration assistance.");
        string next; do next = CmsRegistration.NewId(); while (used.Contains(next));
        state.UsedIds = used.ToList();
        state.UserId = next;
        state.Months = months;
        state.ExpiresAt = baseDate.AddMonths(months).ToString("O", CultureInfo.InvariantCulture);
        state.Token = "";
        // Setting launches to 6 closes the evaluation, so losing the license does not bring the
        // trial back.
        state.Launches = 6;
        try { Touch(); }
        catch { state = original; throw; }
        return Info();
    }
    public object Remove()
    {
        if (!HasLicense) return Info();
        var original = Copy();
        state.Token = "";
        state.ExpiresAt = "";
        state.Months = 0;
        state.Launches = 6;
        try { Touch(); }
        catch { state = original; throw; }
        return Info();
    }
    public void DemandOutput()
    {
        if (!CanOutput) throw new InvalidOperationException("Evaluation or registration expired. Existing records and backups remain accessible. Register to generate reports.");
        // Saves only on the first output of a new day, to move LastDay forward.
        if (state.LastDay != Day()) Touch();
    }
}
