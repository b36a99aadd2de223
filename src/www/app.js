// The studio page: keeps the records, sends the host one request at a time and shows its replies.
const $ = id => document.getElementById(id);
const CLAIM_FIELDS = [['claimNumber'], ['patient'], ['birthDate', 'date'], ['injuryDate', 'date'], ['employer']];
const PRACTICE_FIELDS = ['name', 'address', 'phone'];
const newClaim = () => Object.fromEntries(CLAIM_FIELDS.map(([key]) => [key, '']));
const HEADERS = ['Claim number', 'Patient', 'Date of birth', 'Date of injury', 'Employer'];
const REPORT_FIELDS = [['form', 'form'], ['date', 'date'], ['details', 'details']];
let records = { version: 1, practice: {}, claims: [], reports: [] }, claim = null, report = null;

let lastId = 0, running = 0, queue = Promise.resolve();
const waiting = new Map();
window.chrome.webview.addEventListener('message', ({ data }) => {
  const reply = waiting.get(data.id);
  if (!reply) return;
  waiting.delete(data.id);
  if (data.ok) reply.resolve(data.data); else reply.reject(new Error(data.error));
});

function request(action, payload = null) {
  running++;
  const result = queue.then(() => new Promise((resolve, reject) => {
    const id = String(++lastId);
    waiting.set(id, { resolve, reject });
    window.chrome.webview.postMessage({ id, action, payload });
  }));
  queue = result.catch(() => {});
  return result.finally(() => running--);
}

function status(text, error = false) {
  $('status').textContent = text;
  $('status').classList.toggle('error', error);
}

async function act(work) {
  status('Working…');
  try { status(await work() || 'Done.'); } catch (error) { status(error.message, true); }
}

window.snapshotForClose = () => running ? null : records;

function showLicense(info) {
  $('userId').textContent = info.userId;
  $('licenseState').textContent = !info.clockOk ? 'The system date is wrong: correct it to register or make reports.'
    : info.registered ? `Registered until ${info.expires}.`
    : info.canOutput ? `Evaluation: ${info.remaining} launches remaining after this one.`
    : 'Evaluation ended. Register to make reports; records and backups stay open.';
}

function field(item, key, kind) {
  const input = document.createElement(kind === 'form' ? 'select' : kind === 'details' ? 'textarea' : 'input');
  if (kind === 'form') input.append(...FORMS.map(name => new Option(name)));
  if (kind === 'date') input.type = 'date';
  input.value = item[key] || '';
  input.addEventListener('input', () => {
    if (key === 'claimNumber') for (const r of records.reports) if (r.claimNumber === item[key]) r.claimNumber = input.value;
    item[key] = input.value;
  });
  return input;
}

function table(id, items, fields, pick) {
  $(id).tBodies[0].replaceChildren(...items.map(item => {
    const row = document.createElement('tr');
    row.item = item;
    for (const [key, kind] of fields) row.insertCell().append(field(item, key, kind));
    row.addEventListener('focusin', () => pick(item));
    return row;
  }));
}

function mark(id, selected) {
  for (const row of $(id).tBodies[0].rows) row.classList.toggle('selected', row.item === selected);
}

const claimReports = () => records.reports.filter(r => claim && r.claimNumber === claim.claimNumber);

function pickReport(item) { report = item; mark('reports', report); }

function pickClaim(item) {
  if (claim !== item) { claim = item; report = null; showReports(); }
  mark('claims', claim);
}

function showReports() {
  table('reports', claimReports(), REPORT_FIELDS, pickReport);
  mark('reports', report);
}

function render() {
  for (const key of PRACTICE_FIELDS) $('practice-' + key).value = records.practice[key] || '';
  table('claims', records.claims, CLAIM_FIELDS, pickClaim);
  mark('claims', claim);
  showReports();
}

for (const key of PRACTICE_FIELDS)
  $('practice-' + key).addEventListener('input', e => { records.practice[key] = e.target.value; });

$('addClaim').onclick = () => {
  claim = newClaim();
  records.claims.push(claim);
  report = null;
  render();
  $('claims').tBodies[0].lastChild.querySelector('input').focus();
};
$('deleteClaim').onclick = () => {
  if (!claim) return status('Select a claim first.', true);
  records.reports = records.reports.filter(r => r.claimNumber !== claim.claimNumber);
  records.claims = records.claims.filter(c => c !== claim);
  claim = report = null;
  render();
};
$('addReport').onclick = () => {
  if (!claim) return status('Select a claim first.', true);
  report = { id: crypto.randomUUID(), claimNumber: claim.claimNumber, form: FORMS[0], date: new Date().toISOString().slice(0, 10), details: '' };
  records.reports.push(report);
  showReports();
  $('reports').tBodies[0].lastChild.querySelector('select').focus();
};
$('deleteReport').onclick = () => {
  if (!report) return status('Select a report first.', true);
  records.reports = records.reports.filter(r => r !== report);
  report = null;
  showReports();
};

function parseCsv(text) {
  const rows = [[]];
  let value = '', quoted = false;
  for (let i = 0; i < text.length; i++) {
    const c = text[i];
    if (quoted) {
      if (c !== '"') value += c;
      else if (text[i + 1] === '"') { value += '"'; i++; }
      else quoted = false;
    } else if (c === '"') quoted = true;
    else if (c === ',') { rows.at(-1).push(value); value = ''; }
    else if (c === '\r' || c === '\n') {
      if (c === '\r' && text[i + 1] === '\n') i++;
      rows.at(-1).push(value); value = ''; rows.push([]);
    } else value += c;
  }
  rows.at(-1).push(value);
  return rows.filter(row => row.some(v => v !== ''));
}

