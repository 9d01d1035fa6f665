// Stand-in for the plug-in's companion server, bound to 127.0.0.1. It is not that server:
// - WebSocket at /websocket/: prints each message received as one JSON line on stdout, and
//   sends each line typed on stdin to every connected client.
// - HTTP /updates/<file>: the files of the folder given with --updates (version.json and the
//   plug-in file).
// - HTTP /metas/catalog.json: the listing of the folder given with --metas (path and git blob
//   sha of each file, nested folders included); /metas/files/<path> serves a file's bytes.
//
//   node server.js --port 8765 [--updates DIR] [--metas DIR]
'use strict';
const http = require('http');
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');
const readline = require('readline');
const { WebSocketServer } = require('ws');

const opts = {};
for (let i = 2; i < process.argv.length; i += 2) opts[process.argv[i].replace(/^--/, '')] = process.argv[i + 1];
const port = Number(opts.port || 8765);

function blobSha(bytes) {
  return crypto.createHash('sha1').update(`blob ${bytes.length}\0`).update(bytes).digest('hex');
}

function listing(root, dir = '') {
  return fs.readdirSync(path.join(root, dir), { withFileTypes: true }).flatMap((e) => {
    const rel = dir ? `${dir}/${e.name}` : e.name;
    if (e.isDirectory()) return listing(root, rel);
    return [{ path: rel, sha: blobSha(fs.readFileSync(path.join(root, rel))) }];
  });
}

// A file inside root, or null when the request would leave it.
function inside(root, rel) {
  const full = path.resolve(root, decodeURIComponent(rel));
  return full.startsWith(path.resolve(root) + path.sep) && fs.existsSync(full) && fs.statSync(full).isFile() ? full : null;
}

function serveFile(res, file) {
  if (!file) { res.writeHead(404); res.end('not found'); return; }
  const bytes = fs.readFileSync(file);
  res.writeHead(200, { 'Content-Length': bytes.length });
  res.end(bytes);
}

const server = http.createServer((req, res) => {
  const url = req.url.split('?')[0];
  if (opts.updates && url.startsWith('/updates/')) return serveFile(res, inside(opts.updates, url.slice('/updates/'.length)));
  if (opts.metas && url === '/metas/catalog.json') {
    res.writeHead(200, { 'Content-Type': 'application/json' });
    return res.end(JSON.stringify(listing(opts.metas)));
  }
  if (opts.metas && url.startsWith('/metas/files/')) return serveFile(res, inside(opts.metas, url.slice('/metas/files/'.length)));
  res.writeHead(404);
  res.end('not found');
});

const wss = new WebSocketServer({ server, path: '/websocket/' });
wss.on('connection', (socket, req) => {
  console.log(JSON.stringify({ connected: true, secret: req.headers['x-plugin-secret'] || null }));
  socket.on('message', (data) => {
    let msg;
    try { msg = JSON.parse(data.toString()); } catch { msg = { text: data.toString() }; }
    console.log(JSON.stringify(msg));
  });
});

readline.createInterface({ input: process.stdin }).on('line', (line) => {
  for (const client of wss.clients) if (client.readyState === 1) client.send(line);
});

server.listen(port, '127.0.0.1', () => console.error(`companion server stand-in on 127.0.0.1:${port}`));
