// Stand-in for the Azure Cosmos DB service: a small HTTPS server speaking the gateway REST API
// that Microsoft.Azure.Cosmos uses in Gateway mode, with only the calls the app makes. It holds
// database GastosHogar with the app's four containers, runs the SQL through @zeit/cosmosdb-query
// and keeps every document in a JSON file ({ "Usuarios": [...], "Hogares": [...], ... }).
// Keys are not checked.
//
//   node server.js --port 8081 --data data.json --cert cert.pem --key key.pem [--seed prepared.json]
"use strict";
const fs = require("fs");
const https = require("https");
const crypto = require("crypto");
const query = require("@zeit/cosmosdb-query").default;

const args = {};
for (let i = 2; i < process.argv.length; i += 2) args[process.argv[i].replace(/^--/, "")] = process.argv[i + 1];
const port = Number(args.port || 8081);

const DATABASE = { id: "GastosHogar", rid: rid([0xa4, 0xb2, 0x5d, 0x00]) };
const COLLECTIONS = [
  ["Usuarios", "/email"],
  ["Hogares", "/id"],
  ["Gastos", "/idHogar"],
  ["ParametrosApp", "/codigo"],
].map(([id, path], i) => ({ id, path, rid: rid([0xa4, 0xb2, 0x5d, 0x00, 0xe9, 0x44 + i, 0x76, 0x00]) }));
const PKRANGES_ETAG = '"pkranges-0"';

function rid(bytes) {
  return Buffer.from(bytes).toString("base64");
}

// Document resource ids grow with each new document, as the service's do: queries without
// ORDER BY return documents in that order.
let nextRid = 1;
const newRid = (coll) => coll.rid.replace(/=+$/, "") + String(nextRid++).padStart(10, "0");

// documents: collection id -> array of documents, in the order they were created
const documents = Object.fromEntries(COLLECTIONS.map((c) => [c.id, []]));
if (args.data && fs.existsSync(args.data)) {
  const loaded = JSON.parse(fs.readFileSync(args.data, "utf8"));
  for (const c of COLLECTIONS) {
    documents[c.id] = loaded[c.id] || [];
    for (const doc of documents[c.id]) doc._rid = newRid(c);
  }
}

function save() {
  if (args.data) fs.writeFileSync(args.data, JSON.stringify(documents, null, 1));
}

const now = () => Math.floor(Date.now() / 1000);

function partitionValue(coll, doc) {
  return doc[coll.path.slice(1)];
}

function sameValue(a, b) {
  return JSON.stringify(a === undefined ? null : a) === JSON.stringify(b === undefined ? null : b);
}

// Position of the document with this id in this partition, -1 when there is none.
function indexOfDoc(coll, id, partition) {
  return documents[coll.id].findIndex((d) => d.id === id && sameValue(partitionValue(coll, d), partition));
}

// Prepared documents (same shape as the data file) are put in place at start, as they are in the
// file and keeping their _ts, so a test or a try can start on old data: --seed FILE[:FILE...]
for (const file of (args.seed || "").split(":").filter((f) => f)) {
  const seed = JSON.parse(fs.readFileSync(file, "utf8"));
  for (const c of COLLECTIONS) {
    for (const doc of seed[c.id] || []) {
      const docs = documents[c.id];
      const index = indexOfDoc(c, doc.id, partitionValue(c, doc));
      const prepared = stamp(c, { ...doc }, docs[index]);
      prepared._ts = doc._ts || prepared._ts;
      if (index >= 0) docs[index] = prepared;
      else docs.push(prepared);
    }
  }
}

function findCollection(name) {
  return COLLECTIONS.find((c) => c.id === name || c.rid === name);
}

function send(res, status, body, headers = {}) {
  const text = body === undefined ? "" : JSON.stringify(body);
  res.writeHead(status, {
    "Content-Type": "application/json",
    "x-ms-request-charge": "1",
    "x-ms-activity-id": crypto.randomUUID(),
    ...headers,
  });
  res.end(text);
}

function error(res, status, code, message) {
  send(res, status, { code, message });
}

