const test = require('node:test');
const assert = require('node:assert');
const fs = require('node:fs'), path = require('node:path');
const { tempDir, run } = require('./helper');

test('--self-test runs the native checks and reports them', async () => {
  const dir = path.join(tempDir('wc-selftest'), 'out');
  await run(tempDir('wc-home'), ['--self-test', dir]).exited;
  assert.match(fs.readFileSync(path.join(dir, 'native-results.txt'), 'utf8'), /^PASS/);
});
