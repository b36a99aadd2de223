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

module.exports = { exe, sleep, tempDir, records, run, until };