function accountBody(host) {
  const location = [{ name: "Local", databaseAccountEndpoint: `https://${host}/` }];
  return {
    _self: "",
    id: "localaccount",
    _rid: host,
    media: "//media/",
    addresses: "//addresses/",
    _dbs: "//dbs/",
    writableLocations: location,
    readableLocations: location,
    enableMultipleWriteLocations: false,
    userReplicationPolicy: { asyncReplication: false, minReplicaSetSize: 1, maxReplicasetSize: 4 },
    userConsistencyPolicy: { defaultConsistencyLevel: "Session" },
    systemReplicationPolicy: { minReplicaSetSize: 1, maxReplicasetSize: 4 },
    readPolicy: { primaryReadCoefficient: 1, secondaryReadCoefficient: 1 },
    queryEngineConfiguration: JSON.stringify({
      maxSqlQueryInputLength: 262144, maxJoinsPerSqlQuery: 5, maxLogicalAndPerSqlQuery: 500,
      maxLogicalOrPerSqlQuery: 500, maxUdfRefPerSqlQuery: 10, maxInExpressionItemsCount: 16000,
      queryMaxInMemorySortDocumentCount: 500, maxQueryRequestTimeoutFraction: 0.9,
      sqlAllowNonFiniteNumbers: false, sqlAllowAggregateFunctions: true, sqlAllowSubQuery: true,
      sqlAllowScalarSubQuery: true, allowNewKeywords: true, sqlAllowLike: true,
      sqlAllowGroupByClause: true, maxSpatialQueryCells: 12, spatialMaxGeometryPointCount: 256,
      sqlAllowTop: true, enableSpatialIndexing: true,
    }),
  };
}

function databaseBody() {
  return { id: DATABASE.id, _rid: DATABASE.rid, _self: `dbs/${DATABASE.rid}/`, _etag: '"db"', _colls: "colls/", _users: "users/", _ts: 1 };
}

function collectionBody(coll) {
  return {
    id: coll.id,
    _rid: coll.rid,
    _self: `dbs/${DATABASE.rid}/colls/${coll.rid}/`,
    _etag: `"${coll.id}"`,
    _ts: 1,
    _docs: "docs/",
    _sprocs: "sprocs/",
    _triggers: "triggers/",
    _udfs: "udfs/",
    _conflicts: "conflicts/",
    indexingPolicy: { indexingMode: "consistent", automatic: true, includedPaths: [{ path: "/*" }], excludedPaths: [{ path: '/"_etag"/?' }] },
    partitionKey: { paths: [coll.path], kind: "Hash", version: 2 },
    geospatialConfig: { type: "Geography" },
  };
}

function pkrangesBody(coll) {
  return {
    _rid: coll.rid,
    PartitionKeyRanges: [{
      _rid: coll.rid, id: "0", _etag: PKRANGES_ETAG, minInclusive: "", maxExclusive: "FF",
      ridPrefix: 0, _self: `dbs/${DATABASE.rid}/colls/${coll.rid}/pkranges/0/`,
      throughputFraction: 1, status: "online", parents: [], _ts: 1,
    }],
    _count: 1,
  };
}

function headerPartition(req) {
  const header = req.headers["x-ms-documentdb-partitionkey"];
  if (header === undefined) return { given: false };
  const values = JSON.parse(header);
  return { given: true, value: values.length ? values[0] : undefined };
}

function stamp(coll, doc, previous) {
  doc._rid = previous ? previous._rid : newRid(coll);
  doc._self = `dbs/${DATABASE.rid}/colls/${coll.rid}/docs/${doc._rid}/`;
  doc._etag = `"${crypto.randomUUID()}"`;
  doc._attachments = "attachments/";
  doc._ts = now();
  return doc;
}

function docHeaders(doc) {
  return { etag: doc._etag };
}

// A page of results: maxItemCount honoured, and x-ms-continuation after every full page, as the
// service does, so a full last page is followed by an empty one.
function page(req, res, items) {
  const max = Number(req.headers["x-ms-max-item-count"] || -1);
  const start = Number(req.headers["x-ms-continuation"] || 0);
  const end = max > 0 ? start + max : items.length;
  const headers = { "x-ms-item-count": String(Math.min(end, items.length) - start) };
  if (max > 0 && end <= items.length) headers["x-ms-continuation"] = String(end);
  send(res, 200, { _rid: "", Documents: items.slice(start, end), _count: Math.min(end, items.length) - start }, headers);
}

function queryPlan(res) {
  send(res, 200, {
    partitionedQueryExecutionInfoVersion: 2,
    queryInfo: {
      distinctType: "None", top: null, offset: null, limit: null, orderBy: [], orderByExpressions: [],
      groupByExpressions: [], groupByAliases: [], aggregates: [], groupByAliasToAggregateType: {},
      rewrittenQuery: "", hasSelectValue: false, dCountInfo: null, hasNonStreamingOrderBy: false,
    },
    queryRanges: [{ min: "", max: "FF", isMinInclusive: true, isMaxInclusive: false }],
  });
}

