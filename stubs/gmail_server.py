#!/usr/bin/env python3
"""Stand-in for the Gmail API v1 (gmail.googleapis.com), for the tests: not the real service.

Keeps one mailbox in memory, seeded with a few RFC 822 messages (built here, or read from --seed), and serves
the Gmail API v1 resources under /gmail/v1/users/me over https:
  GET    profile                               messagesTotal, threadsTotal, historyId of the mailbox
  GET    labels                                the system labels and the user labels
  GET    messages                              q (Gmail search subset), labelIds, includeSpamTrash, maxResults,
                                               pageToken -> messages, nextPageToken, resultSizeEstimate
  GET    messages/{id}                         format full | metadata (metadataHeaders) | raw | minimal
  GET    messages/{id}/attachments/{aid}       the attachment's data (base64url)
  POST   messages/send, messages/import, messages/insert   {"raw": base64url RFC 822}
  POST   messages/{id}/trash, messages/{id}/untrash, messages/{id}/modify, messages/batchDelete
  DELETE messages/{id}
  GET    threads/{id}                          the thread's messages (format as above)
  POST   drafts  GET drafts  GET drafts/{id}  POST drafts/send  DELETE drafts/{id}
Every request needs "Authorization: Bearer <token>" with a token given by --token, or one that the
token-info endpoint given by --tokeninfo (e.g. the OAuth stand-in's /tokeninfo) describes. The messages it receives are
parsed (Python's email package) into the payload/parts/headers structure Gmail returns and kept, so a later
list or search shows them.

The client reaches the fixed host through this stand-in, which also answers as an HTTP proxy on the same port:
a CONNECT gmail.googleapis.com:443 request is answered 200 and the tunnel then carries TLS to this stand-in
(with the test's certificate); an absolute-form request (GET https://gmail.googleapis.com/...) is served
directly; a connection that starts with a TLS handshake is served as https. It prints "PORT <n>" once it listens.

--seed FILE: a JSON list of {"raw": RFC 822 text, "labelIds": [...], "threadId": optional}; without it the
mailbox holds the messages built in default_seed().

usage: gmail_server.py --cert CERT --key KEY [--token TOKEN ...] [--tokeninfo URL] [--user ADDRESS] [--seed FILE]
"""
import argparse, base64, email, email.policy, email.utils, html, json, re, socket, socketserver, ssl, sys, threading, time
from email.message import EmailMessage
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse, unquote

API_HOST = "gmail.googleapis.com"
PREFIX = "/gmail/v1/users/me"
SYSTEM_LABELS = ["INBOX", "SENT", "DRAFT", "TRASH", "SPAM", "UNREAD", "STARRED", "IMPORTANT", "CATEGORY_PERSONAL"]

args = None
context = None
lock = threading.RLock()


def authorized(header):
    """A Bearer token given by --token, or one the --tokeninfo endpoint knows (its certificate is the test's own)."""
    if not header.startswith("Bearer "):
        return False
    token = header[7:]
    if token in args.token:
        return True
    if not args.tokeninfo:
        return False
    import urllib.request
    try:
        with urllib.request.urlopen(args.tokeninfo + "?access_token=" + token, context=ssl._create_unverified_context(), timeout=10) as answer:
            return answer.status == 200
    except OSError:
        return False


class ApiError(Exception):
    def __init__(self, code, message, status):
        Exception.__init__(self, message)
        self.code, self.message, self.status = code, message, status


def not_found():
    return ApiError(404, "Requested entity was not found.", "NOT_FOUND")


def bad_request(message):
    return ApiError(400, message, "INVALID_ARGUMENT")


def b64url(data):
    return base64.urlsafe_b64encode(data).decode("ascii")


def b64url_decode(text):
    text = re.sub(r"\s+", "", text or "")
    try:
        return base64.urlsafe_b64decode(text + "=" * (-len(text) % 4))
    except (ValueError, TypeError):
        raise bad_request("Invalid value for ByteString: " + text[:40])


def parse_message(raw):
    """The parsed message (header bytes that are not ASCII are read as UTF-8, as Gmail does)."""
    return email.message_from_bytes(raw, policy=email.policy.default)


def header_text(value):
    """A header value as Gmail shows it: RFC 2047 encoded words decoded, folding removed."""
    return re.sub(r"\r?\n[ \t]*", " ", str(value)).strip()


