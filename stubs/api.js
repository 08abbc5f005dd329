// Stand-in for the local game API that `wrangler dev` serves on 127.0.0.1:2057 (MainForm.StartApi).
// The real API is a separate program that this repo does not hold. This one answers only the admin
// routes that the window calls, keeps its data in memory, and uses Node.js built-ins alone.
// Run: node stubs/api.js
'use strict';
const http = require('http');
const crypto = require('crypto');

const PREFIX = '/_recflare/admin/';
const FLAGS = ['isDeveloper', 'isModerator', 'hasPlus', 'hasStudio', 'isInfluencer'];
const accounts = [];
const bans = [];
let maintenance = null;

class Fail extends Error {
  constructor(status, message) { super(message); this.status = status; }
}

function hash(password) {
  const salt = crypto.randomBytes(8).toString('hex');
  return salt + ':' + crypto.createHash('sha256').update(salt + password).digest('hex');
}

function account(id) {
  const found = accounts.find((a) => a.accountId === Number(id));
  if (!found) throw new Fail(404, 'No account ' + id + '.');
  return found;
}

function utc(date) {
  return date.toISOString().slice(0, 16).replace('T', ' ') + ' UTC';
}

function inForce(ban) {
  return !ban.lifted && (ban.until === null || ban.until > new Date());
}

function publicAccount(a) {
  const row = Object.assign({}, a, { hasPassword: a.passwordHash !== null });
  delete row.passwordHash;
  return row;
}

// Each route takes the parsed body and the id from the path, and returns the reply object.
const routes = {
  'GET accounts': () => ({ accounts: accounts.map(publicAccount) }),
  'POST accounts': (b) => {
    const username = String(b.username || '');
    if (!username) throw new Fail(400, 'A username is required.');
    if (accounts.some((a) => a.username.toLowerCase() === username.toLowerCase())) {
      throw new Fail(409, 'The username ' + username + ' is taken.');
    }
    const a = { accountId: accounts.length + 1, username, displayName: username, isDeveloper: b.isDeveloper === true,
      isModerator: false, hasPlus: false, hasStudio: false, isInfluencer: false,
      passwordHash: b.password ? hash(String(b.password)) : null,
      level: 1, xp: 0, badge: -1, cheers: [], warnings: [], mute: null };
    accounts.push(a);
    return { accountId: a.accountId };
  },
  'POST accounts/:id/password': (b, id) => {
    if (!b.password) throw new Fail(400, 'A password is required.');
    account(id).passwordHash = hash(String(b.password));
    return {};
  },
  'POST accounts/:id/password/clear': (b, id) => {
    account(id).passwordHash = null;
    return {};
  },
  'POST accounts/:id/flags': (b, id) => {
    const a = account(id);
    const keys = Object.keys(b).filter((k) => FLAGS.includes(k) && typeof b[k] === 'boolean');
    if (keys.length === 0) throw new Fail(400, 'Send one of ' + FLAGS.join(', ') + ' as true or false.');
    keys.forEach((k) => { a[k] = b[k]; });
    return {};
  },
  'POST player/level': (b) => {
    const a = account(b.accountId);
    a.level = Number(b.level);
    a.xp = 0;
    return {};
  },
  'POST player/cheer': (b) => {
    account(b.accountId).cheers.push({ staffId: b.staffId, category: b.category, at: new Date().toISOString() });
    return {};
  },
  'POST player/badge': (b) => {
    account(b.accountId).badge = Number(b.category);
    return {};
  },
  'POST player/warn': (b) => {
    if (!b.reason) throw new Fail(400, 'A reason is required.');
    account(b.accountId).warnings.push({ staffId: b.staffId, reason: b.reason, note: b.note || '', at: new Date().toISOString() });
    return {};
  },
  'POST player/mute': (b) => {
    const a = account(b.accountId);
    a.mute = b.muted
      ? { staffId: b.staffId, minutes: b.durationMinutes, until: utc(new Date(Date.now() + b.durationMinutes * 60000)), reason: b.reason || '' }
      : null;
    return {};
  },
  'POST bans': (b) => {
    const a = account(b.accountId);
    const until = b.permanent ? null : new Date(Date.now() + ((b.days || 0) * 24 + (b.hours || 0)) * 3600000);
    bans.push({ id: bans.length + 1, accountId: a.accountId, staffId: b.staffId, until, reason: b.reason || '', lifted: false });
    return { until: until === null ? '' : utc(until) };
  },
  'GET bans': () => ({
    bans: bans.filter(inForce).map((x) => ({ id: x.id, accountId: x.accountId, username: account(x.accountId).username,
      until: x.until === null ? '' : utc(x.until), reason: x.reason })),
  }),
  'POST unban': (b) => {
    const a = account(b.accountId);
    const lifting = bans.filter((x) => x.accountId === a.accountId && inForce(x));
    lifting.forEach((x) => { x.lifted = true; });
    return { lifted: lifting.length };
  },
  'POST maintenance': (b) => {
    maintenance = b.cancel ? null : { minutes: Number(b.minutes), sentAt: new Date().toISOString() };
    // No game client connects to this stand-in, so the notice reaches nobody.
    return { delivered: 0 };
  },
};

function route(method, path) {
  if (path === '/') return () => ({ ok: true, maintenance });
  if (!path.startsWith(PREFIX)) return null;
  // The account routes carry the id in the path: accounts/{id}/password and the like.
  const rest = path.slice(PREFIX.length);
  const m = /^accounts\/(\d+)\//.exec(rest);
  const handler = routes[method + ' ' + (m ? 'accounts/:id/' + rest.slice(m[0].length) : rest)];
  return handler ? (body) => handler(body, m ? m[1] : null) : null;
}

const server = http.createServer((req, res) => {
  let text = '';
  req.on('data', (chunk) => { text += chunk; });
  req.on('end', () => {
    let status = 200;
    let reply;
    try {
      const handler = route(req.method, req.url.split('?')[0]);
      if (!handler) throw new Fail(404, 'unknown_service');
      let body;
      try { body = text ? JSON.parse(text) : {}; } catch (e) { throw new Fail(400, 'The body is not JSON.'); }
      reply = handler(body || {});
    } catch (e) {
      status = e.status || 500;
      reply = { error: e.message };
    }
    res.writeHead(status, { 'Content-Type': 'application/json' });
    res.end(JSON.stringify(reply));
  });
});

server.listen(2057, '127.0.0.1', () => console.log('Stand-in API listening on 127.0.0.1:2057'));
