/*
 * Hosts a local web page in a locked-down WebView2 and serves its requests for record storage,
 * licensing, form PDFs, printing, claim import and export, and backups. Records are JSON text that
 * is checked for shape, encrypted with DPAPI for the current Windows user, and written atomically,
 * with a previous copy and up to seven daily snapshots for recovery. The page sends one JSON
 * request at a time, each with an id, and gets one reply with that id; a busy flag rejects
 * overlapping requests. A diagnostics mode runs the same storage, backup, workbook and licensing
 * logic against a throwaway folder, writes PASS or FAIL files and sets the exit code.
 */
using System.Drawing;
using System.Text;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace LANRERIA.WorkersComp;
/// <summary>
/// The constructor argument chooses the mode: null gives the normal application, a folder path
/// gives the self-test run that reports into that folder.
/// </summary>
internal sealed class MainWindow : Form
{
 /// <summary>
 /// root is per-user local application data in normal mode and a fresh temporary folder in
 /// diagnostics, so tests never touch real records.
 /// </summary>
 private readonly WebView2 view = new() { Dock = DockStyle.Fill }; private readonly string root;
     private readonly string? diagnosticsDirectory;
     /// <summary>
     /// The 120,000 ms (two minute) watchdog is only started and wired in diagnostics mode;
     /// diagnosticsFinished makes sure a result is recorded only once.
     /// </summary>
     private readonly System.Windows.Forms.Timer watchdog = new() { Interval = 120_000 }; private bool diagnosticsFinished;
 /// <summary>
 /// Whitelist of form names; it limits which template file can be read, which form name a saved PDF
 /// may carry, and which diagnostic PDFs are expected.
 /// </summary>
 private static readonly string[] FormNames = ["PR-2", "PR-3", "PR-4", "5021", "RFA", "10133.36"];
 /// <summary>
 /// The page can only ask for one of these keys, never pass its own address, so the "official"
 /// action opens only these fixed pages.
 /// </summary>
 private static readonly Dictionary<string, string> Links = new() { ["10133.36"] = "https://www.dir.ca.gov/dwc/forms/SJDB/10133.36.pdf", ["rfa2026"] = "https://www.dir.ca.gov/DIRNews/2026/2026-42.html", ["PR-2"] = "https://www.dir.ca.gov/dwc/PR-2.pdf", ["PR-3"] = "https://www.dir.ca.gov/dwc/PR-3.pdf", ["PR-4"] = "https://www.dir.ca.gov/dwc/PR-4.pdf", ["5021"] = "https://www.dir.ca.gov/dwc/forms/5021.pdf", ["RFA"] = "https://www.dir.ca.gov/dwc/DWCPropRegs/IMR/IMR_FormRFAClean.pdf", ["rules"] = "https://www.dir.ca.gov/t8/9785.html", ["fees"] = "https://www.dir.ca.gov/dwc/OMFS9904.htm", ["import"] = "https://help.vendor.example/support/import/", ["forms"] = "https://www.dir.ca.gov/dwc/forms.html" };
 /// <summary>
 /// busy serializes page requests; ready becomes true only after a successful load; closing lets
 /// the second Close call through; closePending blocks a second close attempt while one is waiting
 /// on the page.
 /// </summary>
 private const string Origin = "https://studio.local/"; private bool busy, ready, closing, closePending;
     /// <summary>
     /// Extra DPAPI entropy: records decrypt only under the same Windows user with exactly these
     /// bytes, so changing them makes existing files unreadable. license stays unset in diagnostics
     /// mode.
     /// </summary>
     private readonly byte[] entropy = Encoding.UTF8.GetBytes("LANRERIA.CAWorkersCompStudio.v1"); private LicenseState license = null!; private bool backupWarning;
 private string Db => Path.Combine(root, "records.dat");
  public MainWindow(string? diagnosticsDirectory = null)
  {
      this.diagnosticsDirectory = diagnosticsDirectory;
      // A new GUID per run gives every self-test an empty folder, which OnFormClosed deletes
      // afterward.
      root = diagnosticsDirectory is null
          ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANRERIA", "CAWorkersCompStudio")
          : Path.Combine(Path.GetTempPath(), "LANRERIA-WC-test-" + Guid.NewGuid().ToString("N")); if (diagnosticsDirectory is not null) watchdog.Tick += (_, _) => FinishDiagnostics(false, "WebView2 acceptance test timed out.");
      Text = diagnosticsDirectory is null ? "California Workers' Compensation Medical Forms | LANRERIA Corporation" : "Workers Comp — synthetic acceptance test"; Width = 1350; Height = 900; MinimumSize = new Size(960, 680);
      StartPosition = FormStartPosition.CenterScreen; Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application; Controls.Add(view);
      // Startup runs once the window is shown; OnClosing intercepts every close request.
      Shown += async (_, _) => await Init(); FormClosing += OnClosing;
  }
  /// <summary>
  /// Closing saves first: the close is cancelled, the page is asked for a final snapshot, the
  /// snapshot is saved, and only then is closing set and Close called again, which passes straight
  /// through.
  /// </summary>
  private async void OnClosing(object? s, FormClosingEventArgs e)
  {
      // In diagnostics the window stays open until FinishDiagnostics has written a result; that
      // method sets the flag and closes again.
      if (diagnosticsDirectory is not null) { if (!diagnosticsFinished) { e.Cancel = true; BeginInvoke(() => FinishDiagnostics(false, "Acceptance test closed before completion.")); } return; }
      // Before the page has loaded records (ready false) the window closes without asking for a
      // snapshot, so nothing is saved over existing data.
      if (closing || !ready) return;
      e.Cancel = true; if (closePending) return; if (busy) { MessageBox.Show("Finish the current operation first."); return; } closePending = true;
      try
      {
          // The page returns the records as JSON, or the literal text null when it cannot give a
          // snapshot yet.
          var result = await view.CoreWebView2.ExecuteScriptAsync("window.snapshotForClose()");
          if (result == "null") { MessageBox.Show("A save or preview is still running. Finish it, then close again."); return; }
          // If Save throws (bad shape, unreadable primary, disk error) the catch below keeps the
          // window open so no edits are lost silently.
          Save(result); closing = true; Close();
      }
      catch { MessageBox.Show("Could not confirm save. Keep the program open and retry."); }
      finally { closePending = false; }
  }
  /// <summary>
  /// Native checks run before the browser starts; any exception they throw reaches the catch and
  /// becomes a FAIL result.
  /// </summary>
  private async Task Init()
  {
      try
      {
          Directory.CreateDirectory(root); if (diagnosticsDirectory is not null) { Directory.CreateDirectory(diagnosticsDirectory); RunNativeChecks(); watchdog.Start(); } else license = new(root);
          // The browser profile lives under root, so in diagnostics it is removed with the
          // temporary folder.
          var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(root, "Browser"));
          await view.EnsureCoreWebView2Async(env); var c = view.CoreWebView2;
          c.Settings.AreDevToolsEnabled = false; c.Settings.AreDefaultContextMenusEnabled = false; c.Settings.IsStatusBarEnabled = false; c.Settings.AreHostObjectsAllowed = false; c.Settings.IsWebMessageEnabled = true;
          // Serves the installed www folder under the virtual host; Deny keeps those files from
          // being read by pages of any other origin.
          c.SetVirtualHostNameToFolderMapping("studio.local", Path.Combine(AppContext.BaseDirectory, "www"), CoreWebView2HostResourceAccessKind.Deny);
          // Navigation is allowed only to addresses that start with the virtual origin, compared
          // ordinally.
          c.NavigationStarting += (_, e) => { if (!e.Uri.StartsWith(Origin, StringComparison.Ordinal)) e.Cancel = true; };
          c.NewWindowRequested += (_, e) => e.Handled = true;
          c.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
          c.DownloadStarting += (_, e) => e.Cancel = true;
          // With the "*" filter below, every request reaches this handler, and anything outside
          // the origin gets an empty 403.
          c.WebResourceRequested += (_, e) =>
          { if (!e.Request.Uri.StartsWith(Origin, StringComparison.Ordinal)) e.Response = env.CreateWebResourceResponse(null, 403, "Blocked", ""); };
          c.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
          // Each mode gets its own message handler and page, and each handler checks the message
          // source against that page.
          if (diagnosticsDirectory is not null) { c.WebMessageReceived += DiagnosticsMessage; c.Navigate(Origin + "diagnostics.html"); }
          else { c.WebMessageReceived += Message; c.Navigate(Origin + "index.html"); }
      }
      catch (Exception ex)
      { if (diagnosticsDirectory is not null) FinishDiagnostics(false, ex.GetType().Name + ": " + ex.Message); else { MessageBox.Show("Unable to start Workers Comp. Check the installed files, Windows account access and WebView2 Evergreen Runtime.\n" + ex.Message, "Startup error"); Close(); } }
  }
  /// <summary>
  /// Encrypt and Decrypt use CurrentUser scope: another Windows account or machine cannot decrypt,
  /// and Unprotect throws CryptographicException.
  /// </summary>
  private byte[] Encrypt(string s) => ProtectedData.Protect(Encoding.UTF8.GetBytes(s), entropy, DataProtectionScope.CurrentUser);
  private string Decrypt(byte[] b) => Encoding.UTF8.GetString(ProtectedData.Unprotect(b, entropy, DataProtectionScope.CurrentUser));
  /// <summary>
  /// Minimal shape check: version must be the number 1, claims and reports arrays, practice an
  /// object. A missing property throws KeyNotFoundException, a non-number version throws from
  /// GetInt32, and {"version":2,...} throws InvalidDataException.
  /// </summary>
  private static void Check(string s)
  {
      using var j = JsonDocument.Parse(s);
      var r = j.RootElement;
      if (r.GetProperty("version").GetInt32() != 1 || r.GetProperty("claims").ValueKind != JsonValueKind.Array ||
          r.GetProperty("reports").ValueKind != JsonValueKind.Array || r.GetProperty("practice").ValueKind != JsonValueKind.Object) throw new InvalidDataException("Invalid record format.");
  }
    private string BackupDir => Path.Combine(root, "Recovery");
  /// <summary>
  /// The length is checked before reading, so a file over 50,000,000 bytes is never loaded into
  /// memory.
  /// </summary>
  private static byte[] ReadBounded(string path) { if (new FileInfo(path).Length > PortableBackup.MaxFile) throw new IOException("Record or backup exceeds 50 MB."); return File.ReadAllBytes(path); }
  /// <summary>
  /// Decrypts then validates; it throws for another user's file, damaged bytes or a wrong shape,
  /// and callers rely on that to refuse bad data.
  /// </summary>
  private string ReadRecords(string path) { var j = Decrypt(ReadBounded(path)); Check(j); return j; }
  /// <summary>
  /// Writes to a uniquely named temporary file next to the target, then swaps it in. With previous
  /// given, File.Replace keeps the old content under that name; without a target, the file is just
  /// moved. The finally removes a leftover temporary file and ignores cleanup errors so the real
  /// exception surfaces.
  /// </summary>
  private static void AtomicWrite(string path, byte[] bytes, string? previous = null)
  {
      var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
      try
      {
          // CreateNew fails rather than reuse an existing name, and Flush(true) pushes the bytes
          // to disk before the swap.
          using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes); stream.Flush(true); }
          // File.Replace with previous null drops the old content.
          if (File.Exists(path)) File.Replace(temporary, path, previous); else File.Move(temporary, path);
      }
      finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
  }
  /// <summary>
  /// One snapshot per calendar day; a later save on the same day overwrites that day's file. ISO
  /// names sort ordinally in date order, so skipping the newest 7 leaves the oldest for deletion:
  /// with 10 files, the 3 oldest go.
  /// </summary>
  private void DailySnapshot(string json, DateTime day)
  {
      Directory.CreateDirectory(BackupDir);
      AtomicWrite(Path.Combine(BackupDir, day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + ".dat"), Encrypt(json));
      foreach (var old in Directory.GetFiles(BackupDir, "????-??-??.dat").OrderByDescending(f => Path.GetFileName(f), StringComparer.Ordinal).Skip(7)) File.Delete(old);
  }
  private void Save(string s)
  {
      // The shape is checked before encrypting, and the 50 MB cap matches ReadBounded so every
      // saved file can be read back.
      Check(s); var b = Encrypt(s); if (b.Length > PortableBackup.MaxFile) throw new IOException("Encrypted database exceeds the 50 MB backup limit.");
      // The existing primary is decrypted first; if it is unreadable this throws and the damaged
      // file is not replaced. The self-test checks this. A readable primary becomes the .previous
      // copy.
      if (File.Exists(Db)) ReadRecords(Db); AtomicWrite(Db, b, Db + ".previous");
      // The primary is already written, so a snapshot failure does not fail the save; it only sets
      // backupWarning, which the page gets through SaveStatus.
      try { DailySnapshot(s, DateTime.Today); backupWarning = false; }
      catch (IOException) { backupWarning = true; }
      catch (UnauthorizedAccessException) { backupWarning = true; }
      catch (CryptographicException) { backupWarning = true; }
  }
  /// <summary>
  /// Yields the .previous copy first, then daily snapshots newest first by name. It is lazy, so
  /// files are listed when enumerated.
  /// </summary>
  private IEnumerable<string> RecoveryFiles()
  {
      if (File.Exists(Db + ".previous")) yield return Db + ".previous";
      if (Directory.Exists(BackupDir)) foreach (var f in Directory.GetFiles(BackupDir, "????-??-??.dat").OrderByDescending(f => Path.GetFileName(f), StringComparer.Ordinal)) yield return f;
  }
  /// <summary>
  /// Returns null only when there is no primary and no recovery copy, the first-run case. A missing
  /// primary with recovery copies throws FileNotFoundException, an IOException, and goes to
  /// recovery.
  /// </summary>
  private string? LoadRecords()
  {
      if (!File.Exists(Db) && !RecoveryFiles().Any()) return null;
      try { return ReadRecords(Db); }
      catch (Exception ex) when (ex is IOException or InvalidDataException or CryptographicException or JsonException or InvalidOperationException or KeyNotFoundException or UnauthorizedAccessException or FormatException)
      {
          // Candidates are tried newest first by write time; unreadable ones are skipped without
          // asking.
          foreach (var candidate in RecoveryFiles().OrderByDescending(f => File.GetLastWriteTimeUtc(f)))
          {
              string s; try { s = ReadRecords(candidate); } catch (Exception) { continue; }
              // Declining the first readable candidate throws at once, so older copies are not
              // offered and nothing on disk changes.
              if (MessageBox.Show(this, "Saved records could not be opened. A readable recovery copy dated " + File.GetLastWriteTime(candidate).ToString("g") +
                  " is available. Restore it? Changes made after that copy may be lost. The original file will be preserved if present.", "Recover saved records", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                  throw new IOException("Recovery canceled. No records were overwritten.");
              // The recovered text becomes the primary, and the unreadable primary is kept under a
              // unique .damaged- name; if no primary existed, File.Move is used and no damaged
              // copy is made.
              var preserved = Db + ".damaged-" + Guid.NewGuid().ToString("N");
              AtomicWrite(Db, Encrypt(s), preserved); return s;
          }
          // Keeps the primary failure as the inner exception.
          throw new IOException("Saved records could not be opened and no readable local recovery copy was found. Existing files were not overwritten.", ex);
      }
  }
  /// <summary>
  /// Modal password prompt that returns null on cancel. OK closes the dialog only when the entry
  /// has at least 12 characters and, in create mode, both entries match; otherwise it shows a
  /// message and stays open.
  /// </summary>
  private string? BackupPassword(bool create)
  {
      using var dialog = new Form { Text = create ? "Create transfer password" : "Open portable backup", Width = 480, Height = create ? 260 : 190, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false };
      using var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = create ? 5 : 3, Padding = new Padding(16), AutoSize = true };
      var first = new TextBox { UseSystemPasswordChar = true, MaxLength = 256, Dock = DockStyle.Top };
      var second = new TextBox { UseSystemPasswordChar = true, MaxLength = 256, Dock = DockStyle.Top };
      layout.Controls.Add(new Label { Text = create ? "Choose a password of at least 12 characters. Keep it safe; it cannot be recovered." : "Enter the password used to create this backup.", AutoSize = true, MaximumSize = new Size(420, 0) });
      layout.Controls.Add(first); if (create) { layout.Controls.Add(new Label { Text = "Confirm password", AutoSize = true }); layout.Controls.Add(second); }
      var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, FlowDirection = FlowDirection.RightToLeft };
      var ok = new Button { Text = create ? "Create" : "Open", AutoSize = true }; var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
      actions.Controls.Add(ok); actions.Controls.Add(cancel); layout.Controls.Add(actions); dialog.Controls.Add(layout);
      dialog.AcceptButton = ok; dialog.CancelButton = cancel;
      ok.Click += (_, _) => { if (first.Text.Length < 12 || (create && first.Text != second.Text)) MessageBox.Show(dialog, "Enter at least 12 characters and ensure both entries match."); else dialog.DialogResult = DialogResult.OK; };
      return dialog.ShowDialog(this) == DialogResult.OK ? first.Text : null;
  }
  /// <summary>
  /// Serialized to the page as {"backupWarning":true|false}.
  /// </summary>
  private object SaveStatus() => new { backupWarning };
  /// <summary>
  /// An xlsx file is a zip archive, so its size, entry count and declared expanded size are checked
  /// before ClosedXML opens it. It rejects files over 10 MB, more than 1000 entries or over 80 MB
  /// in total expanded length, and any VBA or external-link part.
  /// </summary>
  private static void CheckXlsx(string path)
  {
      if (new FileInfo(path).Length > 10_000_000) throw new IOException("Workbook exceeds 10 MB.");
      using var zip = ZipFile.OpenRead(path); long expanded = 0;
      if (zip.Entries.Count > 1000) throw new IOException("Workbook contains too many files.");
      foreach (var entry in zip.Entries)
      {
          // checked turns a sum overflow into OverflowException instead of wrapping past the
          // limit.
          expanded = checked(expanded + entry.Length);
          if (expanded > 80_000_000) throw new IOException("Expanded workbook exceeds 80 MB.");
          if (entry.FullName.Contains("vbaProject", StringComparison.OrdinalIgnoreCase) ||
              entry.FullName.StartsWith("xl/externalLinks/", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Macros and external workbook links are not supported.");
      }
  }
  /// <summary>
  /// Returns every row, header included, as lists of strings over the used range. An empty sheet
  /// gives zero rows and an empty list.
  /// </summary>
  private static List<List<string>> ReadClaimsXlsx(string path)
  {
      CheckXlsx(path);
      using var wb = new XLWorkbook(path);
      if (wb.Worksheets.Count != 1) throw new InvalidDataException("Use a single-sheet patient import workbook.");
      var ws = wb.Worksheet(1);
      int rows = ws.LastRowUsed()?.RowNumber() ?? 0, cols = ws.LastColumnUsed()?.ColumnNumber() ?? 0;
      // 2001 rows is a header plus 2,000 data rows. The cell product cap also applies: 2001 rows
      // by 50 columns is 100,050 cells and is rejected.
      if (rows > 2001 || cols > 100 || rows * cols > 100_000) throw new InvalidDataException("Workbook exceeds 2,000 data rows or the column limit.");
      var result = new List<List<string>>();
      for (int row = 1; row <= rows; row++)
      {
          var values = new List<string>();
          for (int col = 1; col <= cols; col++)
          {
              var cell = ws.Cell(row, col);
              if (cell.HasFormula) throw new InvalidDataException($"Formula at {cell.Address}. Paste values as text before importing.");
              // Only blank, text, date and boolean cells are accepted; numbers are refused so
              // identifiers with leading zeroes are never read back as numbers. Dates become
              // yyyy-MM-dd, for example 2 March of a year gives YYYY-03-02.
              string value = cell.DataType switch { XLDataType.Blank => "", XLDataType.Text => cell.GetString(), XLDataType.DateTime => cell.GetDateTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), XLDataType.Boolean => cell.GetBoolean() ? "true" : "false", _ => throw new InvalidDataException($"Non-text value at {cell.Address}. Format identifiers and other fields as text, then re-enter the original values.") };
              if (value.Length > 4000) throw new InvalidDataException($"Cell {cell.Address} exceeds 4,000 characters.");
              values.Add(value);
          }
          result.Add(values);
      }
      return result;
  }
  /// <summary>
  /// Expects an array of rows, each an array of strings; 10,001 allows a header plus 10,000 claims.
  /// GetString throws for a non-string value.
  /// </summary>
  private static void WriteClaimsXlsx(string path, JsonElement rows)
  {
      if (rows.ValueKind != JsonValueKind.Array || rows.GetArrayLength() > 10_001) throw new InvalidDataException("Export limit: 10,000 patient claims.");
      using var wb = new XLWorkbook(); var ws = wb.Worksheets.Add("Patient claims");
      int rowNumber = 0, maxColumn = 0;
      foreach (var row in rows.EnumerateArray())
      {
          rowNumber++;
          int col = 0;
          // Each cell gets the text format "@" and a string value so identifiers like 000001 keep
          // their leading zeroes.
          foreach (var value in row.EnumerateArray()) { if (++col > 100) throw new InvalidDataException("Too many columns."); var cell = ws.Cell(rowNumber, col); cell.Style.NumberFormat.Format = "@"; cell.SetValue(value.GetString() ?? ""); }
          maxColumn = Math.Max(maxColumn, col);
      }
      // Bold and frozen header row, with text format and width 20 on all used columns; an empty
      // array skips the styling.
      if (maxColumn > 0) { ws.Range(1, 1, 1, maxColumn).Style.Font.Bold = true; ws.Columns(1, maxColumn).Width = 20; ws.Columns(1, maxColumn).Style.NumberFormat.Format = "@"; ws.SheetView.FreezeRows(1); }
      wb.SaveAs(path);
  }
  /// <summary>
  /// The steps depend on each other in order. The first Save creates the primary and the second
  /// moves it to .previous. Ten snapshots dated nine days ago through today must leave exactly 7,
  /// and every recovery file must decrypt to the same text. The test folder is the temporary root,
  /// so real records are untouched.
  /// </summary>
  private void RunNativeChecks()
  {
      // DPAPI encryption, primary+previous+daily recovery.
      Save("{\"version\":1,\"claims\":[],\"reports\":[],\"practice\":{}}");
      if (Decrypt(File.ReadAllBytes(Db)) != "{\"version\":1,\"claims\":[],\"reports\":[],\"practice\":{}}") throw new IOException("Encrypted record round-trip failed.");
      Save("{\"version\":1,\"claims\":[],\"reports\":[],\"practice\":{}}");
      if (!File.Exists(Db + ".previous") || Decrypt(File.ReadAllBytes(Db + ".previous")) != "{\"version\":1,\"claims\":[],\"reports\":[],\"practice\":{}}") throw new IOException("Atomic save backup check failed.");
      for (int i = 0; i < 10; i++) DailySnapshot("{\"version\":1,\"claims\":[],\"reports\":[],\"practice\":{}}", DateTime.Today.AddDays(-9 + i));
      if (Directory.GetFiles(BackupDir, "*.dat").Length != 7 || RecoveryFiles().Any(f => ReadRecords(f) != "{\"version\":1,\"claims\":[],\"reports\":[],\"practice\":{}}")) throw new IOException("Recovery rotation failed.");
      // Portable backup round-trip, randomization, wrong-password and damage rejection.
      var backup = PortableBackup.Encode("{\"version\":1,\"claims\":[],\"reports\":[],\"practice\":{}}", "synthetic-test-password");
      // Two encodings of the same text with the same password must differ, which shows each backup
      // is randomized.
      if (PortableBackup.Decode(backup, "synthetic-test-password") != "{\"version\":1,\"claims\":[],\"reports\":[],\"practice\":{}}" || backup.SequenceEqual(PortableBackup.Encode("{\"version\":1,\"claims\":[],\"reports\":[],\"practice\":{}}", "synthetic-test-password"))) throw new IOException("Portable backup round-trip or randomization failed.");
      bool rejected = false; try { PortableBackup.Decode(backup, "incorrect-password"); } catch (InvalidDataException) { rejected = true; }
      if (!rejected) throw new IOException("Incorrect password accepted.");
      // Flipping the low bit of the last byte must make Decode reject the backup.
      backup[^1] ^= 1; rejected = false; try { PortableBackup.Decode(backup, "synthetic-test-password"); } catch (InvalidDataException) { rejected = true; }
      if (!rejected) throw new IOException("Damaged backup accepted.");
      // A failed save cannot replace a damaged primary.
      byte[] original = ReadBounded(Db); File.WriteAllBytes(Db, [1, 2, 3]); rejected = false;
      // The primary now holds three bytes that cannot be decrypted, so Save must throw while
      // reading it and leave those bytes in place.
      try { Save("{\"version\":1,\"claims\":[],\"reports\":[],\"practice\":{}}"); } catch (Exception ex) when (ex is CryptographicException or IOException) { rejected = true; }
      if (!rejected || !File.ReadAllBytes(Db).SequenceEqual(new byte[] { 1, 2, 3 })) throw new IOException("Corrupt primary overwritten.");
      // Puts the saved primary bytes back for the later steps.
      AtomicWrite(Db, original);
      // XLSX round-trip keeps text identifiers with leading zeroes.
      string workbook = Path.Combine(root, "synthetic.xlsx");
      // A header row and one claim whose number has leading zeroes must come back as the same
      // text.
      using (var json = JsonDocument.Parse("[[\"Claim number\",\"Patient\"],[\"000001\",\"Synthetic\"]]")) WriteClaimsXlsx(workbook, json.RootElement);
      var imported = ReadClaimsXlsx(workbook);
      if (imported.Count != 2 || imported[1][0] != "000001" || imported[1][1] != "Synthetic") throw new IOException("Excel text round-trip failed.");
      // The first five launches permit output, the sixth does not.
      var trial = Path.Combine(root, "Trial"); Directory.CreateDirectory(trial);
      // Each new LicenseState on the same folder is one launch; the test expects output to be
      // allowed for launches 1 to 5 and refused on launch 6.
      for (int launch = 1; launch <= 6; launch++) { var l = new LicenseState(trial); if (l.CanOutput != (launch <= 5)) throw new IOException("Evaluation launch count failed."); }
      // A malformed registration code is rejected.
      bool invalid = false; try { new LicenseState(trial).Activate("invalid-test-code"); } catch (InvalidOperationException) { invalid = true; }
      if (!invalid) throw new IOException("Invalid registration was accepted.");
      // Reference vectors for every month; codes are accepted in any letter case.
      foreach (var vector in new[] { ("195352", "cms636636"), ("302935", "cms464247"), ("999999", "cms101216"), ("896923", "cms348206"), ("000000", "cms111317") })
          for (int month = 1; month <= 12; month++)
          {
              // The expected code is the vector's code followed by the month as two digits (month
              // 3 gives "03"); Validate must return that month even for an upper-case code.
              string expected = vector.Item2 + month.ToString("D2", System.Globalization.CultureInfo.InvariantCulture);
              if ((CmsRegistration.Code(vector.Item1, month) != expected) ||
                  CmsRegistration.Validate(vector.Item1, expected.ToUpperInvariant()) != month) throw new IOException("CMS reference vector failed.");
          }
      // Every malformed code must give 0 from Validate.
      foreach (string malformed in new[] { "cms34820600", "cms34820613", "cms34820699", "cms348206", "cmx34820612", "oas34820612", "cms34820712", "cms3482061", "cms34820a12" })
          if (CmsRegistration.Validate("896923", malformed) != 0) throw new IOException("Invalid CMS format accepted.");
      // Seeds an evaluation file already at 6 launches, protected with the license entropy, then
      // expects activation to work after expiry. The test also expects a changed user id, expiry
      // 12 months out, replay rejection, persistence, renewal to 24 months, and removal that keeps
      // the id but blocks output.
      var rtrial = Path.Combine(root, "RegistrationTest"); Directory.CreateDirectory(rtrial);
      string userA = "123456"; int launchesA = 6; DateTime seedDate = DateTime.UtcNow;
      byte[] expired = JsonSerializer.SerializeToUtf8Bytes(new { UserId = userA, Launches = launchesA, LastDay = seedDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), Token = "" });
      File.WriteAllBytes(Path.Combine(rtrial, "license.dat"), ProtectedData.Protect(expired, Encoding.UTF8.GetBytes("LANRERIA.WorkersComp.License.v1"), DataProtectionScope.CurrentUser));
      var before = new LicenseState(rtrial); if (before.CanOutput) throw new IOException("Expired evaluation unexpectedly permits output.");
      string activate = CmsRegistration.Code(userA, 12); var activated = JsonSerializer.SerializeToElement(before.Activate(activate));
      string? nameFromServer = activated.GetProperty("userId").GetString(); if (!before.Registered || !before.CanOutput || nameFromServer == userA || activated.GetProperty("expires").GetString() != DateTime.UtcNow.AddMonths(12).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)) throw new IOException("CMS activation failed.");
      bool replayRejected = false; try { before.Activate(activate); } catch (InvalidOperationException) { replayRejected = true; }
      if (!replayRejected) throw new IOException("Old code replay accepted.");
      var persisted = new LicenseState(rtrial); var read = JsonSerializer.SerializeToElement(persisted.Info()); if (!persisted.Registered || read.GetProperty("userId").GetString() != nameFromServer) throw new IOException("Registration persistence failed.");
      var early = JsonSerializer.SerializeToElement(persisted.Activate(CmsRegistration.Code(nameFromServer!, 12))); string? newName = early.GetProperty("userId").GetString();
      if (newName == nameFromServer || early.GetProperty("expires").GetString() != DateTime.UtcNow.AddMonths(24).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)) throw new IOException("Early renewal failed.");
      persisted.Remove(); var removed = new LicenseState(rtrial); var removedInfo = JsonSerializer.SerializeToElement(removed.Info());
      if (removed.CanOutput || removedInfo.GetProperty("hasLicense").GetBoolean() || removedInfo.GetProperty("userId").GetString() != newName) throw new IOException("License removal failed to preserve identity or block output.");
      removed.Activate(CmsRegistration.Code(newName!, 1)); if (!removed.Registered) throw new IOException("Registration after removal failed.");
      File.WriteAllText(Path.Combine(diagnosticsDirectory!, "native-results.txt"), "PASS: DPAPI encrypted records, atomic replacement, recovery rotation, portable backup authentication, corrupt-primary protection, XLSX leading-zero round-trip, five-launch trial, CMS reference vectors, activation after expiry, replay rejection, persistent registration, renewal, removal and re-registration.\n");
  }
  /// <summary>
  /// Accepts messages only from the diagnostics page and only until a result exists. "pdf" messages
  /// store each output under its form name, and "finish" ends the run; any exception becomes a
  /// FAIL.
  /// </summary>
  private void DiagnosticsMessage(object? _, CoreWebView2WebMessageReceivedEventArgs e)
  {
      if (diagnosticsFinished || e.Source != Origin + "diagnostics.html") return;
      try
      {
          using var doc = JsonDocument.Parse(e.WebMessageAsJson); var root = doc.RootElement; string kind = root.GetProperty("kind").GetString() ?? "";
          if (kind == "pdf")
          {
              string type = root.GetProperty("type").GetString() ?? "";
              if (!FormNames.Contains(type) && type != "combined") throw new InvalidDataException("Unexpected test output.");
              byte[] bytes = Convert.FromBase64String(root.GetProperty("bytes").GetString() ?? "");
              // The decoded bytes must be between 5 bytes and 40,000,000 bytes and start with the
              // PDF header.
              if (bytes.Length < 5 || bytes.Length > 40_000_000 || Encoding.ASCII.GetString(bytes, 0, 5) != "%PDF-") throw new InvalidDataException("Invalid synthetic PDF.");
              File.WriteAllBytes(Path.Combine(diagnosticsDirectory!, type + "-synthetic.pdf"), bytes);
          }
          else if (kind == "finish")
          {
              bool ok = root.GetProperty("ok").GetBoolean();
              // A passing run must have produced all six form PDFs plus the combined one;
              // otherwise the pass becomes a failure.
              if (ok && FormNames.Append("combined").Any(t => !File.Exists(Path.Combine(diagnosticsDirectory!, t + "-synthetic.pdf")))) throw new IOException("Acceptance test did not produce every expected PDF.");
              FinishDiagnostics(ok, root.GetProperty("message").GetString() ?? "");
          }
      }
      catch (Exception ex) { FinishDiagnostics(false, ex.GetType().Name + ": " + ex.Message); }
  }
  /// <summary>
  /// Runs once: it stops the watchdog and writes result.txt, and a failed write turns the result
  /// into FAIL. The exit code is 0 for pass and 1 for fail. Because diagnosticsFinished is already
  /// set, OnClosing lets this Close go through.
  /// </summary>
  private void FinishDiagnostics(bool ok, string message)
  {
      if (diagnosticsFinished) return; diagnosticsFinished = true; watchdog.Stop();
      try { Directory.CreateDirectory(diagnosticsDirectory!); File.WriteAllText(Path.Combine(diagnosticsDirectory!, "result.txt"), (ok ? "PASS" : "FAIL") + "\n" + message + "\n"); }
      catch { ok = false; }
      Environment.ExitCode = ok ? 0 : 1; closing = true; Close();
  }
  protected override void OnFormClosed(FormClosedEventArgs e)
  {
      watchdog.Dispose();
      base.OnFormClosed(e);
      // In diagnostics the browser is disposed before the temporary root, which holds its profile,
      // is deleted; deletion errors are ignored.
      if (diagnosticsDirectory is not null) { try { view.Dispose(); Directory.Delete(root, true); } catch { } }
  }
  /// <summary>
  /// Every reply has the same envelope, {id, ok, data, error}, and the page matches it to its
  /// request by id.
  /// </summary>
  private void Reply(string id, bool ok, object? data = null, string? error = null)
      => view.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { id, ok, data, error }));
 /// <summary>
 /// Handles requests from the main page. busy stays set across awaits, so a second request gets an
 /// error reply until the first finishes. own makes sure only the request that set busy clears it.
 /// Any exception becomes an error reply with its message.
 /// </summary>
 private async void Message(object? _, CoreWebView2WebMessageReceivedEventArgs e)
 {
     if (e.Source != Origin + "index.html") return; string id = "";
          bool own = false;
     try
     {
         using var doc = JsonDocument.Parse(e.WebMessageAsJson); var root = doc.RootElement;
                 // If parsing fails before the id is read, the error reply carries an empty id.
                 id = root.GetProperty("id").GetString() ?? ""; string action = root.GetProperty("action").GetString()!; var p = root.GetProperty("payload");
                 if (busy) { Reply(id, false, null, "Another operation is running. Retry shortly."); return; } busy = true; own = true;
         // Output actions call DemandOutput first; when output is not allowed, it throws and the
         // action does not run.
         if (action is "template" or "officialPdf" or "packetPdf" or "printPacket" or "pdf") license.DemandOutput();
         switch (action)
         {
             case "licenseInfo": Reply(id, true, license.Info()); break;
             case "activate": Reply(id, true, license.Activate(p.GetString() ?? "")); break;
             case "removeLicense": Reply(id, true, license.Remove()); break;
             // ready is set only after a successful load, which turns on saving at close; if
             // loading throws, closing never writes over the files.
             case "load": Reply(id, true, LoadRecords()); ready = true; break;
             case "save": Save(p.GetRawText()); Reply(id, true, SaveStatus()); break;
             // Saves first, then copies the DPAPI-protected primary bytes unchanged, so this
             // backup opens only for the same Windows user. Replies true when written and false
             // when cancelled.
             case "backup": Save(p.GetRawText()); using (var d=new SaveFileDialog()){d.Filter="Encrypted Studio backup (*.wcbackup)|*.wcbackup";d.FileName="WorkersComp-"+DateTime.Today.ToString("yyyy-MM-dd")+".wcbackup";if(d.ShowDialog(this)==DialogResult.OK){AtomicWrite(d.FileName,ReadBounded(Db));Reply(id,true,true);}else Reply(id,true,false);}break;
             // The chosen file is decrypted and checked before anything is written. Then the
             // current records are saved, and the restored text is saved over them so they move to
             // .previous. The restored text is sent back to the page.
             case "restore":
                 using (var d=new OpenFileDialog{Filter="Encrypted Studio backup (*.wcbackup)|*.wcbackup"})
                 {
                     if(d.ShowDialog(this)!=DialogResult.OK){Reply(id,true,null);break;}
                     if(new FileInfo(d.FileName).Length > PortableBackup.MaxFile) throw new IOException("Backup exceeds 50 MB.");
                     string restored=ReadRecords(d.FileName);
                     // Save the current records first so they are kept as the previous copy.
                     if (p.ValueKind == JsonValueKind.Object) Save(p.GetRawText());
                     Save(restored);Reply(id,true,restored);break;
                 }
             // Saves first so ReadRecords gets the latest records, then encrypts them with the
             // chosen password on a pool thread so the window stays responsive. Unlike the plain
             // backup, it can be opened under another account with that password.
             case "portableBackup":
                 Save(p.GetRawText()); using (var d=new SaveFileDialog{Filter="Portable encrypted backup (*.wcportable)|*.wcportable",FileName="WorkersComp-"+DateTime.Today.ToString("yyyy-MM-dd")+".wcportable"})
                 {
                     if(d.ShowDialog(this)!=DialogResult.OK){Reply(id,true,false);break;}
                     string? backupPassword=BackupPassword(true);if(backupPassword is null){Reply(id,true,false);break;}
                     string json=ReadRecords(Db);
                     byte[] portable=await Task.Run(()=>PortableBackup.Encode(json,backupPassword));AtomicWrite(d.FileName,portable);Reply(id,true,true);break;
                 }
             // Decode throws InvalidDataException for a wrong password or damaged file, which the
             // self-test confirms. The text is shape-checked before the current records are saved
             // and then replaced.
             case "portableRestore":
                 using (var d=new OpenFileDialog{Filter="Portable encrypted backup (*.wcportable)|*.wcportable"})
                 {
                     if(d.ShowDialog(this)!=DialogResult.OK){Reply(id,true);break;}
                     string? backupPassword=BackupPassword(false);if(backupPassword is null){Reply(id,true);break;}
                     byte[] bytes=ReadBounded(d.FileName);
                     string text=await Task.Run(()=>PortableBackup.Decode(bytes,backupPassword));Check(text);
                     if(p.ValueKind==JsonValueKind.Object) Save(p.GetRawText());
                     Save(text);Reply(id,true,text);break;
                 }
             // Reads the blank official form for a whitelisted name from the installed www/forms
             // folder, up to 20 MB, and returns it to the page as base64.
             case "template": string type = p.GetString()!; if (!FormNames.Contains(type)) throw new InvalidOperationException("Unknown form."); string asset = Path.Combine(AppContext.BaseDirectory, "www", "forms", type + ".pdf"); if (!File.Exists(asset)) throw new IOException("Official PDF missing. Run FetchForms.ps1 and rebuild."); if (new FileInfo(asset).Length > 20_000_000) throw new IOException("Template exceeds 20 MB."); Reply(id, true, Convert.ToBase64String(File.ReadAllBytes(asset))); break;
             // The page returns a filled form as base64; its size and PDF header are checked, and
             // its form name must be whitelisted, before it can be saved.
             case "officialPdf":
                 byte[] official = Convert.FromBase64String(p.GetProperty("bytes").GetString() ?? "");
                 if (official.Length < 5 || official.Length > 50_000_000 || Encoding.ASCII.GetString(official, 0, 5) != "%PDF-") throw new InvalidDataException("Invalid PDF output.");
                 string officialType = p.GetProperty("type").GetString()!; if (!FormNames.Contains(officialType)) throw new InvalidOperationException("Unknown form.");
                 using (var d=new SaveFileDialog{Filter="PDF document (*.pdf)|*.pdf",FileName=officialType+"-review.pdf"})
                 { if(d.ShowDialog(this)==DialogResult.OK){AtomicWrite(d.FileName,official);Reply(id,true,true);} else Reply(id,true,false); }
                 break;
             // The packet is checked by ReadPacket and saved only if the user picks a file; the
             // reply reports saved true or false.
             case "packetPdf":
                 byte[] packet=ReadPacket(p);
                 using(var d=new SaveFileDialog{Filter="PDF document (*.pdf)|*.pdf",FileName="Workers-comp-reports.pdf"})
                 { if(d.ShowDialog(this)!=DialogResult.OK)Reply(id,true,new{saved=false});else{AtomicWrite(d.FileName,packet);Reply(id,true,new{saved=true});} }
                 break;
             case "printPacket":
                 // Shows the packet in a modal viewer; if the viewer fails, it throws and the page
                 // gets an error reply.
                 ShowPdfPrintWindow(ReadPacket(p));Reply(id,true,true);break;
             case "importClaims":
                 using(var d=new OpenFileDialog{Filter="Patient import (*.csv;*.xlsx)|*.csv;*.xlsx",Multiselect=false})
                 {
                     if(d.ShowDialog(this)!=DialogResult.OK){Reply(id,true,null);break;}
                     string extension=Path.GetExtension(d.FileName).ToLowerInvariant();
                     // CSV text goes to the page unparsed. Strict UTF-8 decoding throws on invalid
                     // bytes instead of replacing them, so a file in another encoding is rejected.
                     // The 5 MB cap is checked first.
                     if(extension==".csv"){if(new FileInfo(d.FileName).Length>5_000_000)throw new IOException("CSV exceeds 5 MB.");string csv=File.ReadAllText(d.FileName,new UTF8Encoding(false,true));Reply(id,true,new{kind="csv",text=csv});}
                     else if(extension==".xlsx"){var rows=ReadClaimsXlsx(d.FileName);Reply(id,true,new{kind="xlsx",rows});}
                     else throw new InvalidDataException("Choose a CSV or XLSX file.");
                 }
                 break;
             // Writes page-built CSV text of up to 20,000,000 characters with a UTF-8 byte order
             // mark; the template flag only changes the suggested file name.
             case "claimsCsv":
                 string csvText = p.GetProperty("text").GetString() ?? ""; if (csvText.Length > 20_000_000) throw new IOException("CSV exceeds export limit.");
                 using(var d=new SaveFileDialog{Filter="CSV file (*.csv)|*.csv",FileName=p.GetProperty("template").GetBoolean()?"Patient-import-template.csv":"Patient-claims.csv"})
                 { if(d.ShowDialog(this)==DialogResult.OK){File.WriteAllText(d.FileName,csvText,new UTF8Encoding(true));Reply(id,true,true);} else Reply(id,true,false); }
                 break;
             // Writes the page's rows through WriteClaimsXlsx, which keeps every value as text.
             case "claimsXlsx":
                 using(var d=new SaveFileDialog{Filter="Excel workbook (*.xlsx)|*.xlsx",FileName=p.GetProperty("template").GetBoolean()?"Patient-import-template.xlsx":"Patient-claims.xlsx"})
                 { if(d.ShowDialog(this)==DialogResult.OK){WriteClaimsXlsx(d.FileName,p.GetProperty("rows"));Reply(id,true,true);} else Reply(id,true,false); }
                 break;
             case "pdf": using (var d = new SaveFileDialog { Filter = "PDF document (*.pdf)|*.pdf", FileName = "Medical-report.pdf" })
                     {
                         if (d.ShowDialog(this) != DialogResult.OK) { Reply(id, true, false); break; }
                         // Prints the current page to a letter-size PDF, 8.5 by 11 inches, with no
                         // margins, backgrounds on and no browser header or footer; a false result
                         // becomes an error.
                         var settings = view.CoreWebView2.Environment.CreatePrintSettings();
                         settings.ShouldPrintBackgrounds = true;
                         settings.ShouldPrintHeaderAndFooter = false;
                         settings.PageWidth = 8.5; settings.PageHeight = 11;
                         settings.MarginTop = 0; settings.MarginBottom = 0; settings.MarginLeft = 0; settings.MarginRight = 0;
                         if (!await view.CoreWebView2.PrintToPdfAsync(d.FileName, settings)) throw new IOException("PDF output failed.");
                         Reply(id, true, true);
                     }
                     break;
             // Looks up the key in Links and opens that address with the default shell handler; an
             // unknown key throws. On Unix that handler is xdg-open, called directly: Mono's shell
             // execute finds it but never starts it.
             case "official": string key = p.GetString()!; if (!Links.TryGetValue(key, out string? url)) throw new InvalidOperationException("Unknown resource."); System.Diagnostics.Process.Start(Environment.OSVersion.Platform == PlatformID.Unix ? new System.Diagnostics.ProcessStartInfo("xdg-open", url) { UseShellExecute = false } : new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); Reply(id, true); break;
             default: throw new InvalidOperationException("Unsupported action.");
          }
     }
     catch (Exception ex) { Reply(id, false, null, ex.Message); }
     finally { if (own) busy = false; }
 }

 /// <summary>
 /// Shows PDF bytes in a separate modal WebView2 that shares the main environment. The bytes are
 /// served at a random per-call address, and every other address gets 403. Failures from the timer,
 /// navigation or browser process are stored, the window is closed, and the failure is rethrown
 /// after ShowDialog returns.
 /// </summary>
 private void ShowPdfPrintWindow(byte[] bytes)
 {
     using var window = new Form { Text = "Print medical reports", Width = 1080, Height = 840, MinimumSize = new Size(700, 500), StartPosition = FormStartPosition.CenterParent, Icon = Icon };
     using var pdf = new WebView2 { Dock = DockStyle.Fill };
     var close = new Button { Text = "Close", Dock = DockStyle.Right, Width = 95 }; close.Click += (_, _) => window.Close();
     var panel = new Panel { Dock = DockStyle.Top, Height = 46, Padding = new Padding(10, 8, 10, 8) };
     var note = new Label { Text = "Use the PDF toolbar's printer icon to print at Actual size / 100%.", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
     panel.Controls.Add(note); panel.Controls.Add(close); window.Controls.Add(pdf); window.Controls.Add(panel);
     Exception? failure = null;
     // A new GUID path per call means each print window serves only its own packet.
     string url = "https://print.studio.local/" + Guid.NewGuid().ToString("N") + "/reports.pdf";
     // The viewer gets 30,000 ms (30 seconds) to finish navigating before the window is closed
     // with a failure.
     using var timeout = new System.Windows.Forms.Timer { Interval = 30_000 };
     timeout.Tick += (_, _) => { timeout.Stop(); failure = new IOException("PDF viewer did not open in time."); window.Close(); };
     window.Shown += async (_, _) =>
     {
         timeout.Start();
         try
         {
             var env = view.CoreWebView2.Environment; await pdf.EnsureCoreWebView2Async(env);
             // The timer may have closed the window while the browser was starting, so nothing is
             // set up on disposed controls.
             if (window.IsDisposed || pdf.IsDisposed) return;
             var c = pdf.CoreWebView2;
             c.Settings.AreDevToolsEnabled = false; c.Settings.AreHostObjectsAllowed = false; c.Settings.IsWebMessageEnabled = false; c.Settings.IsStatusBarEnabled = false;
             // Only the one packet address may be navigated to.
             c.NavigationStarting += (_, e) => { if (e.Uri != url) e.Cancel = true; };
             c.NewWindowRequested += (_, e) => e.Handled = true;
             c.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
             // Both filters send every http and https request through the handler below.
             c.AddWebResourceRequestedFilter("http://*", CoreWebView2WebResourceContext.All);
             c.AddWebResourceRequestedFilter("https://*", CoreWebView2WebResourceContext.All);
             c.WebResourceRequested += (_, e) =>
             {
                 // The packet is served from a read-only MemoryStream with inline disposition, so
                 // the built-in viewer shows it instead of downloading it; no-store keeps it out
                 // of the cache.
                 if (e.Request.Uri == url)
                     e.Response = env.CreateWebResourceResponse(new MemoryStream(bytes, false), 200, "OK", "Content-Type: application/pdf\r\nCache-Control: no-store\r\nContent-Disposition: inline; filename=reports.pdf\r\nContent-Length: " + bytes.Length);
                 else e.Response = env.CreateWebResourceResponse(null, 403, "Blocked", "");
             };
             // Completion stops the timeout, and a failed navigation records the error and closes
             // the window.
             c.NavigationCompleted += (_, e) => { timeout.Stop(); if (!e.IsSuccess) { failure = new IOException("PDF viewer navigation failed."); window.Close(); } };
             c.ProcessFailed += (_, _) => { failure = new IOException("PDF viewer stopped responding."); if (!window.IsDisposed) window.Close(); };
             c.Navigate(url);
         }
         catch (Exception ex) { if (!window.IsDisposed) { failure = ex; window.Close(); } }
     };
     // ShowDialog blocks until the window closes by user, timeout or failure; the timer is then
     // stopped and any stored failure is thrown.
     window.ShowDialog(this); timeout.Stop();
     if (failure is not null) throw new IOException("Could not open PDF print window. Use Save PDF and print from a PDF viewer.", failure);
 }
 /// <summary>
 /// Decodes the packet from base64, where invalid text throws FormatException, and requires 5 to
 /// 40,000,000 bytes beginning with the PDF header.
 /// </summary>
 private static byte[] ReadPacket(JsonElement p)
 {
     byte[] bytes=Convert.FromBase64String(p.GetProperty("bytes").GetString() ?? "");
     if(bytes.Length<5||bytes.Length>40_000_000||Encoding.ASCII.GetString(bytes,0,5)!="%PDF-")throw new InvalidDataException("Invalid PDF packet.");
     return bytes;
 }
}