def part_text(part):
    """The text of a text/* part, decoded with the charset its Content-Type names (us-ascii when none)."""
    data = part.get_payload(decode=True) or b""
    charset = part.get_content_charset() or "us-ascii"
    try:
        return data.decode(charset, errors="replace")
    except LookupError:
        return data.decode("us-ascii", errors="replace")


class Mailbox:
    """The messages, drafts, labels and counters of the one user."""

    def __init__(self, address):
        self.address = address
        self.messages = {}        # id -> dict(id, threadId, labelIds, raw, internalDate, historyId, order)
        self.drafts = {}          # draft id -> message id
        self.labels = [{"id": name, "name": name, "type": "system"} for name in SYSTEM_LABELS]
        self.labels += [{"id": "Label_1", "name": "Work", "type": "user"}, {"id": "Label_2", "name": "Receipts", "type": "user"}]
        self.counter = 0
        self.history = 1000

    def next_history(self):
        self.history += 1
        return str(self.history)

    def label_ids(self):
        return [label["id"] for label in self.labels]

    def add(self, raw, label_ids, thread_id=None, internal_date=None):
        msg = parse_message(raw)
        self.counter += 1
        message_id = "%016x" % (0x18c0000000000000 + self.counter * 0x1111)
        if not thread_id:
            thread_id = self.find_thread(msg) or message_id
        if internal_date is None:
            internal_date = int(time.time() * 1000)
            if msg["Date"]:
                try:
                    internal_date = int(email.utils.parsedate_to_datetime(str(msg["Date"])).timestamp() * 1000)
                except (TypeError, ValueError):
                    pass
        entry = dict(id=message_id, threadId=thread_id, labelIds=list(label_ids), raw=raw, internalDate=str(internal_date),
                     historyId=self.next_history(), order=self.counter)
        self.messages[message_id] = entry
        return entry

    def find_thread(self, msg):
        """The thread of the message that this one answers (In-Reply-To or References), if it is kept here."""
        wanted = (str(msg["In-Reply-To"] or "") + " " + str(msg["References"] or "")).split()
        if not wanted:
            return None
        for entry in self.messages.values():
            if str(parse_message(entry["raw"])["Message-ID"] or "") in wanted:
                return entry["threadId"]
        return None

    def get(self, message_id):
        entry = self.messages.get(message_id)
        if entry is None:
            raise not_found()
        return entry

    def ordered(self):
        return sorted(self.messages.values(), key=lambda e: (int(e["internalDate"]), e["order"]), reverse=True)

    def change_labels(self, entry, add=(), remove=()):
        known = self.label_ids()
        for label in list(add) + list(remove):
            if label not in known:
                raise bad_request("Invalid label: " + label)
        for label in remove:
            if label in entry["labelIds"]:
                entry["labelIds"].remove(label)
        for label in add:
            if label not in entry["labelIds"]:
                entry["labelIds"].append(label)
        entry["historyId"] = self.next_history()

    def label_name(self, label_id):
        for label in self.labels:
            if label["id"] == label_id:
                return label["name"]
        return label_id


# ---- the message resource ----

def payload(part, part_id, message_id, attachments):
    """The Gmail MessagePart of a parsed MIME part (and its children)."""
    filename = part.get_filename() or ""
    result = {"partId": part_id, "mimeType": part.get_content_type(), "filename": filename,
              "headers": [{"name": name, "value": header_text(value)} for name, value in part.items()]}
    if part.is_multipart():
        result["body"] = {"size": 0}
        children = []
        for index, child in enumerate(part.iter_parts()):
            children.append(payload(child, (part_id + "." if part_id else "") + str(index), message_id, attachments))
        result["parts"] = children
    else:
        data = part.get_payload(decode=True) or b""
        if filename:
            attachment_id = "ANGjdJ" + b64url(("%s:%s" % (message_id, part_id)).encode()).rstrip("=")
            attachments[attachment_id] = data
            result["body"] = {"attachmentId": attachment_id, "size": len(data)}
        else:
            result["body"] = {"size": len(data)}
            if data:
                result["body"]["data"] = b64url(data)
    return result


