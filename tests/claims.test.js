const test = require('node:test');
const assert = require('node:assert');
const fs = require('node:fs'), path = require('node:path');
const { tempDir, until, open, close, click, addClaim } = require('./helper');

const folder = tempDir('wc-claims'), opened = path.join(folder, 'opened.txt');
const claims = [['007', 'Ana Ruiz', '1980-01-02', '2026-03-04', 'Acme, "West" Division'], ['0100', 'Bo Chen', '1975-05-06', '2026-07-08', 'Zenith']];
let app, page;

test.before(async () => {
  // The system opener, as the program finds it on PATH, records the address it is handed.
  fs.writeFileSync(path.join(folder, 'xdg-open'), `#!/bin/sh\necho "$@" >> '${opened}'\n`, { mode: 0o755 });
  app = await open(tempDir('wc-home'), { PATH: `${folder}:${process.env.PATH}` });
  page = app.page;
});
test.after(() => close(app));

const shown = async () => (await page.$$eval('#claims input', inputs => inputs.map(i => i.value))).join('|');

const dialog = (button, title, file) => click(page, button, [title, path.join(folder, file)]);

async function roundTrip(button, file) {
  assert.match(await dialog(button, '^Save As$', file), /written/);
  while (await page.locator('#claims input').count()) {
    await page.locator('#claims input').first().click();
    await page.click('#deleteClaim');
  }
  assert.strictEqual(await dialog('importClaims', '^Open$', file), 'Claims imported: 2 added, 0 updated.');
  assert.strictEqual(await shown(), claims.flat().join('|'));
}

test('claims exported as CSV import back as the same claims', async () => {
  for (const claim of claims) await addClaim(page, claim);
  await roundTrip('exportCsv', 'claims.csv');
});

test('claims exported as XLSX import back as the same claims', () => roundTrip('exportXlsx', 'claims.xlsx'));

test('the import template, filled in, adds and updates claims', async () => {
  assert.strictEqual(await dialog('templateCsv', '^Save As$', 'template.csv'), 'CSV written.');
  const file = path.join(folder, 'template.csv');
  assert.strictEqual(fs.readFileSync(file, 'utf8'), '\ufeffClaim number,Patient,Date of birth,Date of injury,Employer\r\n');
  fs.appendFileSync(file, '0100,Bo Chen-Li,1975-05-06,2026-07-08,Zenith\r\n"0200","Cy ""CJ"" Dunn","1990-09-10","2026-11-12","Orbit,\nLabs"\n');
  assert.strictEqual(await dialog('importClaims', '^Open$', 'template.csv'), 'Claims imported: 1 added, 1 updated.');
  assert.deepStrictEqual((await page.evaluate(() => window.snapshotForClose().claims)).slice(1),
    [{ claimNumber: '0100', patient: 'Bo Chen-Li', birthDate: '1975-05-06', injuryDate: '2026-07-08', employer: 'Zenith' },
     { claimNumber: '0200', patient: 'Cy "CJ" Dunn', birthDate: '1990-09-10', injuryDate: '2026-11-12', employer: 'Orbit,\nLabs' }]);
});

test('a CSV that is not UTF-8 is refused', async () => {
  fs.writeFileSync(path.join(folder, 'latin1.csv'), Buffer.from('Claim number,Patient\r\n0300,Jos\xe9\r\n', 'latin1'));
  const before = await shown();
  assert.match(await dialog('importClaims', '^Open$', 'latin1.csv'), /translate bytes/);
  assert.strictEqual(await shown(), before);
});

test('an official link runs the system opener with its address', async () => {
  await page.click('[data-link="PR-2"]');
  assert.strictEqual(await until('the opener', () => fs.existsSync(opened) && fs.readFileSync(opened, 'utf8')), 'https://www.dir.ca.gov/dwc/PR-2.pdf\n');
  assert.strictEqual(await page.textContent('#status'), 'Opened PR-2.');
});
