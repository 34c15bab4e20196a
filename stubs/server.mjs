// Stand-in for the Label Automator server (the product's own Node.js server,
// which is not part of this code). It does only what the service and the
// window use of it: /api/hello, a page with the window's messages, desk.key,
// the port from settings.json, exit code 3 for a port in use, and "stop" on
// its input when AUTOMATOR_STDIN_STOP=1.
import http from 'node:http';
import fs from 'node:fs';
import path from 'node:path';
import crypto from 'node:crypto';
import readline from 'node:readline';

const dataDir = process.env.AUTOMATOR_DATA || path.join(
  process.platform === 'win32' ? process.env.ProgramData : '/usr/share', 'Dorsatec', 'Label Automator');
fs.mkdirSync(dataDir, { recursive: true });

let port = 8765;
try { port = JSON.parse(fs.readFileSync(path.join(dataDir, 'settings.json'), 'utf8')).port || port; } catch {}

const keyFile = path.join(dataDir, 'desk.key');
if (!fs.existsSync(keyFile)) fs.writeFileSync(keyFile, crypto.randomBytes(16).toString('hex'));

const page = `<!doctype html><html><head><meta charset="utf-8"></head><body>
<h1>Dorsatec Label Automator</h1>
<p>The labels of this desk are printed from here.</p>
<button onclick="chrome.webview.postMessage(${JSON.stringify('pick-folder:' + dataDir).replace(/"/g, "'")})">Choose folder</button>
<button onclick="chrome.webview.postMessage('restart-service')">Restart the service</button>
<button onclick="chrome.webview.postMessage('stop-service')">Stop the service</button>
<a href="https://www.dorsatec.com/" target="_blank">Help</a>
<p id="file"></p>
<script>window.__openFile = (name, b64) => { document.getElementById('file').textContent = name + ', ' + atob(b64).length + ' bytes'; };</script>
</body></html>`;

const server = http.createServer((req, res) => {
  const url = req.url.split(/[?#]/)[0];
  if (req.method === 'GET' && url === '/api/hello') { res.writeHead(200, { 'Content-Type': 'application/json' }); res.end('{"hello":"Label Automator"}'); }
  else if (req.method === 'GET' && url === '/') { res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' }); res.end(page); }
  else { res.writeHead(404); res.end(); }
});

server.on('error', (err) => {
  console.error('Label Automator server: ' + err.message);
  process.exit(err.code === 'EADDRINUSE' ? 3 : 1);
});

server.listen(port, 'localhost', () => console.log('Label Automator server listening on http://localhost:' + port + '/'));

function stop() {
  server.close(() => { console.log('Label Automator server stopped.'); process.exit(0); });
  server.closeAllConnections();
}

if (process.env.AUTOMATOR_STDIN_STOP === '1')
  readline.createInterface({ input: process.stdin }).on('line', (line) => { if (line.trim() === 'stop') stop(); });