def snippet(msg):
    """The start of the message's text, as Gmail's snippet: from text/plain, else from text/html without tags."""
    text = ""
    for kind in ("text/plain", "text/html"):
        for part in msg.walk():
            if part.get_content_type() == kind and not part.get_filename():
                text = part_text(part)
                if kind == "text/html":
                    text = html.unescape(re.sub(r"<[^>]*>", " ", text))
                break
        if text:
            break
    return re.sub(r"\s+", " ", text).strip()[:200]


def attachments_of(entry):
    found = {}
    payload(parse_message(entry["raw"]), "", entry["id"], found)
    return found


def resource(entry, fmt="full", metadata_headers=None):
    fmt = (fmt or "full").lower()
    result = {"id": entry["id"], "threadId": entry["threadId"], "labelIds": list(entry["labelIds"])}
    if fmt == "raw":
        result.update(raw=b64url(entry["raw"]), snippet=snippet(parse_message(entry["raw"])))
    elif fmt in ("full", "metadata"):
        msg = parse_message(entry["raw"])
        result["snippet"] = snippet(msg)
        if fmt == "full":
            result["payload"] = payload(msg, "", entry["id"], {})
        else:
            wanted = [h.lower() for h in (metadata_headers or [])]
            headers = [{"name": n, "value": header_text(v)} for n, v in msg.items() if not wanted or n.lower() in wanted]
            result["payload"] = {"mimeType": msg.get_content_type(), "headers": headers}
    elif fmt != "minimal":
        raise bad_request("Invalid value at 'format': " + fmt)
    result.update(historyId=entry["historyId"], internalDate=entry["internalDate"], sizeEstimate=len(entry["raw"]))
    return result


def short(entry):
    return {"id": entry["id"], "threadId": entry["threadId"], "labelIds": list(entry["labelIds"])}


# ---- search ----

def terms_of(query):
    return re.findall(r'-?(?:\w+:)?(?:"[^"]*"|\S+)', query or "")


def matches(mailbox, entry, query):
    msg = parse_message(entry["raw"])
    labels = entry["labelIds"]
    for term in terms_of(query):
        negate = term.startswith("-")
        if negate:
            term = term[1:]
        key, _, value = term.partition(":") if re.match(r"^\w+:", term) else ("", "", term)
        value = value.strip('"').lower()
        key = key.lower()
        if key in ("from", "to", "cc", "bcc", "subject"):
            found = value in header_text(msg[key] or "").lower()
        elif key == "label":
            found = any(value in (l.lower(), mailbox.label_name(l).lower()) for l in labels)
        elif key == "in":
            found = value == "anywhere" or {"drafts": "DRAFT"}.get(value, value.upper()) in labels
        elif key == "is":
            found = value.upper() in labels if value != "read" else "UNREAD" not in labels
        elif key == "has":
            found = value == "attachment" and any(p.get_filename() for p in msg.walk())
        elif key == "filename":
            found = any(value in (p.get_filename() or "").lower() for p in msg.walk())
        elif key:
            raise bad_request("Unsupported search operator: " + key)
        else:
            text = " ".join(header_text(msg[h] or "") for h in ("From", "To", "Cc", "Subject"))
            text += " " + " ".join(part_text(p) for p in msg.walk() if p.get_content_maintype() == "text" and not p.get_filename())
            found = value in text.lower()
        if found == negate:
            return False
    return True


def page(items, query):
    """One page of the items by maxResults and pageToken; the token is the offset of the next page."""
    size = int(query.get("maxResults", ["100"])[0])
    if size < 1 or size > 500:
        raise bad_request("Invalid maxResults")
    token = query.get("pageToken", [""])[0]
    start = 0
    if token:
        if not token.startswith("pg") or not token[2:].isdigit():
            raise bad_request("Invalid pageToken")
        start = int(token[2:])
    chunk = items[start:start + size]
    next_token = "pg%d" % (start + size) if start + size < len(items) else None
    return chunk, next_token


def listed(mailbox, query, drafts_only=False):
    q = query.get("q", [""])[0]
    spam_trash = query.get("includeSpamTrash", ["false"])[0].lower() == "true" or re.search(r"\bin:(trash|spam|anywhere)\b", q or "")
    wanted = query.get("labelIds", [])
    result = []
    for entry in mailbox.ordered():
        if drafts_only and "DRAFT" not in entry["labelIds"]:
            continue
        if not spam_trash and ("TRASH" in entry["labelIds"] or "SPAM" in entry["labelIds"]):
            continue
        if any(label not in entry["labelIds"] for label in wanted):
            continue
        if matches(mailbox, entry, q):
            result.append(entry)
    return result


