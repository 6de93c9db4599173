#!/usr/bin/env python3
"""Stand-in for an OAuth 2.0 authorization server, for the tests: not the real service.

Serves https on 127.0.0.1 (a certificate made for the test) and prints "PORT <n>" once it listens.
  GET  /authorize      authorization code grant: redirects to redirect_uri with a code and the state
  POST /device/code    device grant: issues a device code and a user code
  GET  /device         the verification page: ?user_code=... approves that device code
  POST /token          grants: client_credentials, password, authorization_code (with PKCE when a challenge was
                       given), refresh_token, device code (RFC 8628 and the older Google form), JWT bearer
                       (RFC 7523, RS256 checked with the public key of --jwt-cert) and JWT client assertions
  GET  /tokeninfo      ?access_token=... describes an issued token
Client credentials come from the form or from HTTP Basic; a wrong secret gets 401 invalid_client.

usage: oauth_server.py --cert CERT --key KEY --client ID:SECRET [--user NAME:PASSWORD] [--jwt-cert PEM]
"""
import argparse, base64, hashlib, json, os, secrets, ssl, subprocess, sys, tempfile, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlparse

args = None
lock = threading.Lock()
codes = {}        # authorization code -> (client_id, redirect_uri, scope, code_challenge, method)
devices = {}      # device code -> {"user_code", "client_id", "scope", "approved"}
refresh = {}      # refresh token -> (client_id, scope)
tokens = {}       # access token -> dict of what it was granted for


def b64url_decode(text):
    return base64.urlsafe_b64decode(text + "=" * (-len(text) % 4))


def verify_rs256(signing_input, signature):
    """Checks an RS256 signature with the public key of the --jwt-cert certificate, through openssl."""
    with tempfile.TemporaryDirectory() as tmp:
        pub, sig, data = (os.path.join(tmp, n) for n in ("pub.pem", "sig.bin", "data.bin"))
        key = subprocess.run(["openssl", "x509", "-in", args.jwt_cert, "-pubkey", "-noout"], capture_output=True, check=True).stdout
        for path, content in ((pub, key), (sig, signature), (data, signing_input)):
            with open(path, "wb") as f:
                f.write(content)
        return subprocess.run(["openssl", "dgst", "-sha256", "-verify", pub, "-signature", sig, data], capture_output=True).returncode == 0


def check_jwt(assertion, audience):
    """Returns the claims of a valid RS256 JWT, or None."""
    try:
        head, body, sig = assertion.split(".")
        header = json.loads(b64url_decode(head))
        claims = json.loads(b64url_decode(body))
    except ValueError:
        return None
    if header.get("alg") != "RS256" or not args.jwt_cert:
        return None
    if not verify_rs256((head + "." + body).encode(), b64url_decode(sig)):
        return None
    now = time.time()
    if int(claims.get("exp", 0)) < now - 60 or int(claims.get("iat", now)) > now + 300:
        return None
    aud = claims.get("aud")
    if aud and audience not in (aud if isinstance(aud, list) else [aud]):
        return None
    return claims


