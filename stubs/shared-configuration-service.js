'use strict';
// Stands in for the maker's shared configuration service (SharedConfigurationHttp.cs, host
// https://config-sync.example, endpoint /api/shared-configurations), which cannot be reached here.
// Stores the copies in SQLite (better-sqlite3). Two ways to run it:
//   bridge: node shared-configuration-service.js REQUEST.json RESPONSE.json DB.sqlite
//           (SharedConfigurationTests through RESERVAS_TEST_NODE / RESERVAS_TEST_BRIDGE: one request
//           {"method","path","body"} per process, answer {"status","body"} written to RESPONSE.json)
//   server: node shared-configuration-service.js serve [PORT] [DB.sqlite]
//           (HTTP on 127.0.0.1 for the running app; PORT and DB default to the environment variables
//           RESERVAS_SHARED_CONFIGURATION_PORT / RESERVAS_SHARED_CONFIGURATION_DB, then 8790 and
//           shared-configurations.sqlite; point the app at it with
//           RESERVAS_SHARED_CONFIGURATION_URL=http://127.0.0.1:PORT)
const fs = require('fs');
const http = require('http');
const Database = require('better-sqlite3');

const ENDPOINT = '/api/shared-configurations';
const MAX_BODY_BYTES = 2101248;
const MAX_STRING_CHARS = 1048576;
const PAGE_SIZE = 50;

function open(file) {
    const db = new Database(file);
    db.pragma('busy_timeout = 10000');
    db.exec(`CREATE TABLE IF NOT EXISTS shared_configurations (
        sequence INTEGER PRIMARY KEY AUTOINCREMENT,
        id TEXT NOT NULL UNIQUE,
        description TEXT NOT NULL,
        configuration TEXT NOT NULL,
        created_at TEXT NOT NULL)`);
    return db;
}

function reply(status, value) { return { status, body: JSON.stringify(value) }; }
function error(status, message) { return reply(status, { error: message }); }

// Same description rule as SharedConfigurationClient.NormalizeDescription: already trimmed, 1-160
// UTF-16 units, no control characters (char.IsControl) and no surrogates.
function validDescription(text) {
    return typeof text === 'string' && text === text.trim() && text.length >= 1 && text.length <= 160
        && !/[\u0000-\u001f\u007f-\u009f\ud800-\udfff]/.test(text);
}

function list(db, before) {
    const rows = db.prepare(`SELECT id, description, created_at AS createdAt, sequence FROM shared_configurations
        WHERE ? IS NULL OR sequence < ? ORDER BY sequence DESC LIMIT ?`).all(before, before, PAGE_SIZE + 1);
    const items = rows.slice(0, PAGE_SIZE);
    // A cursor is given only when a further copy exists, and it is the last listed sequence.
    return reply(200, { items, nextBefore: rows.length > PAGE_SIZE ? items[items.length - 1].sequence : null });
}

function find(db, id) {
    return db.prepare(`SELECT id, description, created_at AS createdAt, sequence, configuration
        FROM shared_configurations WHERE id = ?`).get(id);
}

function get(db, id) {
    const row = find(db, id);
    return row ? reply(200, row) : error(404, 'Configuración no encontrada.');
}

function save(db, body) {
    if (typeof body !== 'string') return error(400, 'Falta el cuerpo de la solicitud.');
    if (Buffer.byteLength(body, 'utf8') > MAX_BODY_BYTES) return error(413, 'La configuración supera el tamaño permitido.');
    let value;
    try { value = JSON.parse(body); } catch (e) { return error(400, 'JSON inválido.'); }
    if (value === null || typeof value !== 'object' || Array.isArray(value)) return error(400, 'Se esperaba un objeto.');
    const keys = Object.keys(value).sort();
    if (keys.join(',') !== 'configuration,description,id') return error(400, 'Se esperaban exactamente id, description y configuration.');
    const { id, description, configuration } = value;
    if (typeof id !== 'string' || !/^[0-9a-f]{32}$/.test(id)) return error(400, 'Identificador inválido.');
    if (!validDescription(description)) return error(400, 'Descripción inválida.');
    if (typeof configuration !== 'string') return error(400, 'La configuración debe ser texto JSON.');
    if (configuration.length > MAX_STRING_CHARS) return error(413, 'La configuración supera el tamaño permitido.');
    let document;
    try { document = JSON.parse(configuration); } catch (e) { return error(400, 'La configuración no es JSON.'); }
    if (document === null || typeof document !== 'object' || Array.isArray(document)) return error(400, 'La configuración debe ser un objeto JSON.');
    // Check and insert in one write transaction, so concurrent processes cannot both claim an id.
    return db.transaction(() => {
        const existing = find(db, id);
        if (existing) {
            // A retry with the same content gets the stored copy back; other content under the id is refused.
            if (existing.description === description && existing.configuration === configuration) return reply(200, existing);
            return error(409, 'El identificador ya tiene otro contenido.');
        }
        const createdAt = new Date().toISOString();
        const result = db.prepare(`INSERT INTO shared_configurations (id, description, configuration, created_at)
            VALUES (?, ?, ?, ?)`).run(id, description, configuration, createdAt);
        return reply(201, { id, description, createdAt, sequence: Number(result.lastInsertRowid), configuration });
    }).immediate();
}