# ---- the server ----

class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *a):
        sys.stderr.write("gmail: " + fmt % a + "\n")

    def setup(self):
        # a connection that starts with a TLS handshake is https; anything else is plain HTTP (a proxy request)
        first = self.request.recv(1, socket.MSG_PEEK)
        if first == b"\x16":
            self.request = context.wrap_socket(self.request, server_side=True)
        BaseHTTPRequestHandler.setup(self)

    def send_json(self, status, body=None, headers=None):
        data = json.dumps(body).encode() if body is not None else b""
        self.send_response(status)
        for name, value in (headers or {}).items():
            self.send_header(name, value)
        if body is not None:
            self.send_header("Content-Type", "application/json; charset=UTF-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_CONNECT(self):
        host, _, port = self.path.rpartition(":")
        if host != API_HOST or port != "443":
            self.send_json(403, {"error": "this proxy only reaches " + API_HOST})
            self.close_connection = True
            return
        self.send_response(200, "Connection established")
        self.end_headers()
        self.wfile.flush()
        tunnel = context.wrap_socket(self.connection, server_side=True)
        self.request = self.connection = tunnel
        self.rfile = tunnel.makefile("rb", self.rbufsize)
        self.wfile = socketserver._SocketWriter(tunnel)

    def do_GET(self):
        self.dispatch("GET")

    def do_POST(self):
        self.dispatch("POST")

    def do_DELETE(self):
        self.dispatch("DELETE")

    def do_PUT(self):
        self.dispatch("PUT")

    def dispatch(self, method):
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length) if length else b""
        target = self.path
        if target.startswith("https://") or target.startswith("http://"):
            url = urlparse(target)
            if url.hostname != API_HOST:
                return self.send_json(502, {"error": "this proxy only reaches " + API_HOST})
            target = url.path + ("?" + url.query if url.query else "")
        url = urlparse(target)
        query = parse_qs(url.query)
        try:
            if not authorized(self.headers.get("Authorization", "")):
                raise ApiError(401, "Request had invalid authentication credentials. Expected OAuth 2 access token.", "UNAUTHENTICATED")
            if not url.path.startswith(PREFIX + "/") and url.path != PREFIX:
                raise not_found()
            try:
                data = json.loads(body.decode("utf-8")) if body.strip() else {}
            except ValueError:
                raise bad_request("Invalid JSON payload received.")
            path = [unquote(p) for p in url.path[len(PREFIX):].split("/") if p]
            with lock:
                status, answer = route(method, path, query, data)
        except ApiError as e:
            headers = {"WWW-Authenticate": 'Bearer realm="https://accounts.google.com/"'} if e.code == 401 else None
            return self.send_json(e.code, {"error": {"code": e.code, "message": e.message, "status": e.status}}, headers)
        self.send_json(status, answer)


