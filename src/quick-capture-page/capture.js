// The quick capture page: a note's text and files, sent through QuickCaptureController (/quick-capture/api).
// Every call carries the boot token from the page's address, and the account the note is composed for.
const token = new URLSearchParams(location.search).get('token');
const maxFiles = 10;
const $ = id => document.getElementById(id);
let user = null, noteId = crypto.randomUUID(), files = [], unsent = null;

async function call(method, path, body, headers = {}) {
  headers['X-QuickCapture-Token'] = token;
  if (user) headers['X-QuickCapture-User'] = user;
  if (body !== undefined && !(body instanceof Blob)) { headers['Content-Type'] = 'application/json'; body = JSON.stringify(body); }
  const response = await fetch('api/' + path, { method, headers, body });
  const text = await response.text();
  if (!response.ok) throw new Error(text.replace(/^"|"$/g, '') || response.status + ' ' + response.statusText);
  return text ? JSON.parse(text) : null;
}

function say(text, ok) { $('message').textContent = text; $('message').className = ok ? 'ok' : ''; }
const attempt = action => async (...args) => { try { await action(...args); } catch (e) { say(e.message); } };

// The tray's badge follows whether a note waits to be sent.
async function reportUnsent() {
  const now = $('text').value.trim() !== '' || files.length > 0;
  if (now !== unsent) { unsent = now; await call('POST', 'unsent', { hasUnsent: now }); }
}

function showFiles() {
  $('files').replaceChildren(...files.map(file => {
    const name = Object.assign(document.createElement('input'), { value: file.name });
    name.onchange = attempt(async () => { file.name = (await call('PATCH', 'files/' + file.id, { name: name.value })).name; name.value = file.name; });
    const remove = Object.assign(document.createElement('button'), { type: 'button', textContent: 'Remove' });
    remove.onclick = attempt(async () => { await call('DELETE', 'files/' + file.id); files = files.filter(f => f !== file); showFiles(); await reportUnsent(); });
    const row = document.createElement('li');
    row.append(name, remove);
    return row;
  }));
}

async function attach(list) {
  for (const file of list) {
    if (files.length >= maxFiles) throw new Error(`A note takes at most ${maxFiles} files.`);
    const id = crypto.randomUUID();
    const state = await call('PUT', 'files/' + id, file, { 'X-QuickCapture-Note': noteId, 'X-QuickCapture-Name': encodeURIComponent(file.name), 'Content-Type': file.type || 'application/octet-stream' });
    files.push({ id, name: state.name });
  }
  showFiles();
  await reportUnsent();
}

function addLink(link) {
  const a = Object.assign(document.createElement('a'), { href: link.url, textContent: link.title || link.url });
  a.onclick = attempt(async e => { e.preventDefault(); await call('POST', 'open-url', { url: link.url }); });
  $('links').append(a);
}

// What other apps shared waits in the mailbox: its text and links join the note, its files are attached.
async function takeShared() {
  const shared = await call('GET', 'shared');
  if (shared) {
    const text = [shared.text, ...shared.links.map(l => l.url)].filter(t => t).join('\n');
    $('text').value = [$('text').value, text].filter(t => t.trim()).join('\n\n');
    shared.links.forEach(addLink);
    await call('POST', 'shared/done', { ids: shared.id });
  }
  const incoming = await call('POST', 'files/incoming', { clientNoteId: noteId, room: maxFiles - files.length });
  if (incoming) {
    files.push(...incoming.files.map(f => ({ id: f.id, name: f.name })));
    showFiles();
    say([incoming.skipped && `${incoming.skipped} file(s) could not be attached.`, incoming.folders && `${incoming.folders} folder(s) are not attachments.`].filter(t => t).join(' '));
  }
  await reportUnsent();
}

async function send() {
  await call('POST', 'note', { clientNoteId: noteId, text: $('text').value, fileIds: files.map(f => f.id) });
  $('text').value = '';
  $('links').replaceChildren();
  files = [];
  noteId = crypto.randomUUID();
  showFiles();
  await reportUnsent();
  say('Sent.', true);
}

$('send').onclick = attempt(send);
$('text').oninput = attempt(reportUnsent);
$('text').onkeydown = e => { if (e.key === 'Enter' && (e.ctrlKey || e.metaKey)) $('send').click(); };
$('file-input').onchange = attempt(async () => { await attach([...$('file-input').files]); $('file-input').value = ''; });
$('show-main').onclick = attempt(() => call('POST', 'show-main'));
$('on-top').onchange = attempt(() => call('POST', 'always-on-top', { enabled: $('on-top').checked }));
document.ondragover = e => { e.preventDefault(); document.body.classList.add('dragging'); };
document.ondragleave = () => document.body.classList.remove('dragging');
document.ondrop = attempt(async e => { e.preventDefault(); document.body.classList.remove('dragging'); await attach([...e.dataTransfer.files]); });
window.addEventListener('qn-shared', attempt(takeShared));

attempt(async () => {
  const boot = await call('GET', 'boot');
  user = boot.userId;
  $('account').textContent = boot.signedIn ? (boot.email || 'Signed in') : 'Not signed in';
  await takeShared();
})();
