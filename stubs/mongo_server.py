#!/usr/bin/env python3
"""Stand-in for a MongoDB server (none can be had here), python3 standard library only.

Keeps documents in memory per database and collection and answers only what MongoDB.Driver 2.30
sends for SupportLib's entity services: the handshake (hello/isMaster over OP_QUERY with OP_REPLY,
hello over OP_MSG), SCRAM-SHA-256 sign-in checked against the users it is given, ping, buildInfo,
endSessions, insert (unacknowledged writes get no answer), find (equality, $in, $gte, $lte, $and,
limit, batchSize), getMore, killCursors, update as a replacement, delete with limit 1 or 0.

Usage: mongo_server.py [--port 27017] --user NAME:PASSWORD [--user ...]
"""
import argparse
import base64
import hashlib
import hmac
import os
import socketserver
import struct
import threading

OP_REPLY, OP_QUERY, OP_MSG = 1, 2004, 2013


class ObjectId(bytes):
    pass


class DateTime(int):
    """Milliseconds since the epoch (BSON type 9)."""


class Int64(int):
    pass


class Binary:
    def __init__(self, subtype, data):
        self.subtype, self.data = subtype, data


class Timestamp(Int64):
    pass


def decode_doc(data, pos=0):
    """Decodes one BSON document at pos into a dict; returns (dict, end)."""
    size = struct.unpack_from("<i", data, pos)[0]
    end, pos, doc = pos + size - 1, pos + 4, {}
    while pos < end:
        kind = data[pos]
        name_end = data.index(b"\0", pos + 1)
        name = data[pos + 1:name_end].decode()
        pos = name_end + 1
        if kind == 1:
            value = struct.unpack_from("<d", data, pos)[0]; pos += 8
        elif kind in (2, 13, 14):
            n = struct.unpack_from("<i", data, pos)[0]
            value = data[pos + 4:pos + 3 + n].decode(); pos += 4 + n
        elif kind in (3, 4):
            value, pos = decode_doc(data, pos)
            if kind == 4:
                value = list(value.values())
        elif kind == 5:
            n = struct.unpack_from("<i", data, pos)[0]
            value = Binary(data[pos + 4], data[pos + 5:pos + 5 + n]); pos += 5 + n
        elif kind == 7:
            value = ObjectId(data[pos:pos + 12]); pos += 12
        elif kind == 8:
            value = data[pos] == 1; pos += 1
        elif kind == 9:
            value = DateTime(struct.unpack_from("<q", data, pos)[0]); pos += 8
        elif kind in (6, 10, 255, 127):
            value = None
        elif kind == 16:
            value = struct.unpack_from("<i", data, pos)[0]; pos += 4
        elif kind == 17:
            value = Timestamp(struct.unpack_from("<Q", data, pos)[0]); pos += 8
        elif kind == 18:
            value = Int64(struct.unpack_from("<q", data, pos)[0]); pos += 8
        else:
            raise ValueError("BSON type %d not handled" % kind)
        doc[name] = value
    return doc, end + 1


def encode_value(name, value):
    key = name.encode() + b"\0"
    if value is None:
        return b"\x0a" + key
    if isinstance(value, bool):
        return b"\x08" + key + (b"\x01" if value else b"\x00")
    if isinstance(value, ObjectId):
        return b"\x07" + key + bytes(value)
    if isinstance(value, DateTime):
        return b"\x09" + key + struct.pack("<q", value)
    if isinstance(value, Timestamp):
        return b"\x11" + key + struct.pack("<Q", value)
    if isinstance(value, Int64):
        return b"\x12" + key + struct.pack("<q", value)
    if isinstance(value, int):
        if -2 ** 31 <= value < 2 ** 31:
            return b"\x10" + key + struct.pack("<i", value)
        return b"\x12" + key + struct.pack("<q", value)
    if isinstance(value, float):
        return b"\x01" + key + struct.pack("<d", value)
    if isinstance(value, str):
        raw = value.encode() + b"\0"
        return b"\x02" + key + struct.pack("<i", len(raw)) + raw
    if isinstance(value, Binary):
        return b"\x05" + key + struct.pack("<i", len(value.data)) + bytes([value.subtype]) + value.data
    if isinstance(value, dict):
        return b"\x03" + key + encode_doc(value)
    if isinstance(value, list):
        return b"\x04" + key + encode_doc({str(i): v for i, v in enumerate(value)})
    raise TypeError("cannot encode %r" % (value,))


def encode_doc(doc):
    body = b"".join(encode_value(k, v) for k, v in doc.items())
    return struct.pack("<i", len(body) + 5) + body + b"\0"


# ---- matching -------------------------------------------------------------------------------

def order_key(value):
    """Orders values as MongoDB compares them across the types these documents hold."""
    if value is None:
        return (1, 0)
    if isinstance(value, bool):
        return (8, value)
    if isinstance(value, (int, float)) and not isinstance(value, DateTime):
        return (2, value)
    if isinstance(value, str):
        return (3, value)
    if isinstance(value, ObjectId):
        return (7, bytes(value))
    if isinstance(value, DateTime):
        return (9, int(value))
    return (99, repr(value))


