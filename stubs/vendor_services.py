#!/usr/bin/env python3
"""Stand-in for the vendor's public web services, which can't be reached here; the server's setting
publicServer.url points at it (e.g. "http://127.0.0.1:18095").

GET  /ServerVersions/Latest?currentVersion=...  answers the latest server version as a JSON string: the one
     --latest-version names, else the version the request says is running (so there is no newer one).
POST /ErrorReports/save  receives an error report (XML): prints it and keeps it as report-<n>.xml in --reports-dir.
POST /Mail/send  the web mailing service (the server's setting mailing.url names it): receives a mail as JSON
     {from, to, subject, htmlContent, isAutomated, attachments}, prints who it is for and keeps it as mail-<n>.json
     in --reports-dir.

    python3 stubs/vendor_services.py [--port 18095] [--latest-version 2.0.0.0] [--reports-dir DIR]

Serves on 127.0.0.1 (--port 0 takes a free port); its first line says where.
"""
import argparse
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the vendor's version, error-report and mailing services.")
    parser.add_argument("--port", type=int, default=18095)
    parser.add_argument("--latest-version", help="the version to answer as the latest (default: the running one)")
    parser.add_argument("--reports-dir", default="error-reports", help="where received error reports and mails are kept")
    args = parser.parse_args()
    os.makedirs(args.reports_dir, exist_ok=True)

    class Handler(BaseHTTPRequestHandler):
        def do_GET(self):
            url = urlsplit(self.path)
            if url.path != "/ServerVersions/Latest":
                return self.answer(404, "text/plain", b"Not found")
            query = {name: values[0] for name, values in parse_qs(url.query, keep_blank_values=True).items()}
            latest = args.latest_version or query.get("currentVersion", "")
            print(f"version check: {json.dumps(query)} -> {latest}", flush=True)
            self.answer(200, "application/json", json.dumps(latest).encode())

        def do_POST(self):
            path = urlsplit(self.path).path
            if path == "/Mail/send":
                return self.receive_mail(self.rfile.read(int(self.headers.get("Content-Length", 0))))
            if path != "/ErrorReports/save":
                return self.answer(404, "text/plain", b"Not found")
            report = self.rfile.read(int(self.headers.get("Content-Length", 0)))
            path = os.path.join(args.reports_dir, f"report-{len(os.listdir(args.reports_dir)) + 1}.xml")
            with open(path, "wb") as file:
                file.write(report)
            print(f"error report ({self.headers.get('Content-Type')}) kept as {path}:", flush=True)
            print(report.decode("utf-8", "replace"), flush=True)
            self.answer(200, "text/plain", b"")

        def receive_mail(self, body):
            mail = json.loads(body)
            path = os.path.join(args.reports_dir, f"mail-{len(os.listdir(args.reports_dir)) + 1}.json")
            with open(path, "wb") as file:
                file.write(body)
            print(f"mail from {mail['from']['address']} to {', '.join(mail['to'])}: {mail['subject']} "
                  f"({len(mail['attachments'])} attachments), kept as {path}", flush=True)
            self.answer(200, "text/plain", b"")

        def answer(self, status, content_type, body):
            self.send_response(status)
            self.send_header("Content-Type", content_type)
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

        def log_message(self, format, *values):
            sys.stderr.write("%s %s\n" % (self.log_date_time_string(), format % values))

    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(f"Listening on http://127.0.0.1:{server.server_address[1]}", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