function importClaims([header = [], ...rows]) {
  const keys = header.map(name => CLAIM_FIELDS[HEADERS.indexOf(name.trim())]?.[0]);
  if (!keys.includes('claimNumber')) throw new Error('The first row must name the columns, Claim number among them.');
  let added = 0, updated = 0;
  for (const row of rows) {
    const values = {};
    keys.forEach((key, i) => { if (key) values[key] = row[i] ?? ''; });
    const existing = records.claims.find(c => c.claimNumber === values.claimNumber);
    if (existing) { Object.assign(existing, values); updated++; }
    else { records.claims.push({ ...newClaim(), ...values }); added++; }
  }
  render();
  return `Claims imported: ${added} added, ${updated} updated.`;
}

const claimRows = template => [HEADERS, ...(template ? [] : records.claims.map(c => CLAIM_FIELDS.map(([key]) => c[key] || '')))];
const csv = rows => rows.map(row => row.map(v => /[",\r\n]/.test(v) ? `"${v.replace(/"/g, '""')}"` : v).join(',')).join('\r\n') + '\r\n';

$('importClaims').onclick = () => act(async () => {
  const file = await request('importClaims');
  return !file ? 'Import cancelled.' : importClaims(file.kind === 'csv' ? parseCsv(file.text) : file.rows);
});
for (const [id, template] of [['exportCsv', false], ['templateCsv', true]])
  $(id).onclick = () => act(async () => await request('claimsCsv', { text: csv(claimRows(template)), template }) ? 'CSV written.' : 'Cancelled.');
for (const [id, template] of [['exportXlsx', false], ['templateXlsx', true]])
  $(id).onclick = () => act(async () => await request('claimsXlsx', { rows: claimRows(template), template }) ? 'Workbook written.' : 'Cancelled.');
for (const button of document.querySelectorAll('[data-link]'))
  button.onclick = () => act(async () => { await request('official', button.dataset.link); return `Opened ${button.textContent}.`; });

function selectedReport() {
  if (!report) throw new Error('Select a report first.');
  return report;
}

const fill = async item => Forms.fill(Forms.fromBase64(await request('template', item.form)), records.practice, claim, item);

async function packet() {
  const reports = claimReports();
  if (!reports.length) throw new Error('The selected claim has no reports.');
  const filled = [];
  for (const item of reports) filled.push(await fill(item));
  return Forms.toBase64(await Forms.merge(filled));
}

$('formPdf').onclick = () => act(async () => {
  const item = selectedReport();
  return await request('officialPdf', { type: item.form, bytes: Forms.toBase64(await fill(item)) }) ? 'Form PDF saved.' : 'Cancelled.';
});
$('packetPdf').onclick = () => act(async () => (await request('packetPdf', { bytes: await packet() })).saved ? 'Packet saved.' : 'Cancelled.');
$('printPacket').onclick = () => act(async () => { await request('printPacket', { bytes: await packet() }); return 'Print window closed.'; });
$('reportPdf').onclick = () => act(async () => {
  const item = selectedReport(), practice = records.practice;
  const lines = [['Practice', practice.name], ['Address', practice.address], ['Phone', practice.phone], ['Patient', claim.patient],
    ['Date of birth', claim.birthDate], ['Claim number', claim.claimNumber], ['Date of injury', claim.injuryDate], ['Employer', claim.employer],
    ['Form', item.form], ['Report date', item.date]];
  const title = document.createElement('h1'), details = document.createElement('pre');
  title.textContent = `${item.form} medical report`;
  details.textContent = item.details || '';
  $('report').replaceChildren(title, ...lines.map(([name, value]) => {
    const line = document.createElement('p');
    line.textContent = `${name}: ${value || ''}`;
    return line;
  }), details);
  document.body.classList.add('printing');
  try { return await request('pdf') ? 'Report PDF saved.' : 'Cancelled.'; } finally { document.body.classList.remove('printing'); }
});

$('save').onclick = () => act(async () => (await request('save', records)).backupWarning
  ? 'Saved, but the daily recovery copy could not be written.' : 'Saved.');
for (const action of ['backup', 'portableBackup'])
  $(action).onclick = () => act(async () => await request(action, records) ? 'Backup written.' : 'Backup cancelled.');
for (const action of ['restore', 'portableRestore'])
  $(action).onclick = () => act(async () => {
    const restored = await request(action, records);
    if (restored === null) return 'Restore cancelled.';
    records = JSON.parse(restored);
    claim = report = null;
    render();
    return 'Records restored.';
  });
$('activate').onclick = () => act(async () => {
  showLicense(await request('activate', $('passcode').value));
  $('passcode').value = '';
  return 'Registered.';
});
$('removeLicense').onclick = () => act(async () => { showLicense(await request('removeLicense')); return 'Registration removed.'; });

act(async () => {
  showLicense(await request('licenseInfo'));
  const saved = await request('load');
  if (saved) records = JSON.parse(saved);
  render();
  $('records').disabled = false;
  return saved ? 'Records loaded.' : 'No saved records yet.';
});
