#!/usr/bin/env python3
"""Stand-in for the Amazon SES Query API endpoint, for the tests: not the real service.

Serves https on 127.0.0.1 (a certificate made for the test) and prints "PORT <n>" once it listens.
Every request (GET with the parameters in the query, or POST with them in a form body) must be signed with the
access key and secret given on the command line:
  Signature V4   the Authorization header (AWS4-HMAC-SHA256); the canonical request, the string to sign and the
                 signing key are rebuilt from the method, path, query, signed headers and body received
  Signature V2   the AWSAccessKeyId, SignatureVersion=2, SignatureMethod (HmacSHA1 or HmacSHA256), Timestamp and
                 Signature query parameters; the string to sign is rebuilt from the method, Host header, path and
                 the other parameters received
A wrong signature gets 403 SignatureDoesNotMatch, an unknown access key 403 InvalidClientTokenId, a request time
more than 15 minutes off 403 RequestExpired, an unsigned request 403 MissingAuthenticationToken.
Actions (the Action parameter):
  SendEmail      Source, Destination.ToAddresses/CcAddresses/BccAddresses.member.N, Message.Subject.Data,
                 Message.Body.Text.Data and/or Message.Body.Html.Data: keeps the message, answers a new MessageId
  SendRawEmail   RawMessage.Data (Base64 RFC 822 message), optional Source and Destinations.member.N (else taken
                 from the message's From, To and Cc headers): keeps the message, answers a new MessageId
  GetSendQuota   Max24HourSend and MaxSendRate (--quota), SentLast24Hours counted from the recipients of the
                 messages kept in the last 24 hours
Any other action gets 400 InvalidAction; a missing parameter 400 MissingParameter. Errors are AWS ErrorResponse
documents (Type, Code, Message, RequestId).

usage: aws_server.py --cert CERT --key KEY --access KEYID:SECRET [--region us-east-1] [--service email]
                     [--quota 200:1]
"""
import argparse, base64, hashlib, hmac, ssl, sys, threading, time, uuid
from datetime import datetime, timezone
from email import message_from_bytes
from email.utils import getaddresses, parseaddr
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import quote, unquote, urlsplit
from xml.sax.saxutils import escape

NS = "http://ses.amazonaws.com/doc/2010-12-01/"
args = None
lock = threading.Lock()
sent = []         # kept messages: dicts of id, time, source, recipients, and the message


class AwsError(Exception):
    def __init__(self, status, code, message, kind="Sender"):
        super().__init__(message)
        self.status, self.code, self.message, self.kind = status, code, message, kind


def encode(text):
    """RFC 3986 percent-encoding, as AWS canonical forms use it."""
    return quote(text, safe="-_.~")


def pairs(query):
    """The name/value pairs of a query string or form body, decoded, in their order."""
    result = []
    for part in query.split("&"):
        if part:
            name, _, value = part.partition("=")
            result.append((unquote(name.replace("+", "%20")), unquote(value.replace("+", "%20"))))
    return result


def canonical_query(items):
    return "&".join("%s=%s" % (encode(n), encode(v)) for n, v in sorted(items))


def canonical_path(path):
    return "/".join(encode(unquote(segment)) for segment in (path or "/").split("/")) or "/"


def check_time(when):
    if abs(time.time() - when.timestamp()) > 900:
        raise AwsError(403, "RequestExpired", "Request has expired.")