function handleDocs(req, res, coll, id, body) {
  const docs = documents[coll.id];
  const pk = headerPartition(req);
  const inPartition = (d) => !pk.given || sameValue(partitionValue(coll, d), pk.value);
  const indexOf = (docId) => docs.findIndex((d) => d.id === docId && inPartition(d));

  if (id === undefined && req.method === "POST" && req.headers["x-ms-cosmos-is-query-plan-request"]) {
    return queryPlan(res);
  }
  if (id === undefined && req.method === "POST" && String(req.headers["x-ms-documentdb-isquery"]).toLowerCase() === "true") {
    const spec = JSON.parse(body || "{}");
    let result;
    try {
      result = query(spec.query).exec(docs.filter(inPartition), { parameters: spec.parameters || [] }).result;
    } catch (e) {
      return error(res, 400, "BadRequest", String(e.message || e));
    }
    return page(req, res, result);
  }
  if (id === undefined && req.method === "GET") {
    return page(req, res, docs.filter(inPartition));
  }
  if (id === undefined && req.method === "POST") {
    const doc = JSON.parse(body);
    if (pk.given && !sameValue(partitionValue(coll, doc), pk.value)) {
      return error(res, 400, "BadRequest", "PartitionKey extracted from document doesn't match the one specified in the header.");
    }
    const existing = indexOfDoc(coll, doc.id, partitionValue(coll, doc));
    const upsert = String(req.headers["x-ms-documentdb-is-upsert"]).toLowerCase() === "true";
    if (existing >= 0 && !upsert) return error(res, 409, "Conflict", "Entity with the specified id already exists in the system.");
    stamp(coll, doc, docs[existing]);
    if (existing >= 0) docs[existing] = doc;
    else docs.push(doc);
    save();
    return send(res, existing >= 0 ? 200 : 201, doc, docHeaders(doc));
  }

  const index = indexOf(id);
  if (index < 0) return error(res, 404, "NotFound", "Entity with the specified id does not exist in the system.");
  if (req.method === "GET") return send(res, 200, docs[index], docHeaders(docs[index]));
  if (req.method === "DELETE") {
    docs.splice(index, 1);
    save();
    return send(res, 204, undefined);
  }
  if (req.method === "PUT") {
    const doc = JSON.parse(body);
    if (!sameValue(partitionValue(coll, doc), partitionValue(coll, docs[index]))) {
      return error(res, 400, "BadRequest", "PartitionKey extracted from document doesn't match the one specified in the header.");
    }
    docs[index] = stamp(coll, doc, docs[index]);
    save();
    return send(res, 200, doc, docHeaders(doc));
  }
  return error(res, 405, "MethodNotAllowed", req.method);
}

function handle(req, res, body) {
  const parts = decodeURIComponent(req.url.split("?")[0]).split("/").filter((p) => p);
  if (parts.length === 0) return send(res, 200, accountBody(req.headers.host));
  if (parts[0] !== "dbs" || (parts[1] !== DATABASE.id && parts[1] !== DATABASE.rid)) {
    return error(res, 404, "NotFound", "Resource Not Found");
  }
  if (parts.length === 2) return send(res, 200, databaseBody());
  const coll = parts[2] === "colls" ? findCollection(parts[3]) : undefined;
  if (!coll) return error(res, 404, "NotFound", "Resource Not Found");
  if (parts.length === 4) return send(res, 200, collectionBody(coll), { etag: `"${coll.id}"` });
  if (parts[4] === "pkranges") {
    if (req.headers["if-none-match"] === PKRANGES_ETAG) return send(res, 304, undefined, { etag: PKRANGES_ETAG });
    return send(res, 200, pkrangesBody(coll), { etag: PKRANGES_ETAG });
  }
  if (parts[4] === "docs" && parts.length <= 6) return handleDocs(req, res, coll, parts[5], body);
  return error(res, 404, "NotFound", "Resource Not Found");
}

const server = https.createServer({ cert: fs.readFileSync(args.cert), key: fs.readFileSync(args.key) }, (req, res) => {
  let body = "";
  req.setEncoding("utf8");
  req.on("data", (chunk) => (body += chunk));
  req.on("end", () => {
    try {
      handle(req, res, body);
    } catch (e) {
      error(res, 500, "InternalServerError", String(e.stack || e));
    }
  });
});
server.listen(port, "127.0.0.1", () => console.log(`Cosmos DB stand-in on https://localhost:${port}/`));