def lookup(doc, path):
    for part in path.split("."):
        if not isinstance(doc, dict) or part not in doc:
            return None
        doc = doc[part]
    return doc


def matches(doc, query):
    for field, condition in query.items():
        if field == "$and":
            if not all(matches(doc, q) for q in condition):
                return False
            continue
        value = lookup(doc, field)
        if isinstance(condition, dict) and condition and all(k.startswith("$") for k in condition):
            for op, arg in condition.items():
                if op == "$eq" and order_key(value) != order_key(arg):
                    return False
                if op == "$in" and order_key(value) not in [order_key(a) for a in arg]:
                    return False
                if op == "$gte" and (value is None or order_key(value) < order_key(arg)):
                    return False
                if op == "$lte" and (value is None or order_key(value) > order_key(arg)):
                    return False
                if op not in ("$eq", "$in", "$gte", "$lte"):
                    raise ValueError("query operator %s not handled" % op)
        elif order_key(value) != order_key(condition):
            return False
    return True


# ---- server ---------------------------------------------------------------------------------

class Store:
    def __init__(self, users):
        self.users = users
        self.data = {}
        self.cursors = {}
        self.next_cursor = 1
        self.lock = threading.Lock()

    def collection(self, db, name):
        return self.data.setdefault((db, name), [])


def error(code, message):
    return {"ok": 0.0, "errmsg": message, "code": code}