// Accepts exactly the paths of SharedConfigurationClient.IsRequestPath.
function handle(db, method, path, body) {
    if (typeof path !== 'string' || (path !== ENDPOINT && !path.startsWith(ENDPOINT))) return error(404, 'Ruta desconocida.');
    const suffix = path.substring(ENDPOINT.length);
    if (suffix === '') {
        if (method === 'GET') return list(db, null);
        if (method === 'POST') return save(db, body);
        return error(405, 'Método no admitido.');
    }
    let match = /^\?before=([1-9][0-9]{0,9})$/.exec(suffix);
    if (match && Number(match[1]) <= 2147483647) return method === 'GET' ? list(db, Number(match[1])) : error(405, 'Método no admitido.');
    match = /^\/([0-9a-f]{32})$/.exec(suffix);
    if (match) return method === 'GET' ? get(db, match[1]) : error(405, 'Método no admitido.');
    if (/^\?before=/.test(suffix)) return error(400, 'Cursor inválido.');
    return error(404, 'Ruta desconocida.');
}

function bridge(requestFile, responseFile, databaseFile) {
    const request = JSON.parse(fs.readFileSync(requestFile, 'utf8'));
    const db = open(databaseFile);
    try {
        fs.writeFileSync(responseFile, JSON.stringify(handle(db, request.method, request.path, request.body)), 'utf8');
    } finally { db.close(); }
}

function serve(port, databaseFile) {
    const db = open(databaseFile);
    const server = http.createServer((req, res) => {
        const chunks = []; let size = 0; let tooLarge = false;
        req.on('data', chunk => { size += chunk.length; if (size > MAX_BODY_BYTES) tooLarge = true; else chunks.push(chunk); });
        req.on('end', () => {
            let answer;
            if (tooLarge) answer = error(413, 'La configuración supera el tamaño permitido.');
            else {
                let body = null;
                if (req.method === 'POST') {
                    try { body = new TextDecoder('utf-8', { fatal: true, ignoreBOM: true }).decode(Buffer.concat(chunks)); }
                    catch (e) { body = undefined; }
                }
                answer = body === undefined ? error(400, 'El cuerpo no es UTF-8 válido.') : handle(db, req.method, req.url, body);
            }
            const bytes = Buffer.from(answer.body, 'utf8');
            res.writeHead(answer.status, { 'Content-Type': 'application/json; charset=utf-8', 'Content-Length': bytes.length });
            res.end(bytes);
            console.log(`${new Date().toISOString()} ${req.method} ${req.url} ${answer.status}`);
        });
    });
    server.listen(port, '127.0.0.1', () => console.log(`Servicio de configuraciones compartidas en http://127.0.0.1:${server.address().port} (${databaseFile})`));
}

const args = process.argv.slice(2);
if (args[0] === 'serve') {
    serve(Number(args[1] || process.env.RESERVAS_SHARED_CONFIGURATION_PORT || 8790),
        args[2] || process.env.RESERVAS_SHARED_CONFIGURATION_DB || 'shared-configurations.sqlite');
} else if (args.length === 3) {
    bridge(args[0], args[1], args[2]);
} else {
    console.error('Uso: node shared-configuration-service.js REQUEST.json RESPONSE.json DB.sqlite | serve [PORT] [DB.sqlite]');
    process.exit(2);
}