def check_v4(handler, path, query, body):
    fields = {}
    for part in handler.headers["Authorization"][len("AWS4-HMAC-SHA256"):].split(","):
        name, _, value = part.strip().partition("=")
        fields[name] = value
    credential = fields.get("Credential", "").split("/")
    if len(credential) != 5 or credential[4] != "aws4_request" or "SignedHeaders" not in fields or "Signature" not in fields:
        raise AwsError(400, "IncompleteSignature", "Authorization header requires Credential, SignedHeaders and Signature.")
    access, day, region, service = credential[:4]
    if access != args.access_key:
        raise AwsError(403, "InvalidClientTokenId", "The security token included in the request is invalid.")
    amz_date = handler.headers.get("X-Amz-Date", "")
    try:
        when = datetime.strptime(amz_date, "%Y%m%dT%H%M%SZ").replace(tzinfo=timezone.utc)
    except ValueError:
        raise AwsError(400, "IncompleteSignature", "The request must contain a valid X-Amz-Date header.")
    check_time(when)
    if day != amz_date[:8] or region != args.region or service != args.service:
        raise AwsError(403, "SignatureDoesNotMatch", "Credential should be scoped to a valid date, region %s and service %s." % (args.region, args.service))
    signed = fields["SignedHeaders"].split(";")
    if "host" not in signed:
        raise AwsError(403, "SignatureDoesNotMatch", "The host header must be signed.")
    headers = ""
    for name in signed:
        values = handler.headers.get_all(name) or []
        headers += "%s:%s\n" % (name, ",".join(" ".join(v.split()) for v in values))
    canonical = "\n".join([handler.command, canonical_path(path), canonical_query(pairs(query)), headers, fields["SignedHeaders"], hashlib.sha256(body).hexdigest()])
    scope = "/".join(credential[1:])
    to_sign = "\n".join(["AWS4-HMAC-SHA256", amz_date, scope, hashlib.sha256(canonical.encode()).hexdigest()])
    key = ("AWS4" + args.secret).encode()
    for part in (day, region, service, "aws4_request"):
        key = hmac.new(key, part.encode(), hashlib.sha256).digest()
    expected = hmac.new(key, to_sign.encode(), hashlib.sha256).hexdigest()
    if not hmac.compare_digest(expected, fields["Signature"]):
        handler.log_message("canonical request %r", canonical)
        raise AwsError(403, "SignatureDoesNotMatch", "The request signature we calculated does not match the signature you provided. Check your AWS Secret Access Key and signing method. Consult the service documentation for details.")


def check_v2(handler, path, items):
    params = dict(items)
    signature = params.pop("Signature")
    if params.get("AWSAccessKeyId") != args.access_key:
        raise AwsError(403, "InvalidClientTokenId", "The security token included in the request is invalid.")
    method = params.get("SignatureMethod", "")
    if params.get("SignatureVersion") != "2" or method not in ("HmacSHA1", "HmacSHA256"):
        raise AwsError(400, "InvalidParameterValue", "SignatureVersion 2 with SignatureMethod HmacSHA1 or HmacSHA256 is required.")
    try:
        when = datetime.strptime(params.get("Timestamp", ""), "%Y-%m-%dT%H:%M:%SZ").replace(tzinfo=timezone.utc)
    except ValueError:
        raise AwsError(400, "MissingParameter", "The request must contain the parameter Timestamp.")
    check_time(when)
    to_sign = "\n".join([handler.command, handler.headers.get("Host", "").lower(), path or "/", canonical_query(params.items())])
    digest = hashlib.sha256 if method == "HmacSHA256" else hashlib.sha1
    expected = base64.b64encode(hmac.new(args.secret.encode(), to_sign.encode(), digest).digest()).decode()
    if not hmac.compare_digest(expected, signature):
        handler.log_message("string to sign %r", to_sign)
        raise AwsError(403, "SignatureDoesNotMatch", "The request signature we calculated does not match the signature you provided. Check your AWS Secret Access Key and signing method. Consult the service documentation for details.")


def members(params, prefix):
    result, n = [], 1
    while "%s.member.%d" % (prefix, n) in params:
        result.append(params["%s.member.%d" % (prefix, n)])
        n += 1
    return result


def required(params, name):
    if not params.get(name):
        raise AwsError(400, "MissingParameter", "The request must contain the parameter %s." % name)
    return params[name]


def keep(source, recipients, message):
    if not recipients:
        raise AwsError(400, "InvalidParameterValue", "Missing final '@domain'" if not source else "No recipients given.")
    message_id = "%016x-%s-000000" % (int(time.time() * 1000), uuid.uuid4())
    with lock:
        sent.append({"id": message_id, "time": time.time(), "source": source, "recipients": recipients, "message": message})
    return "<MessageId>%s</MessageId>" % message_id


