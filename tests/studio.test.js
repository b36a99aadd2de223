const test = require('node:test');
const assert = require('node:assert');
const fs = require('node:fs'), path = require('node:path');
const { execFileSync } = require('node:child_process');
const { tempDir, records, answer, open, close, click, addClaim, addReport } = require('./helper');

const home = tempDir('wc-studio');
const values = (page, selector) => page.$$eval(selector, inputs => inputs.map(i => i.value));

test('the licence shows the evaluation and refuses a wrong or empty passcode', async () => {
  const app = await open(home);
  const { page } = app;
  const id = await page.textContent('#userId');
  assert.match(id, /^\d{6}$/);
  assert.strictEqual(await page.textContent('#licenseState'), 'Evaluation: 4 launches remaining after this one.');
  for (const passcode of ['cms00000001', '']) {
    await page.fill('#passcode', passcode);
    assert.match(await click(page, 'activate'), /^Passcode does not match your current User ID/);
    assert.strictEqual(await page.textContent('#userId'), id);
    assert.match(await page.textContent('#licenseState'), /^Evaluation: 4/);
  }
  await close(app);
});

test('claims and reports saved are there after a restart', async () => {
  let app = await open(home);
  await app.page.fill('#practice-name', 'Valley Clinic');
  await addClaim(app.page, ['00123', 'Ana Ruiz', '1980-01-02', '2026-03-04', 'Acme']);
  await addReport(app.page, 'PR-4', 'Left wrist strain.');
  await addClaim(app.page, ['00456', 'Bo Chen', '1975-05-06', '2026-07-08', 'Zenith']);
  await addReport(app.page, 'RFA', 'Physical therapy.');
  assert.strictEqual(await click(app.page, 'save'), 'Saved.');
  await close(app);
  app = await open(home);
  assert.deepStrictEqual(await values(app.page, '#claims input'),
    ['00123', 'Ana Ruiz', '1980-01-02', '2026-03-04', 'Acme', '00456', 'Bo Chen', '1975-05-06', '2026-07-08', 'Zenith']);
  await app.page.locator('#claims input').nth(5).click();
  assert.deepStrictEqual(await values(app.page, '#reports select, #reports textarea'), ['RFA', 'Physical therapy.']);
  await close(app);
});

test('edits left unsaved are saved when the main window closes', async () => {
  let app = await open(home);
  await app.page.fill('#practice-name', 'Valley Clinic North');
  await close(app);
  app = await open(home);
  assert.strictEqual(await app.page.inputValue('#practice-name'), 'Valley Clinic North');
  await close(app);
});

// Writes records that decrypt for this user but have version 2, through Mono's DPAPI and the records' entropy.
const version2 = db => execFileSync('csharp', ['-r:System.Security', '-e', `System.IO.File.WriteAllBytes(@"${db}",
  System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes("{\\"version\\":2,\\"claims\\":[],\\"reports\\":[],\\"practice\\":{}}"),
  System.Text.Encoding.UTF8.GetBytes("LANRERIA.CAWorkersCompStudio.v1"), System.Security.Cryptography.DataProtectionScope.CurrentUser))`], { env: { ...process.env, HOME: home } });

test('a damaged or wrongly shaped records file is replaced by the newest readable recovery copy', async () => {
  const db = path.join(records(home), 'records.dat');
  for (const [i, damage] of [() => fs.writeFileSync(db, 'damaged'), () => version2(db)].entries()) {
    damage();
    const [app] = await Promise.all([open(home), answer('^Recover saved records$')]);
    assert.strictEqual(await app.page.textContent('#status'), 'Records loaded.');
    assert.strictEqual(await app.page.inputValue('#practice-name'), 'Valley Clinic North');
    assert.strictEqual((await values(app.page, '#claims input')).length, 10);
    assert.strictEqual(fs.readdirSync(records(home)).filter(name => name.startsWith('records.dat.damaged-')).length, i + 1);
    await close(app);
  }
});