def route(method, path, query, data):
    """Runs one API call on the mailbox: the status and the JSON answer (None for no body)."""
    box = mailbox
    fmt = query.get("format", ["full"])[0]
    headers = query.get("metadataHeaders", [])
    if path == ["profile"] and method == "GET":
        threads = set(e["threadId"] for e in box.messages.values())
        return 200, {"emailAddress": box.address, "messagesTotal": len(box.messages), "threadsTotal": len(threads), "historyId": str(box.history)}
    if path == ["labels"] and method == "GET":
        return 200, {"labels": box.labels}
    if path[:1] == ["messages"]:
        rest = path[1:]
        if rest == [] and method == "GET":
            found = listed(box, query)
            chunk, token = page(found, query)
            answer = {"resultSizeEstimate": len(found)}
            if chunk:
                answer["messages"] = [{"id": e["id"], "threadId": e["threadId"]} for e in chunk]
            if token:
                answer["nextPageToken"] = token
            return 200, answer
        if rest in (["send"], ["import"], ["insert"]) and method == "POST":
            raw = b64url_decode(data.get("raw", ""))
            if not raw:
                raise bad_request("'raw' RFC822 payload message string or uploading message via /upload/* URL required")
            if rest == ["send"]:
                msg = parse_message(raw)
                to = " ".join(header_text(msg[h] or "") for h in ("To", "Cc", "Bcc"))
                if not to.strip():
                    raise bad_request("Invalid To header")
                labels = ["SENT"] + (["INBOX", "UNREAD"] if box.address in to else [])
                entry = box.add(raw, labels, data.get("threadId"), int(time.time() * 1000))
            elif rest == ["import"]:
                entry = box.add(raw, data.get("labelIds") or ["INBOX", "UNREAD"], data.get("threadId"))
            else:
                entry = box.add(raw, data.get("labelIds") or [], data.get("threadId"))
            return 200, short(entry)
        if rest == ["batchDelete"] and method == "POST":
            ids = data.get("ids") or []
            if not ids:
                raise bad_request("ids must be given")
            for message_id in ids:
                box.get(message_id)
            for message_id in ids:
                del box.messages[message_id]
            return 204, None
        if len(rest) >= 1:
            entry = box.get(rest[0])
            if len(rest) == 1 and method == "GET":
                return 200, resource(entry, fmt, headers)
            if len(rest) == 1 and method == "DELETE":
                del box.messages[entry["id"]]
                return 204, None
            if rest[1:] == ["trash"] and method == "POST":
                box.change_labels(entry, add=["TRASH"], remove=["INBOX"])
                return 200, short(entry)
            if rest[1:] == ["untrash"] and method == "POST":
                box.change_labels(entry, remove=["TRASH"])
                return 200, short(entry)
            if rest[1:] == ["modify"] and method == "POST":
                if not data.get("addLabelIds") and not data.get("removeLabelIds"):
                    raise bad_request("No label add or removes specified")
                box.change_labels(entry, data.get("addLabelIds") or [], data.get("removeLabelIds") or [])
                return 200, short(entry)
            if len(rest) == 3 and rest[1] == "attachments" and method == "GET":
                found = attachments_of(entry)
                if rest[2] not in found:
                    raise bad_request("Invalid attachment token")
                return 200, {"attachmentId": rest[2], "size": len(found[rest[2]]), "data": b64url(found[rest[2]])}
    if path[:1] == ["threads"] and len(path) == 2 and method == "GET":
        members = sorted((e for e in box.messages.values() if e["threadId"] == path[1]), key=lambda e: e["order"])
        if not members:
            raise not_found()
        return 200, {"id": path[1], "historyId": str(box.history), "messages": [resource(e, fmt, headers) for e in members]}
    if path[:1] == ["drafts"]:
        rest = path[1:]
        if rest == [] and method == "POST":
            raw = b64url_decode((data.get("message") or {}).get("raw", ""))
            if not raw:
                raise bad_request("Message is empty")
            entry = box.add(raw, ["DRAFT"], (data.get("message") or {}).get("threadId"), int(time.time() * 1000))
            draft_id = "r%d" % (5000000000000000000 + box.counter)
            box.drafts[draft_id] = entry["id"]
            return 200, {"id": draft_id, "message": short(entry)}
        if rest == [] and method == "GET":
            by_message = dict((m, d) for d, m in box.drafts.items())
            entries = [e for e in listed(box, query, True) if e["id"] in by_message]
            chunk, token = page(entries, query)
            answer = {"resultSizeEstimate": len(entries)}
            if chunk:
                answer["drafts"] = [{"id": by_message[e["id"]], "message": {"id": e["id"], "threadId": e["threadId"]}} for e in chunk]
            if token:
                answer["nextPageToken"] = token
            return 200, answer
        if rest == ["send"] and method == "POST":
            draft_id = data.get("id", "")
            if draft_id not in box.drafts:
                raise not_found()
            entry = box.get(box.drafts.pop(draft_id))
            box.change_labels(entry, add=["SENT"], remove=["DRAFT"])
            entry["internalDate"] = str(int(time.time() * 1000))
            return 200, short(entry)
        if len(rest) == 1:
            if rest[0] not in box.drafts:
                raise not_found()
            if method == "GET":
                return 200, {"id": rest[0], "message": resource(box.get(box.drafts[rest[0]]), fmt, headers)}
            if method == "DELETE":
                del box.messages[box.drafts.pop(rest[0])]
                return 204, None
    raise not_found()


# ---- the mailbox's first messages ----

