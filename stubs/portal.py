#!/usr/bin/env python3
"""Stand-in for the ISP's account portal that SybeRo signs in to (the real one can't be had here).

HTTPS, HTTP/1.0, one connection a request. POST /login_user.htms checks LOGIN and PASSWD against
portal.data; the statistics page links every month of the account's traffic up to now; a month page
sums that account's records of the month. portal.data is read on each request.
Usage: portal.py CERT KEY [PORT]
"""
import datetime
import http.server
import os
import secrets
import ssl
import sys
import urllib.parse

DATA = os.path.join(os.path.dirname(os.path.abspath(__file__)), "portal.data")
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


def months_up_to_now(first):
    today = datetime.date.today()
    year, month = map(int, first.split("-"))
    while (year, month) <= (today.year, today.month):
        yield "%04d-%02d" % (year, month), "%s-%04d" % (MONTHS[month - 1], year)
        year, month = (year + 1, 1) if month == 12 else (year, month + 1)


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
            return self.answer(302, headers=[("Set-Cookie", "SESSION=%s; path=/" % token),
                                             ("Set-Cookie", "LOGIN=%s; path=/" % login),
                                             ("Location", self.url("statistics.htms"))])
        self.answer(302, headers=[("Set-Cookie", "SESSION=; path=/"),
                                  ("Location", self.url("login_user.htms"))])

    def do_GET(self):
        parts = urllib.parse.urlsplit(self.path)
        login = self.session_login()
        if parts.path == "/login_user.htms":
            return self.answer(200, "<form method='post'>LOGIN PASSWD</form>")
        if login is None:
            return self.answer(302, headers=[("Location", self.url("login_user.htms"))])
        _, traffic = read_data()
        mine = [(month, mb) for who, month, mb in traffic if who == login]
        if parts.path == "/statistics.htms":
            first = min([month for month, _ in mine] + [datetime.date.today().strftime("%Y-%m")])
            links = "".join('<li><a href="month.htms?m=%s">%s</a></li>' % link for link in months_up_to_now(first))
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
