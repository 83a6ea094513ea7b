// Stand-in for the app's mail server: an SMTP server on smtp-server that offers STARTTLS with the
// local certificate, accepts any login, and writes each message it receives, as sent, to an .eml
// file in the folder named at start, so that a test or a person can read the mails the app sent.
//
//   node server.js --port 2525 --mails DIR --cert cert.pem --key key.pem
"use strict";
const fs = require("fs");
const path = require("path");
const { SMTPServer } = require("smtp-server");

const args = {};
for (let i = 2; i < process.argv.length; i += 2) args[process.argv[i].replace(/^--/, "")] = process.argv[i + 1];
fs.mkdirSync(args.mails, { recursive: true });
let count = 0;

const server = new SMTPServer({
  cert: fs.readFileSync(args.cert),
  key: fs.readFileSync(args.key),
  authMethods: ["PLAIN", "LOGIN"],
  onAuth(auth, session, callback) {
    callback(null, { user: auth.username });
  },
  onData(stream, session, callback) {
    const to = session.envelope.rcptTo.map((r) => r.address).join(",");
    const file = path.join(args.mails, `${Date.now()}-${process.pid}-${++count}-${to.replace(/[^A-Za-z0-9@._-]/g, "_")}.eml`);
    const out = fs.createWriteStream(file);
    stream.pipe(out);
    stream.on("end", () => out.end(() => callback()));
  },
});
server.on("error", (e) => console.error("SMTP stand-in:", e.message));
server.listen(Number(args.port || 2525), "127.0.0.1", () => console.log(`SMTP stand-in on localhost:${args.port || 2525}, mails in ${args.mails}`));