class Connection(socketserver.BaseRequestHandler):
    def setup(self):
        self.user = None
        self.scram = None

    def read(self, n):
        data = b""
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                raise EOFError
            data += chunk
        return data

    def send(self, request_id, opcode, body):
        header = struct.pack("<iiii", 16 + len(body), request_id + 1000000, request_id, opcode)
        self.request.sendall(header + body)

    def handle(self):
        try:
            while True:
                length, request_id, _, opcode = struct.unpack("<iiii", self.read(16))
                body = self.read(length - 16)
                if opcode == OP_QUERY:
                    end = body.index(b"\0", 4)
                    db = body[4:end].decode().split(".")[0]
                    command, _ = decode_doc(body, end + 9)
                    reply = self.command(db, command)
                    self.send(request_id, OP_REPLY, struct.pack("<iqii", 0, 0, 0, 1) + encode_doc(reply))
                elif opcode == OP_MSG:
                    flags = struct.unpack_from("<I", body)[0]
                    end = len(body) - (4 if flags & 1 else 0)
                    pos, command, sequences = 4, None, {}
                    while pos < end:
                        if body[pos] == 0:
                            command, pos = decode_doc(body, pos + 1)
                            continue
                        stop = pos + 1 + struct.unpack_from("<i", body, pos + 1)[0]
                        name_end = body.index(b"\0", pos + 5)
                        docs, p = sequences.setdefault(body[pos + 5:name_end].decode(), []), name_end + 1
                        while p < stop:
                            doc, p = decode_doc(body, p)
                            docs.append(doc)
                        pos = stop
                    command.update(sequences)
                    reply = self.command(command.get("$db", "admin"), command)
                    if not flags & 2:
                        self.send(request_id, OP_MSG, struct.pack("<I", 0) + b"\0" + encode_doc(reply))
        except (EOFError, ConnectionError):
            pass

    def command(self, db, cmd):
        name = next(iter(cmd))
        handler = getattr(self, "cmd_" + name.lower(), None)
        if handler is None:
            return error(59, "no such command: '%s'" % name)
        if name.lower() not in ("hello", "ismaster", "saslstart", "saslcontinue", "ping", "buildinfo", "endsessions") \
                and self.user is None:
            return error(13, "command %s requires authentication" % name)
        with self.server.store.lock:
            reply = handler(db, cmd)
        reply.setdefault("ok", 1.0)
        return reply

    def cmd_hello(self, db, cmd):
        reply = {"helloOk": True, "isWritablePrimary": True, "ismaster": True, "maxBsonObjectSize": 16777216,
                 "maxMessageSizeBytes": 48000000, "maxWriteBatchSize": 100000, "localTime": DateTime(0),
                 "logicalSessionTimeoutMinutes": 30, "connectionId": 1, "minWireVersion": 0, "maxWireVersion": 17,
                 "readOnly": False}
        if "saslSupportedMechs" in cmd:
            reply["saslSupportedMechs"] = ["SCRAM-SHA-256"]
        return reply

    cmd_ismaster = cmd_hello

    def cmd_ping(self, db, cmd):
        return {}

    def cmd_buildinfo(self, db, cmd):
        return {"version": "6.0.0", "versionArray": [6, 0, 0, 0], "maxBsonObjectSize": 16777216}

    def cmd_endsessions(self, db, cmd):
        return {}

    # SCRAM-SHA-256 (RFC 5802 / 7677): the client's proof is checked against the given password.
    def cmd_saslstart(self, db, cmd):
        if cmd.get("mechanism") != "SCRAM-SHA-256":
            return error(2, "mechanism not supported")
        first = cmd["payload"].data.decode()
        bare = first.split(",", 2)[2]
        attrs = dict(item.split("=", 1) for item in bare.split(","))
        user = attrs["n"]
        salt = hashlib.sha256(("salt:" + user).encode()).digest()[:16]
        nonce = attrs["r"] + base64.b64encode(os.urandom(18)).decode()
        server_first = "r=%s,s=%s,i=4096" % (nonce, base64.b64encode(salt).decode())
        self.scram = {"user": user, "bare": bare, "server_first": server_first, "nonce": nonce, "salt": salt, "db": db}
        return {"conversationId": 1, "done": False, "payload": Binary(0, server_first.encode())}

    def cmd_saslcontinue(self, db, cmd):
        scram, self.scram = self.scram, None
        if scram is None:
            return error(17, "no SASL conversation")
        final = cmd["payload"].data.decode()
        without_proof, proof = final.rsplit(",p=", 1)
        attrs = dict(item.split("=", 1) for item in without_proof.split(","))
        password = self.server.store.users.get(scram["user"])
        if password is None or attrs.get("r") != scram["nonce"]:
            return error(18, "Authentication failed.")
        salted = hashlib.pbkdf2_hmac("sha256", password.encode(), scram["salt"], 4096)
        client_key = hmac.new(salted, b"Client Key", hashlib.sha256).digest()
        auth_message = ",".join((scram["bare"], scram["server_first"], without_proof)).encode()
        signature = hmac.new(hashlib.sha256(client_key).digest(), auth_message, hashlib.sha256).digest()
        expected = bytes(a ^ b for a, b in zip(client_key, signature))
        if not hmac.compare_digest(expected, base64.b64decode(proof)):
            return error(18, "Authentication failed.")
        server_key = hmac.new(salted, b"Server Key", hashlib.sha256).digest()
        verifier = base64.b64encode(hmac.new(server_key, auth_message, hashlib.sha256).digest()).decode()
        self.user = (scram["db"], scram["user"])
        return {"conversationId": 1, "done": True, "payload": Binary(0, ("v=" + verifier).encode())}

    def cmd_insert(self, db, cmd):
        docs = cmd.get("documents", [])
        collection = self.server.store.collection(db, cmd["insert"])
        for doc in docs:
            doc.setdefault("_id", ObjectId(os.urandom(12)))
            collection.append(doc)
        return {"n": len(docs)}

    def batch(self, ns, docs, size, first):
        store = self.server.store
        size = size or len(docs)
        cursor_id = 0
        if len(docs) > size:
            cursor_id = store.next_cursor
            store.next_cursor += 1
            store.cursors[cursor_id] = (ns, docs[size:])
        return {"cursor": {first: docs[:size], "id": Int64(cursor_id), "ns": ns}}

    def cmd_find(self, db, cmd):
        docs = [d for d in self.server.store.collection(db, cmd["find"]) if matches(d, cmd.get("filter", {}))]
        limit = abs(cmd.get("limit", 0))
        if limit:
            docs = docs[:limit]
        size = len(docs) if cmd.get("singleBatch") else cmd.get("batchSize", 0)
        return self.batch("%s.%s" % (db, cmd["find"]), docs, size, "firstBatch")

    def cmd_getmore(self, db, cmd):
        ns, docs = self.server.store.cursors.pop(int(cmd["getMore"]), (None, None))
        if docs is None:
            return error(43, "cursor id %d not found" % cmd["getMore"])
        return self.batch(ns, docs, cmd.get("batchSize", 0), "nextBatch")

    def cmd_killcursors(self, db, cmd):
        killed = [c for c in cmd.get("cursors", []) if self.server.store.cursors.pop(int(c), None)]
        return {"cursorsKilled": killed, "cursorsNotFound": [], "cursorsAlive": [], "cursorsUnknown": []}

    def cmd_update(self, db, cmd):
        collection = self.server.store.collection(db, cmd["update"])
        n = 0
        for update in cmd.get("updates", []):
            if any(k.startswith("$") for k in update["u"]):
                return error(9, "only replacements are handled")
            for i, doc in enumerate(collection):
                if matches(doc, update["q"]):
                    replacement = dict(update["u"])
                    replacement["_id"] = doc["_id"]
                    collection[i] = replacement
                    n += 1
                    break
        return {"n": n, "nModified": n}

    def cmd_delete(self, db, cmd):
        collection = self.server.store.collection(db, cmd["delete"])
        n = 0
        for delete in cmd.get("deletes", []):
            hits = [d for d in collection if matches(d, delete["q"])]
            for doc in hits[:1] if delete.get("limit") == 1 else hits:
                collection.remove(doc)
                n += 1
        return {"n": n}


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    parser.add_argument("--port", type=int, default=27017)
    parser.add_argument("--user", action="append", default=[], metavar="NAME:PASSWORD")
    args = parser.parse_args()
    server = Server(("127.0.0.1", args.port), Connection)
    server.store = Store(dict(u.split(":", 1) for u in args.user))
    print("MongoDB stand-in on 127.0.0.1:%d" % args.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