def issue(client_id, scope, with_refresh=True, **extra):
    token = secrets.token_hex(16)
    answer = {"access_token": token, "token_type": "Bearer", "expires_in": 3600}
    if scope:
        answer["scope"] = scope
    with lock:
        tokens[token] = dict(client_id=client_id, scope=scope, issued=int(time.time()), **extra)
        if with_refresh:
            answer["refresh_token"] = secrets.token_hex(16)
            refresh[answer["refresh_token"]] = (client_id, scope)
    return answer


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *a):
        sys.stderr.write("oauth: " + fmt % a + "\n")

    def answer(self, status, body=None, headers=None):
        data = json.dumps(body).encode() if body is not None else b""
        self.send_response(status)
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        if body is not None:
            self.send_header("Content-Type", "application/json")
        self.send_header("Cache-Control", "no-store")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def error(self, status, code, description=""):
        self.answer(status, {"error": code, "error_description": description})

    def do_GET(self):
        url = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path == "/authorize":
            if q.get("client_id") != args.client_id or q.get("response_type") != "code" or not q.get("redirect_uri"):
                return self.error(400, "invalid_request", "client_id, response_type=code and redirect_uri are required")
            code = secrets.token_hex(8)
            with lock:
                codes[code] = (q["client_id"], q["redirect_uri"], q.get("scope", ""), q.get("code_challenge"), q.get("code_challenge_method", "plain"))
            back = {"code": code}
            if "state" in q:
                back["state"] = q["state"]
            sep = "&" if "?" in q["redirect_uri"] else "?"
            return self.answer(302, headers={"Location": q["redirect_uri"] + sep + urlencode(back)})
        if url.path == "/device":
            with lock:
                for device in devices.values():
                    if device["user_code"] == q.get("user_code"):
                        device["approved"] = True
                        return self.answer(200, {"approved": True})
            return self.error(404, "invalid_request", "unknown user code")
        if url.path == "/tokeninfo":
            with lock:
                info = tokens.get(q.get("access_token"))
            if info is None:
                return self.error(400, "invalid_token")
            return self.answer(200, {"audience": info["client_id"], "scope": info["scope"], "expires_in": info["issued"] + 3600 - int(time.time())})
        self.error(404, "not_found")

    def form(self):
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length).decode()
        return {k: v[0] for k, v in parse_qs(body, keep_blank_values=True).items()}

    def client(self, form):
        """The client id and secret from HTTP Basic or the form; None when the secret is wrong."""
        auth = self.headers.get("Authorization", "")
        if auth.startswith("Basic "):
            client_id, _, secret = base64.b64decode(auth[6:]).decode().partition(":")
        else:
            client_id, secret = form.get("client_id", ""), form.get("client_secret")
        if client_id != args.client_id or (secret is not None and secret != args.client_secret):
            return None
        return client_id, secret

    def do_POST(self):
        url = urlparse(self.path)
        form = self.form()
        if url.path == "/device/code":
            if form.get("client_id") != args.client_id:
                return self.error(401, "invalid_client")
            device = secrets.token_hex(8)
            user = secrets.token_hex(3).upper()
            with lock:
                devices[device] = {"user_code": user, "client_id": args.client_id, "scope": form.get("scope", ""), "approved": False}
            base = "https://127.0.0.1:%d/device" % self.server.server_port
            return self.answer(200, {"device_code": device, "user_code": user, "verification_url": base, "verification_uri": base, "expires_in": 300, "interval": 1})
        if url.path != "/token":
            return self.error(404, "not_found")
        grant = form.get("grant_type", "")
        audience = "https://127.0.0.1:%d/token" % self.server.server_port
        if grant == "urn:ietf:params:oauth:grant-type:jwt-bearer":
            claims = check_jwt(form.get("assertion", ""), audience)
            if claims is None:
                return self.error(400, "invalid_grant", "the assertion is not valid")
            return self.answer(200, issue(claims.get("iss", ""), claims.get("scope", ""), False, subject=claims.get("sub")))
        if form.get("client_assertion_type") == "urn:ietf:params:oauth:client-assertion-type:jwt-bearer":
            claims = check_jwt(form.get("client_assertion", ""), audience)
            if claims is None or grant != "client_credentials":
                return self.error(401, "invalid_client", "the client assertion is not valid")
            return self.answer(200, issue(claims.get("iss", ""), form.get("scope", ""), False))
        client = self.client(form)
        if client is None:
            return self.error(401, "invalid_client", "client authentication failed")
        client_id, secret = client
        if grant == "client_credentials":
            if secret is None:
                return self.error(401, "invalid_client", "a client secret is required")
            return self.answer(200, issue(client_id, form.get("scope", ""), False))
        if grant == "password":
            if "%s:%s" % (form.get("username"), form.get("password")) != args.user:
                return self.error(400, "invalid_grant", "wrong username or password")
            return self.answer(200, issue(client_id, form.get("scope", ""), user=form.get("username")))
        if grant == "authorization_code":
            with lock:
                entry = codes.pop(form.get("code", ""), None)
            if entry is None or entry[0] != client_id or (form.get("redirect_uri") and form["redirect_uri"] != entry[1]):
                return self.error(400, "invalid_grant", "unknown code or redirect_uri mismatch")
            challenge, method = entry[3], entry[4]
            if challenge:
                verifier = form.get("code_verifier", "")
                made = base64.urlsafe_b64encode(hashlib.sha256(verifier.encode()).digest()).decode().rstrip("=") if method == "S256" else verifier
                if made != challenge:
                    return self.error(400, "invalid_grant", "code_verifier does not match")
            return self.answer(200, issue(client_id, entry[2]))
        if grant == "refresh_token":
            with lock:
                entry = refresh.get(form.get("refresh_token", ""))
            if entry is None or entry[0] != client_id:
                return self.error(400, "invalid_grant", "unknown refresh token")
            answer = issue(client_id, entry[1], False)
            answer["refresh_token"] = form["refresh_token"]
            return self.answer(200, answer)
        if grant in ("urn:ietf:params:oauth:grant-type:device_code", "http://oauth.net/grant_type/device/1.0"):
            # RFC 8628 names the parameter device_code; the older Google form sends it as code
            code = form.get("device_code" if grant.startswith("urn:") else "code", "")
            with lock:
                device = devices.get(code)
                if device is None:
                    return self.error(400, "invalid_grant", "unknown device code")
                if not device["approved"]:
                    return self.error(400, "authorization_pending")
                del devices[code]
            return self.answer(200, issue(client_id, device["scope"]))
        self.error(400, "unsupported_grant_type", grant)


def main():
    global args
    parser = argparse.ArgumentParser()
    parser.add_argument("--cert", required=True)
    parser.add_argument("--key", required=True)
    parser.add_argument("--client", required=True)
    parser.add_argument("--user", default="")
    parser.add_argument("--jwt-cert", default="")
    parser.add_argument("--port", type=int, default=0)
    args = parser.parse_args()
    args.client_id, _, args.client_secret = args.client.partition(":")
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(args.cert, args.key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("PORT %d" % server.server_port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