def default_seed(address):
    """Six messages: plain text, multipart with an alternative body and an attachment, encoded-word headers,
    one in spam, one with a user label, and one answer in the first message's thread."""
    seed = []

    def add(msg, labels):
        seed.append({"raw": msg.as_bytes(policy=email.policy.SMTP).decode("utf-8"), "labelIds": labels})

    first = EmailMessage()
    first["From"] = "Ann Lee <ann@example.com>"
    first["To"] = address
    first["Subject"] = "Quarterly report"
    first["Date"] = "Mon, 02 Jan 2023 09:00:00 +0000"
    first["Message-ID"] = "<report-1@example.com>"
    first.set_content("Hello,\nthe quarterly report is ready.\nAnn\n")
    add(first, ["INBOX", "UNREAD", "IMPORTANT"])

    second = EmailMessage()
    second["From"] = "Bob Stone <bob@example.com>"
    second["To"] = address
    second["Cc"] = "carol@example.com"
    second["Subject"] = "Figures attached"
    second["Date"] = "Tue, 03 Jan 2023 10:30:00 +0000"
    second["Message-ID"] = "<figures-2@example.com>"
    second.set_content("The figures are in the attached file.\n")
    second.add_alternative("<html><body><p>The figures are in the <b>attached</b> file.</p></body></html>\n", subtype="html")
    second.add_attachment(b"region,total\nnorth,120\nsouth,95\n", maintype="text", subtype="csv", filename="figures.csv")
    add(second, ["INBOX", "Label_2"])

    third = EmailMessage()
    third["From"] = "=?UTF-8?Q?J=C3=B6rg_M=C3=BCller?= <joerg@example.de>"
    third["To"] = address
    third["Subject"] = "=?UTF-8?B?R3LDvMOfZSBhdXMgS8O2bG4=?="
    third["Date"] = "Wed, 04 Jan 2023 08:15:00 +0000"
    third.set_content("Viele Grüße aus Köln.\n", charset="utf-8")
    add(third, ["INBOX", "CATEGORY_PERSONAL"])

    fourth = EmailMessage()
    fourth["From"] = "offers@example.net"
    fourth["To"] = address
    fourth["Subject"] = "You have won"
    fourth["Date"] = "Thu, 05 Jan 2023 12:00:00 +0000"
    fourth.set_content("Claim your prize now.\n")
    add(fourth, ["SPAM"])

    fifth = EmailMessage()
    fifth["From"] = "Dana Cole <dana@example.com>"
    fifth["To"] = address
    fifth["Subject"] = "Project plan"
    fifth["Date"] = "Fri, 06 Jan 2023 15:45:00 +0000"
    fifth.set_content("The project plan for the next quarter.\n")
    add(fifth, ["INBOX", "Label_1"])

    sixth = EmailMessage()
    sixth["From"] = address
    sixth["To"] = "Ann Lee <ann@example.com>"
    sixth["Subject"] = "Re: Quarterly report"
    sixth["Date"] = "Sat, 07 Jan 2023 11:00:00 +0000"
    sixth["In-Reply-To"] = "<report-1@example.com>"
    sixth["References"] = "<report-1@example.com>"
    sixth.set_content("Thanks, Ann.\n")
    add(sixth, ["SENT"])
    return seed


class Server(ThreadingHTTPServer):
    daemon_threads = True

    def handle_error(self, request, client_address):
        # e.g. a client that refuses the test certificate and closes the connection
        sys.stderr.write("gmail: connection from %s:%d ended: %s\n" % (client_address[0], client_address[1], sys.exc_info()[1]))


mailbox = None


def main():
    global args, context, mailbox
    parser = argparse.ArgumentParser()
    parser.add_argument("--cert", required=True)
    parser.add_argument("--key", required=True)
    parser.add_argument("--token", action="append", default=[])
    parser.add_argument("--tokeninfo", default="")
    parser.add_argument("--user", default="me@example.com")
    parser.add_argument("--seed", default="")
    parser.add_argument("--port", type=int, default=0)
    args = parser.parse_args()
    mailbox = Mailbox(args.user)
    if args.seed:
        with open(args.seed, encoding="utf-8") as f:
            seed = json.load(f)
    else:
        seed = default_seed(args.user)
    for item in seed:
        mailbox.add(item["raw"].encode("utf-8"), item.get("labelIds", ["INBOX"]), item.get("threadId"))
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(args.cert, args.key)
    server = Server(("127.0.0.1", args.port), Handler)
    print("PORT %d" % server.server_port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