def send_email(params):
    source = required(params, "Source")
    recipients = members(params, "Destination.ToAddresses") + members(params, "Destination.CcAddresses") + members(params, "Destination.BccAddresses")
    subject = required(params, "Message.Subject.Data")
    text, html = params.get("Message.Body.Text.Data"), params.get("Message.Body.Html.Data")
    if text is None and html is None:
        raise AwsError(400, "MissingParameter", "The request must contain the parameter Message.Body.")
    return keep(source, recipients, {"subject": subject, "text": text, "html": html})


def send_raw_email(params):
    try:
        raw = base64.b64decode(required(params, "RawMessage.Data"), validate=True)
    except ValueError:
        raise AwsError(400, "InvalidParameterValue", "RawMessage.Data is not valid Base64.")
    message = message_from_bytes(raw)
    source = params.get("Source") or parseaddr(message.get("From", ""))[1]
    recipients = members(params, "Destinations") or [a for _, a in getaddresses(message.get_all("To", []) + message.get_all("Cc", [])) if a]
    return keep(source, recipients, {"raw": raw.decode("utf-8", "replace")})


def get_send_quota(params):
    limit, rate = args.quota.split(":")
    with lock:
        count = sum(len(m["recipients"]) for m in sent if m["time"] > time.time() - 86400)
    return "<Max24HourSend>%.1f</Max24HourSend><MaxSendRate>%.1f</MaxSendRate><SentLast24Hours>%.1f</SentLast24Hours>" % (float(limit), float(rate), count)


ACTIONS = {"SendEmail": send_email, "SendRawEmail": send_raw_email, "GetSendQuota": get_send_quota}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *a):
        sys.stderr.write("aws: " + fmt % a + "\n")

    def answer(self, status, xml):
        data = ('<?xml version="1.0"?>\n' + xml).encode()
        self.send_response(status)
        self.send_header("Content-Type", "text/xml")
        self.send_header("x-amzn-RequestId", self.request_id)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def handle_request(self):
        self.request_id = str(uuid.uuid4())
        url = urlsplit(self.path)
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        items = pairs(url.query)
        if "x-www-form-urlencoded" in self.headers.get("Content-Type", ""):
            items += pairs(body.decode("utf-8", "replace"))
        try:
            if self.headers.get("Authorization", "").startswith("AWS4-HMAC-SHA256"):
                check_v4(self, url.path, url.query, body)
            elif "Signature" in dict(items):
                check_v2(self, url.path, items)
            else:
                raise AwsError(403, "MissingAuthenticationToken", "Request is missing Authentication Token")
            params = dict(items)
            action = params.get("Action")
            if not action:
                raise AwsError(400, "MissingAction", "Missing Action")
            if action not in ACTIONS:
                raise AwsError(400, "InvalidAction", "The action %s is not valid for this web service." % action)
            result = ACTIONS[action](params)
            self.answer(200, '<%sResponse xmlns="%s"><%sResult>%s</%sResult><ResponseMetadata><RequestId>%s</RequestId></ResponseMetadata></%sResponse>'
                        % (action, NS, action, result, action, self.request_id, action))
        except AwsError as e:
            self.answer(e.status, '<ErrorResponse xmlns="%s"><Error><Type>%s</Type><Code>%s</Code><Message>%s</Message></Error><RequestId>%s</RequestId></ErrorResponse>'
                        % (NS, e.kind, e.code, escape(e.message), self.request_id))

    do_GET = do_POST = handle_request


def main():
    global args
    parser = argparse.ArgumentParser()
    parser.add_argument("--cert", required=True)
    parser.add_argument("--key", required=True)
    parser.add_argument("--access", required=True)
    parser.add_argument("--region", default="us-east-1")
    parser.add_argument("--service", default="email")
    parser.add_argument("--quota", default="200:1")
    parser.add_argument("--port", type=int, default=0)
    args = parser.parse_args()
    args.access_key, _, args.secret = args.access.partition(":")
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(args.cert, args.key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("PORT %d" % server.server_port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
