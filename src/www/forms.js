// Shared by the studio page and the self-test page: names the official forms, fills a form's first
// page with the practice, claim and report, merges filled forms into one packet, and turns bytes to
// and from base64 for the host's messages. Needs pdf-lib.min.js.
const FORMS = ['PR-2', 'PR-3', 'PR-4', '5021', 'RFA', '10133.36'];
const Forms = (() => {
  const { PDFDocument, StandardFonts } = PDFLib;

  const text = (practice, claim, report) => [
    `Form: ${report.form}    Report date: ${report.date || ''}`,
    `Practice: ${practice.name || ''}`, `Address: ${practice.address || ''}`, `Phone: ${practice.phone || ''}`,
    `Claim number: ${claim.claimNumber || ''}`, `Patient: ${claim.patient || ''}`, `Date of birth: ${claim.birthDate || ''}`,
    `Date of injury: ${claim.injuryDate || ''}`, `Employer: ${claim.employer || ''}`, '', 'Details:', report.details || ''
  ].join('\n');

  async function fill(template, practice, claim, report) {
    const doc = await PDFDocument.load(template);
    const font = await doc.embedFont(StandardFonts.Helvetica);
    const page = doc.getPage(0), { width, height } = page.getSize();
    page.drawText(text(practice, claim, report), { x: 50, y: height - 60, size: 10, lineHeight: 14, maxWidth: width - 100, font });
    return doc.save();
  }

  async function merge(pdfs) {
    const packet = await PDFDocument.create();
    for (const bytes of pdfs) {
      const doc = await PDFDocument.load(bytes);
      for (const page of await packet.copyPages(doc, doc.getPageIndices())) packet.addPage(page);
    }
    return packet.save();
  }

  function toBase64(bytes) {
    let binary = '';
    for (let i = 0; i < bytes.length; i += 0x8000) binary += String.fromCharCode(...bytes.subarray(i, i + 0x8000));
    return btoa(binary);
  }

  const fromBase64 = base64 => Uint8Array.from(atob(base64), c => c.charCodeAt(0));

  return { fill, merge, toBase64, fromBase64 };
})();
