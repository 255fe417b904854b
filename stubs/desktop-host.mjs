// Stand-in for the FENVODEX Stream server's desktop host (desktop-host.mjs), another program that is not in this
// repository: an HTTP server on 127.0.0.1 that tells the tray its settings page and serves it, with no packages.
import http from 'node:http';
import readline from 'node:readline';

const data = process.env.FENVODEX_DATA_DIR ?? '';
const escape = (text) => text.replace(/[&<>"]/g, (c) => `&#${c.charCodeAt(0)};`);
const server = http.createServer((request, response) => {
  console.error(`${request.method} ${request.url}`);
  if (request.method === 'GET' && request.url === '/server') {
    response.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    response.end(`<!doctype html>
<html><head><title>FENVODEX Stream Server</title></head>
<body><h1>FENVODEX Stream Server</h1>
<p>Data folder: ${escape(data)}</p>
<p><a href="https://app.dcostream.example/" target="_blank">Open streaming app</a></p>
<p><a href="https://dcostream.example/">dcostream.example</a></p>
</body></html>`);
  } else {
    response.writeHead(404, { 'Content-Type': 'text/plain; charset=utf-8' });
    response.end('Not found');
  }
});
server.listen(0, '127.0.0.1', () => {
  const url = `http://127.0.0.1:${server.address().port}/server`;
  console.log(JSON.stringify({ url }));
  console.error(`listening on ${url}`);
});
const stop = () => { server.close(); process.exit(0); };
readline.createInterface({ input: process.stdin })
  .on('line', (line) => { if (line.trim() === 'stop') stop(); })
  .on('close', stop);
