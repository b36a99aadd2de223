const test = require('node:test');
const assert = require('node:assert');
const fs = require('node:fs'), path = require('node:path');
const { tempDir, press, answer, open, close, click } = require('./helper');

const folder = tempDir('wc-backups');
const patient = page => page.locator('#claims input').nth(1);

async function withClaim(test) {
  const app = await open(tempDir('wc-home'));
  await app.page.click('#addClaim');
  await app.page.locator('#claims input').nth(0).fill('0042');
  await patient(app.page).fill('Before Backup');
  try { await test(app.page); } finally { await close(app); }
}

async function restore(page, button, file, ...password) {
  const clicked = click(page, button);
  await answer('^Open$', file);
  if (password.length) await answer('^Open portable backup$', ...password);
  return clicked;
}

test('a .wcbackup brings back the records saved into it', () => withClaim(async page => {
  const file = path.join(folder, 'records.wcbackup');
  const clicked = click(page, 'backup');
  await answer('^Save As$', file);
  assert.strictEqual(await clicked, 'Backup written.');
  await patient(page).fill('After Backup');
  assert.strictEqual(await restore(page, 'restore', file), 'Records restored.');
  assert.strictEqual(await patient(page).inputValue(), 'Before Backup');
}));

test('a .wcportable opens with its password only', () => withClaim(async page => {
  const file = path.join(folder, 'records.wcportable');
  let clicked = click(page, 'portableBackup');
  await answer('^Save As$', file);
  await answer('^Create transfer password$', 'correct horse battery', 'correct horse battery');
  assert.strictEqual(await clicked, 'Backup written.');
  await patient(page).fill('After Backup');
  assert.match(await restore(page, 'portableRestore', file, 'wrong horse battery'), /^Incorrect backup password/);
  assert.strictEqual(await patient(page).inputValue(), 'After Backup');
  assert.strictEqual(await restore(page, 'portableRestore', file, 'correct horse battery'), 'Records restored.');
  assert.strictEqual(await patient(page).inputValue(), 'Before Backup');

  // A password under 12 characters is refused and the dialog stays open until cancelled.
  clicked = click(page, 'portableBackup');
  await answer('^Save As$', path.join(folder, 'short.wcportable'));
  await answer('^Create transfer password$', 'too short', 'too short');
  await press('^OK$', 'Return');
  await press('^Create transfer password$', 'Escape');
  assert.strictEqual(await clicked, 'Backup cancelled.');
  assert.ok(!fs.existsSync(path.join(folder, 'short.wcportable')));
}));
