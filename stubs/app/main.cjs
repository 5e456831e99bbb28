/*
 * Stand-in for the Node.js application that WolfAppRestoreLite hosts. It serves one page on
 * 127.0.0.1, asks the window to navigate there, and speaks LiteWindow's line protocol, one JSON
 * object a line each way: the page's wolf.invoke calls become host messages, and their replies go
 * back to the page.
 */
'use strict';
const http = require('http');
const readline = require('readline');

// Runs in the page before its own scripts: wolf.invoke and wolf.dropFiles over chrome.webview.
const BRIDGE = `(() => {
  const waiting = new Map();
  let next = 0;
  chrome.webview.addEventListener('message', event => {
    const call = waiting.get(event.data.id);
    if (!call) return;
    waiting.delete(event.data.id);
    if ('error' in event.data) call.reject(new Error(event.data.error)); else call.resolve(event.data.value);
  });
  const send = (message, files) => new Promise((resolve, reject) => {
    message.id = ++next;
    waiting.set(message.id, { resolve, reject });
    if (files) chrome.webview.postMessageWithAdditionalObjects(message, files); else chrome.webview.postMessage(message);
  });
  window.wolf = {
    invoke: (action, payload) => send({ channel: 'wolf:invoke', action, payload }),
    dropFiles: files => send({ channel: 'wolf:drop-files' }, files)
  };
})();`;

const PAGE = `<!doctype html>
<html><head><meta charset="utf-8"><title>Wolf App Restore Lite</title></head>
<body style="margin:0;font:16px sans-serif;color:#eee;background:#141415">
<h1 style="margin:24px">Wolf App Restore Lite</h1>
<div id="drop" style="margin:24px;height:300px;border:2px dashed #888"></div>
<script>
const drop = document.getElementById('drop');
drop.addEventListener('dragover', event => event.preventDefault());
drop.addEventListener('drop', event => {
  event.preventDefault();
  wolf.dropFiles(event.dataTransfer.files).then(paths => { drop.textContent = paths.join('\\n'); }, error => { drop.textContent = error.message; });
});
</script>
</body></html>`;

const send = message => process.stdout.write(JSON.stringify(message) + '\n');
const replies = new Map();
let nextId = 0;
const native = (method, args) => new Promise((resolve, reject) => {
  const id = ++nextId;
  replies.set(id, { resolve, reject });
  send({ type: 'native', id, method, args });
});

// A page message: its answer carries the page's id, and the line starts exactly {"type":"page",.
function page(message) {
  const answer = promise => promise.then(value => send({ type: 'page', id: message.id, value }),
    error => send({ type: 'page', id: message.id, error: error.message }));
  if (message.channel === 'wolf:drop-files') answer(Promise.resolve(message.files));
  else if (message.action === 'native') answer(native(message.payload.method, message.payload.args));
  else if (['window', 'alert', 'exit'].includes(message.action)) {
    send({ ...message.payload, type: message.action });
    answer(Promise.resolve(null));
  } else answer(Promise.reject(new Error('Unknown action.')));
}

const server = http.createServer((request, response) => {
  if (request.url !== '/') { response.writeHead(404); response.end(); return; }
  response.writeHead(200, { 'content-type': 'text/html; charset=utf-8' });
  response.end(PAGE);
});
server.listen(0, '127.0.0.1', () => {
  const width = Math.min(1100, Number(process.env.WOLF_AREA_WIDTH) || 1100);
  const height = Math.min(760, Number(process.env.WOLF_AREA_HEIGHT) || 760);
  native('navigate', { url: `http://127.0.0.1:${server.address().port}/`, min: [Math.min(640, width), Math.min(480, height)],
    width, height, background: '#141415', script: BRIDGE }).catch(error => process.stderr.write(error.message + '\n'));
});

readline.createInterface({ input: process.stdin }).on('line', line => {
  const message = JSON.parse(line);
  if (message.type === 'reply' && replies.has(message.id)) {
    const call = replies.get(message.id);
    replies.delete(message.id);
    if ('error' in message) call.reject(new Error(message.error)); else call.resolve(message.value);
  } else if (message.type === 'page') page(message);
  else if (message.type === 'closing') { send({ type: 'exit', code: 0 }); process.exit(0); }
}).on('close', () => process.exit(0));
