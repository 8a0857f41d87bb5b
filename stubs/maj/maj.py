#!/usr/bin/env python3
"""Stand-in for the publisher's update server (which can't be had here), for Lecteur Carte's update check.

It publishes one file as one version, over HTTPS on localhost:
  GET /partage.json   the manifest as Updater.Parse reads it (Canal, Version, Url, Sha256, Taille, Date, Nouveautes)
  GET /<file name>    the file itself
The first time, it makes a self-signed certificate for localhost with openssl (cert.pem and key.pem beside
this script, ignored by git); on each start it has Mono trust it with `cert-sync --user cert.pem`.

  python3 stubs/maj/maj.py FILE VERSION [--port 8443] [--nouveaute TEXT]...
then start the program with LECTEURCARTE_MAJ=https://localhost:PORT/ (the address it prints).
"""
import argparse, datetime, hashlib, http.server, json, os, ssl, subprocess, urllib.parse

here = os.path.dirname(os.path.abspath(__file__))
cert, key = os.path.join(here, "cert.pem"), os.path.join(here, "key.pem")

a = argparse.ArgumentParser(description="Stand-in update server for Lecteur Carte")
a.add_argument("file", help="the file to publish (the new LecteurCarte.exe)")
a.add_argument("version", help="the version it is published as, e.g. 1.2.0")
a.add_argument("--port", type=int, default=8443)
a.add_argument("--nouveaute", action="append", default=[], help="a line of « Nouveautés » (repeatable)")
args = a.parse_args()

data = open(args.file, "rb").read()
name = os.path.basename(args.file)
base = "https://localhost:%d/" % args.port
manifest = json.dumps({"Canal": "partage", "Version": args.version, "Url": base + urllib.parse.quote(name),
                       "Sha256": hashlib.sha256(data).hexdigest(), "Taille": len(data),
                       "Date": datetime.date.today().isoformat(), "Nouveautes": args.nouveaute},
                      ensure_ascii=False).encode("utf-8")

if not (os.path.exists(cert) and os.path.exists(key)):
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "825", "-keyout", key, "-out", cert,
                    "-subj", "/CN=localhost", "-addext", "subjectAltName=DNS:localhost"], check=True, capture_output=True)
subprocess.run(["cert-sync", "--user", cert], check=True, capture_output=True)


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = urllib.parse.unquote(urllib.parse.urlsplit(self.path).path)  # the program adds ?t=<ticks>
        if path == "/partage.json": self.send(manifest, "application/json; charset=utf-8")
        elif path == "/" + name: self.send(data, "application/octet-stream")
        else: self.send_error(404)

    def send(self, body, kind):
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain(cert, key)
server.socket = tls.wrap_socket(server.socket, server_side=True)
print("Publishing %s (%d bytes) as version %s. Start the program with LECTEURCARTE_MAJ=%s" % (name, len(data), args.version, base), flush=True)
server.serve_forever()
