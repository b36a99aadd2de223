const test = require('node:test');
const assert = require('node:assert');
const { execFileSync } = require('node:child_process');
const path = require('node:path');
const { tempDir, until, open, closeWindow, close, click, addClaim, addReport } = require('./helper');

const home = tempDir('wc-output'), folder = tempDir('wc-pdfs');
const text = file => execFileSync('pdftotext', [file, '-'], { encoding: 'utf8' });
const pages = file => Number(/Pages:\s+(\d+)/.exec(execFileSync('pdfinfo', [file], { encoding: 'utf8' }))[1]);

const saveAs = (page, button, name) => click(page, button, ['^Save As$', path.join(folder, name)]);

test('form PDFs, packets and the report PDF hold the data entered', async () => {
  const app = await open(home), { page } = app;
  await page.fill('#practice-name', 'Valley Clinic');
  await addClaim(page, ['00123', 'Ana Ruiz', '1980-01-02', '2026-03-04', 'Acme']);
  await addReport(page, 'PR-4', 'Left wrist strain.');
  await addReport(page, 'RFA', 'Physical therapy twice weekly.');
  assert.strictEqual(await saveAs(page, 'formPdf', 'form.pdf'), 'Form PDF saved.');
  assert.match(text(path.join(folder, 'form.pdf')), /Form: RFA[\s\S]*Practice: Valley Clinic[\s\S]*Patient: Ana Ruiz[\s\S]*Physical therapy twice weekly\./);
  assert.strictEqual(await saveAs(page, 'packetPdf', 'packet.pdf'), 'Packet saved.');
  assert.strictEqual(pages(path.join(folder, 'packet.pdf')), 2);
  assert.match(text(path.join(folder, 'packet.pdf')), /Form: PR-4[\s\S]*Left wrist strain\.[\s\S]*Form: RFA/);
  assert.strictEqual(await saveAs(page, 'reportPdf', 'report.pdf'), 'Report PDF saved.');
  const report = text(path.join(folder, 'report.pdf'));
  assert.match(report, /RFA medical report[\s\S]*Valley Clinic[\s\S]*Ana Ruiz[\s\S]*Physical therapy twice weekly\./);
  assert.doesNotMatch(report, /Add claim/);

  const printed = click(page, 'printPacket');
  const viewer = await until('the print window', () => app.browser.contexts()[0].pages().find(p => p.url().startsWith('https://print.studio.local/')));
  await viewer.waitForLoadState();
  await closeWindow('^Print medical reports$');
  assert.strictEqual(await printed, 'Print window closed.');
  await close(app);
});

test('once the evaluation has ended, every output is refused', async () => {
  for (let launch = 2; launch <= 5; launch++) await close(await open(home));
  const app = await open(home), { page } = app;
  await page.locator('#claims input').first().click();
  await page.locator('#reports textarea').first().click();
  for (const button of ['formPdf', 'reportPdf', 'packetPdf', 'printPacket'])
    assert.match(await click(page, button), /^Evaluation or registration expired/);
  await close(app);
});
