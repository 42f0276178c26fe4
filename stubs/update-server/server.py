#!/usr/bin/env python3
"""Stand-in for the vendor's update server (updates.vendor.example), for this machine only.

It serves the stand-in installer at /downloads/welterix-cloud-c01-setup-YYYYMMDD-rN.exe and, at
/updates/cloud-c01/stable.json, a manifest for it: bytes and sha256 of the served file, signed
RSA-SHA256 with a key it makes at its start. That key is not the vendor's, so the updater refuses
the manifest (更新签名无效): the right result here. TLS uses a self-signed certificate made at the
start too; --cert writes it where the caller trusts it.
"""
import argparse, base64, datetime, hashlib, http.server, json, os, ssl, subprocess, tempfile

HOST = "updates.vendor.example"
MANIFEST = "/updates/cloud-c01/stable.json"


def openssl(*args, data=None):
    return subprocess.run(("openssl",) + args, input=data, capture_output=True, check=True).stdout


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--installer", required=True)
    parser.add_argument("--cert", required=True, help="where the TLS certificate is written")
    parser.add_argument("--address", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=443)
    parser.add_argument("--revision", type=int, default=1)
    parser.add_argument("--note", action="append", help="a line of the update notes")
    args = parser.parse_args()

    work = tempfile.mkdtemp(prefix="update-server-")
    key, tls_key = os.path.join(work, "sign.pem"), os.path.join(work, "tls.pem")
    openssl("genrsa", "-out", key, "2048")
    openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", tls_key, "-out", args.cert, "-days", "30",
            "-subj", "/CN=" + HOST, "-addext", "subjectAltName=DNS:" + HOST)

    package = open(args.installer, "rb").read()
    day = datetime.datetime.now(datetime.timezone.utc)
    name = "/downloads/welterix-cloud-c01-setup-%s-r%d.exe" % (day.strftime("%Y%m%d"), args.revision)
    payload = json.dumps({
        "format": 1, "product": "welterix-cloud-c01", "channel": "stable", "minUpdater": 1,
        "sequence": int(day.strftime("%Y%m%d")) * 100 + args.revision,
        "version": "%s R%d" % (day.strftime("%Y.%m.%d"), args.revision),
        "url": "https://" + HOST + name, "bytes": len(package), "sha256": hashlib.sha256(package).hexdigest(),
        "notes": args.note or ["安装包 %s" % os.path.basename(args.installer)],
    }, ensure_ascii=False).encode("utf-8")
    signature = openssl("dgst", "-sha256", "-sign", key, data=payload)
    envelope = json.dumps({"algorithm": "RSA-SHA256", "payload": base64.b64encode(payload).decode(),
                           "signature": base64.b64encode(signature).decode()}).encode()
    files = {MANIFEST: (envelope, "application/json"), name: (package, "application/octet-stream")}

    class Handler(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            body, kind = files.get(self.path, (b"not found", "text/plain"))
            self.send_response(200 if self.path in files else 404)
            self.send_header("Content-Type", kind)
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

    server = http.server.ThreadingHTTPServer((args.address, args.port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(args.cert, tls_key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("serving https://%s%s and %s on %s:%d" % (HOST, MANIFEST, name, args.address, args.port), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
