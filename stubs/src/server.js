// Stand-in for the workbench service (src/server.js in the workbench root), plain Node.js with
// no packages. It serves what the launcher uses: GET /api/health, POST /api/shutdown with the
// token it writes to data/.shutdown-token, and a small workbench page at /.
'use strict';
const http = require('http');
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');

const port = Number(process.env.PE_PORT || 8798);
const token = crypto.randomBytes(16).toString('hex');
const page = '<!doctype html>\n<html><head><meta charset="utf-8"><title>PE-Workbench</title></head>\n' +
  '<body><h1>药物经济学工作台</h1>\n<p>Stand-in service on port ' + port + '.</p></body></html>\n';

function reply(res, status, type, body) {
  res.writeHead(status, { 'Content-Type': type });
  res.end(body);
}

const server = http.createServer((req, res) => {
  console.log(req.method + ' ' + req.url);
  if (req.method === 'GET' && req.url === '/api/health') return reply(res, 200, 'application/json', '{"ok":true}');
  if (req.method === 'GET' && req.url === '/') return reply(res, 200, 'text/html; charset=utf-8', page);
  if (req.method === 'POST' && req.url === '/api/shutdown') {
    let body = '';
    req.on('data', (chunk) => { body += chunk; });
    req.on('end', () => {
      let given = null;
      try { given = JSON.parse(body).token; } catch (e) { console.error('shutdown: bad body: ' + e.message); }
      if (given !== token) return reply(res, 403, 'application/json', '{"ok":false}');
      console.log('shutdown requested');
      res.on('finish', () => process.exit(0));
      reply(res, 200, 'application/json', '{"ok":true}');
    });
    return;
  }
  reply(res, 404, 'text/plain', 'not found');
});

server.on('error', (err) => {
  console.error('server error: ' + err.message);
  process.exit(1);
});

server.listen(port, '127.0.0.1', () => {
  fs.mkdirSync('data', { recursive: true });
  fs.writeFileSync(path.join('data', '.shutdown-token'), token);
  console.log('workbench stand-in listening on 127.0.0.1:' + port + ' PE_BUILTIN_ACCOUNTS=' +
    process.env.PE_BUILTIN_ACCOUNTS + ' PE_OPEN_BROWSER=' + process.env.PE_OPEN_BROWSER);
});
