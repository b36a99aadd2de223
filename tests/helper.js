// Runs the built program as a user would: under the display that the test command starts, with
// HOME in a throwaway folder, the page driven over Chromium's DevTools port, and Mono's dialogs
// answered by typing into them.
const { spawn, execFileSync } = require('node:child_process');
const fs = require('node:fs'), os = require('node:os'), path = require('node:path');
const { chromium } = require('playwright-core');

const exe = path.join(__dirname, '..', 'src', 'bin', 'Release', 'net48', 'WorkersComp.exe');
const sleep = ms => new Promise(r => setTimeout(r, ms));
const tempDir = name => fs.mkdtempSync(path.join(os.tmpdir(), name + '-'));
const records = home => path.join(home, '.local', 'share', 'LANRERIA', 'CAWorkersCompStudio');

function run(home, args = [], env = {}) {
  const proc = spawn('mono', [exe, ...args], { env: { ...process.env, ...env, HOME: home }, stdio: 'ignore' });
  proc.exited = new Promise(r => proc.on('exit', code => r(code)));
  return proc;
}

async function until(what, test, ms = 60000) {
  for (const end = Date.now() + ms; Date.now() < end; await sleep(200)) {
    const value = await test();
    if (value) return value;
  }
  throw new Error('Timed out waiting for ' + what);
}

const xdo = (...args) => execFileSync('xdotool', args, { encoding: 'utf8', stdio: ['ignore', 'pipe', 'ignore'] }).trim();
const findWindow = name => until(`window ${name}`, () => { try { return xdo('search', '--name', name).split('\n')[0]; } catch { return ''; } });

async function focus(name) {
  const window = await findWindow(name);
  await sleep(500);
  xdo('windowfocus', '--sync', window);
}

// Focuses the window of that title and presses a key.
const press = (name, key) => focus(name).then(() => xdo('key', key));

// Types each text into the window of that title, Tab between them, then Return.
async function answer(name, ...texts) {
  await focus(name);
  texts.forEach((text, i) => { if (i) xdo('key', 'Tab'); xdo('type', '--delay', '10', text); });
  xdo('key', 'Return');
}

// Starts the program and connects to its page once it has asked for licenseInfo and load.
async function open(home, env = {}) {
  const portFile = path.join(records(home), 'Browser', 'DevToolsActivePort');
  fs.rmSync(portFile, { force: true });
  const proc = run(home, [], env);
  const port = await until('DevToolsActivePort', () => fs.existsSync(portFile) && fs.readFileSync(portFile, 'utf8').split('\n')[0]);
  const browser = await chromium.connectOverCDP(`http://127.0.0.1:${port}`);
  const page = await until('the studio page', () => browser.contexts()[0].pages().find(p => p.url().endsWith('/index.html')));
  await page.waitForFunction(() => !/…$/.test(document.getElementById('status')?.textContent ?? '…'), null, { timeout: 60000 });
  return { proc, browser, page };
}

// Closes a window as its close button does.
const closeWindow = async name => execFileSync('python3', [path.join(__dirname, 'close-window.py'), await findWindow(name)]);

// Closes the main window and waits for the program to end.
async function close(app) {
  await closeWindow('^California Workers');
  await app.proc.exited;
  await app.browser.close().catch(() => {});
}

// Clicks a button, answers each dialog it opens in turn ([title, ...texts to type]) and waits for
// the status line to settle.
async function click(page, id, ...dialogs) {
  await page.click('#' + id);
  for (const [title, ...texts] of dialogs) await answer(title, ...texts);
  await page.waitForFunction(() => document.getElementById('status').textContent !== 'Working…', null, { timeout: 60000 });
  return page.textContent('#status');
}

// Adds a claim and fills its fields in order.
async function addClaim(page, values) {
  await page.click('#addClaim');
  const inputs = page.locator('#claims tbody tr').last().locator('input');
  for (const [i, value] of values.entries()) await inputs.nth(i).fill(value);
}

// Adds a report of that form and details to the selected claim.
async function addReport(page, form, details) {
  await page.click('#addReport');
  const report = page.locator('#reports tbody tr').last();
  await report.locator('select').selectOption(form);
  await report.locator('textarea').fill(details);
}

module.exports = { exe, sleep, tempDir, records, run, until, press, answer, open, closeWindow, close, click, addClaim, addReport };
