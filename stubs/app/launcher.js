// Stand-in for the store's local server (app/launcher.js), another program that is not in this
// repository: it answers what the launcher calls, on 127.0.0.1 and the port in LAUNCHER_PORT.
const http = require('http'), fs = require('fs'), path = require('path');
const porta = Number(process.env.LAUNCHER_PORT);
let versao = '0';
try { versao = JSON.parse(fs.readFileSync(path.join(__dirname, 'version.json'), 'utf8')).versao; } catch (e) { }

const pagina = `<!doctype html><html><head><meta charset="utf-8"><title>Lorravel Games</title>
<style>body { margin: 0; background: #070605; color: #f5c542; font-family: sans-serif; }
#barra { display: flex; align-items: center; padding: 6px 10px; background: #261f0e; }
#barra span { flex: 1; } body.maximizada #barra { background: #3a2e0e; }</style></head>
<body><div id="barra"><span>Lorravel Games</span>
<button data-msg="min">_</button><button data-msg="max">[ ]</button><button data-msg="close">X</button></div>
<p>Loja Lorravel Games (servidor local ${versao})</p>
<p><a href="https://lorravel.example/" target="_blank">Site da Lorravel</a></p>
<script>
const enviar = (m) => window.chrome.webview.postMessage(m);
document.getElementById('barra').addEventListener('mousedown', (e) => {
  if (e.target.dataset.msg) enviar(e.target.dataset.msg); else enviar('drag');
});
window.chrome.webview.addEventListener('message', (e) => document.body.classList.toggle('maximizada', e.data === 'maximizada'));
</script></body></html>`;

http.createServer((req, res) => {
  if (req.url === '/l/estado') {
    res.writeHead(200, { 'Content-Type': 'application/json' });
    return res.end(JSON.stringify({ porta, versao, pid: process.pid }));
  }
  if (req.url === '/') { res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' }); return res.end(pagina); }
  res.writeHead(404); res.end();
}).listen(porta, '127.0.0.1');
