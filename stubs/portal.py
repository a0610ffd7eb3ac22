#!/usr/bin/env python3
"""Stand-in for the ISP's account portal that SybeRo signs in to (the real one can't be had here).

HTTPS, HTTP/1.0, one connection a request. POST /login_user.htms checks LOGIN and PASSWD against
portal.data (a wrong one gets the sign-in page again, with no redirect); the session cookie expires
in an hour; the statistics page links each month that has traffic of the account; a month page sums
that account's records of the month. portal.data is read on each request.
Usage: portal.py CERT KEY [PORT]
"""
import email.utils
import http.server
import os
import secrets
import ssl
import sys
import time
import urllib.parse

DATA = os.path.join(os.path.dirname(os.path.abspath(__file__)), "portal.data")
LOGIN_PAGE = "<form method='post'>LOGIN PASSWD</form>"
MONTHS = "Jan Feb Mar Apr May Jun Jul Aug Sep Oct Nov Dec".split()
sessions = {}


def read_data():
    """Returns {login: password} and [(login, 'yyyy-mm', megabytes)]."""
    accounts, traffic = {}, []
    with open(DATA, encoding="utf-8") as f:
        for line in f:
            fields = line.split()
            if fields and fields[0] == "account":
                accounts[fields[1]] = fields[2]
            elif fields and fields[0] == "traffic":
                traffic.append((fields[1], fields[2][:7], float(fields[3])))
    return accounts, traffic


def month_text(month):
    year, number = month.split("-")
    return "%s-%s" % (MONTHS[int(number) - 1], year)


class Handler(http.server.BaseHTTPRequestHandler):
    def answer(self, status, body="", headers=()):
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, value)
        data = body.encode("utf-8")
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def url(self, path):
        return "https://%s/%s" % (self.headers.get("Host", "portal.example"), path)

    def session_login(self):
        for cookie in self.headers.get("Cookie", "").split(";"):
            name, _, value = cookie.strip().partition("=")
            if name == "SESSION" and value in sessions:
                return sessions[value]
        return None

    def do_POST(self):
        if urllib.parse.urlsplit(self.path).path != "/login_user.htms":
            return self.answer(404, "not found")
        length = int(self.headers.get("Content-Length", 0))
        form = urllib.parse.parse_qs(self.rfile.read(length).decode("utf-8"))
        login, password = form.get("LOGIN", [""])[0], form.get("PASSWD", [""])[0]
        accounts, _ = read_data()
        if login in accounts and accounts[login] == password:
            token = secrets.token_hex(16)
            sessions[token] = login
            expires = email.utils.formatdate(time.time() + 3600, usegmt=True)
            return self.answer(302, headers=[("Set-Cookie", "SESSION=%s; expires=%s; path=/" % (token, expires)),
                                             ("Set-Cookie", "LOGIN=%s; path=/" % login),
                                             ("Location", self.url("statistics.htms"))])
        self.answer(200, LOGIN_PAGE, [("Set-Cookie", "SESSION=; expires=Thu, 01 Jan 1970 00:00:00 GMT; path=/")])

    def do_GET(self):
        parts = urllib.parse.urlsplit(self.path)
        login = self.session_login()
        if parts.path == "/login_user.htms":
            return self.answer(200, LOGIN_PAGE)
        if login is None:
            return self.answer(302, headers=[("Location", self.url("login_user.htms"))])
        _, traffic = read_data()
        mine = [(month, mb) for who, month, mb in traffic if who == login]
        if parts.path == "/statistics.htms":
            links = "".join('<li><a href="month.htms?m=%s">%s</a></li>' % (month, month_text(month))
                            for month in sorted(set(month for month, _ in mine)))
            return self.answer(200, "<html><body><h1>%s</h1><ul>%s</ul></body></html>" % (login, links))
        if parts.path == "/month.htms":
            month = urllib.parse.parse_qs(parts.query).get("m", [""])[0]
            total = sum(mb for m, mb in mine if m == month)
            return self.answer(200, "<html><body><p>%s %s</p><p>Incoming: %s MB</p></body></html>"
                               % (login, month, format(total, ",.2f")))
        self.answer(404, "not found")


if __name__ == "__main__":
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(sys.argv[1], sys.argv[2])
    server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[3]) if len(sys.argv) > 3 else 443), Handler)
    server.socket = context.wrap_socket(server.socket, server_side=True, do_handshake_on_connect=False)
    server.serve_forever()
