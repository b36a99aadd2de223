const test = require('node:test');
const assert = require('node:assert');
const { execFileSync } = require('node:child_process');
const fs = require('node:fs'), path = require('node:path');
const { tempDir, run } = require('./helper');

test('--self-test passes its native checks and fills every form and the packet', async () => {
  const dir = path.join(tempDir('wc-selftest'), 'out');
  assert.strictEqual(await run(tempDir('wc-home'), ['--self-test', dir]).exited, 0);
  assert.match(fs.readFileSync(path.join(dir, 'native-results.txt'), 'utf8'), /^PASS/);
  assert.match(fs.readFileSync(path.join(dir, 'result.txt'), 'utf8'), /^PASS/);
  for (const type of ['PR-2', 'PR-3', 'PR-4', '5021', 'RFA', '10133.36', 'combined'])
    assert.match(execFileSync('pdftotext', [path.join(dir, type + '-synthetic.pdf'), '-'], { encoding: 'utf8' }), /Patient: Synthetic Patient/);
  assert.match(execFileSync('pdfinfo', [path.join(dir, 'combined-synthetic.pdf')], { encoding: 'utf8' }), /Pages:\s+6\n/);
});
