const test = require('node:test');
const assert = require('node:assert');
const fs = require('node:fs'), path = require('node:path');
const { tempDir, press, open, close, click, addClaim } = require('./helper');

const folder = tempDir('wc-backups');
const patient = page => page.locator('#claims input').nth(1);

async function withClaim(test) {
  const app = await open(tempDir('wc-home'));
  await addClaim(app.page, ['0042', 'Before Backup']);
  try { await test(app.page); } finally { await close(app); }
}

test('a .wcbackup brings back the records saved into it', () => withClaim(async page => {
  const file = path.join(folder, 'records.wcbackup');
  assert.strictEqual(await click(page, 'backup', ['^Save As$', file]), 'Backup written.');
  await patient(page).fill('After Backup');
  assert.strictEqual(await click(page, 'restore', ['^Open$', file]), 'Records restored.');
  assert.strictEqual(await patient(page).inputValue(), 'Before Backup');
}));

test('a .wcportable opens with its password only', () => withClaim(async page => {
  const file = path.join(folder, 'records.wcportable');
  const createPassword = ['^Create transfer password$', 'correct horse battery', 'correct horse battery'];
  assert.strictEqual(await click(page, 'portableBackup', ['^Save As$', file], createPassword), 'Backup written.');
  await patient(page).fill('After Backup');
  assert.match(await click(page, 'portableRestore', ['^Open$', file], ['^Open portable backup$', 'wrong horse battery']), /^Incorrect backup password/);
  assert.strictEqual(await patient(page).inputValue(), 'After Backup');
  assert.strictEqual(await click(page, 'portableRestore', ['^Open$', file], ['^Open portable backup$', 'correct horse battery']), 'Records restored.');
  assert.strictEqual(await patient(page).inputValue(), 'Before Backup');

  // A password under 12 characters is refused and the dialog stays open until cancelled.
  const clicked = click(page, 'portableBackup', ['^Save As$', path.join(folder, 'short.wcportable')],
    ['^Create transfer password$', 'too short', 'too short']);
  await press('^OK$', 'Return');
  await press('^Create transfer password$', 'Escape');
  assert.strictEqual(await clicked, 'Backup cancelled.');
  assert.ok(!fs.existsSync(path.join(folder, 'short.wcportable')));
}));
