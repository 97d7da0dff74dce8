#!/usr/bin/env python3
"""Stand-ins for the web services SupportLib's clients call (none reachable here), python3 standard
library only, on 127.0.0.1: one server, a handler per service, each keeping its own state.

  /recaptcha/api/siteverify            reCAPTCHA: success only for the --recaptcha SECRET:TOKEN pair
  /accounts/ClientLogin, /cloudprint/  ClientLogin and Cloud Print (search, jobs, submit)
  /1.3/?method=listSubscribe           MailChimp 1.3
  /api/transact.php                    the payment gateway (a billing stand-in: declines every auth,
                                       sale and credit unless POST /stub/gateway/approve said "true")
  /api/lists.json, /api/subscription_campaigns/ID/...   SignalHq
  /sendmsg                             the SMS gateway device
  /webservice.php                      vTiger CRM

The clients' fixed hosts reach it through stubs/StandInRouting.cs.
"""
import argparse
import base64
import email.parser
import hashlib
import itertools
import json
import os
import re
import threading
import time
import urllib.parse
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ids = itertools.count(1)
lock = threading.Lock()


class State:
    def __init__(self, args):
        self.recaptcha = tuple(args.recaptcha.split(":", 1))
        self.google = dict(u.split(":", 1) for u in args.google_user)
        self.auth_tokens = set()
        self.printers = [dict(zip(("id", "name"), p.split(":", 1)), description="", status="ONLINE") for p in args.printer]
        self.print_jobs = []
        self.mailchimp_key, self.mailchimp_lists = args.mailchimp_key, {l: set() for l in args.mailchimp_list}
        self.gateway = tuple(args.gateway.split(":", 1))
        self.approve = False
        self.vault = {}
        self.signalhq_token = args.signalhq_token
        self.signalhq_lists = {int(l.split(":", 1)[0]): {"name": l.split(":", 1)[1], "subscriptions": []} for l in args.signalhq_list}
        self.sms = tuple(args.sms.split(":", 1))
        self.vtiger_keys = dict(u.split(":", 1) for u in args.vtiger_user)
        self.vtiger_tokens, self.vtiger_sessions, self.vtiger_records = {}, {}, {}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_request(self, code="-", size="-"):
        print("%s %s %s" % (self.command, self.path, code), flush=True)

    def reply(self, status, body, content_type="text/plain"):
        data = body if isinstance(body, bytes) else body.encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def json(self, value, status=200):
        self.reply(status, json.dumps(value), "application/json")

    def do_GET(self):
        self.dispatch(b"")

    def do_POST(self):
        self.dispatch(self.rfile.read(int(self.headers.get("Content-Length") or 0)))

    def dispatch(self, body):
        url = urllib.parse.urlsplit(self.path)
        path = "/" + url.path.lstrip("/")
        query = {k: v[0] for k, v in urllib.parse.parse_qs(url.query, keep_blank_values=True).items()}
        self.state = self.server.state
        with lock:
            for pattern, handler in ROUTES:
                m = re.fullmatch(pattern, path)
                if m:
                    return handler(self, query, body, *m.groups())
        self.reply(404, "not found")

    # ---- reCAPTCHA ----
    def siteverify(self, query, body):
        secret, token = self.state.recaptcha
        if query.get("secret") != secret:
            return self.json({"success": False, "error-codes": ["invalid-input-secret"]})
        if query.get("response") != token:
            return self.json({"success": False, "error-codes": ["invalid-input-response"]})
        self.json({"success": True, "challenge_ts": time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime()), "hostname": "localhost"})

    # ---- ClientLogin and Cloud Print ----
    def client_login(self, query, body):
        if self.state.google.get(query.get("Email")) != query.get("Passwd") or query.get("service") != "cloudprint":
            return self.reply(403, "Error=BadAuthentication\n")
        token = base64.urlsafe_b64encode(os.urandom(24)).decode().rstrip("=")
        self.state.auth_tokens.add(token)
        self.reply(200, "SID=%s\nLSID=%s\nAuth=%s\n" % (token[:8], token[8:16], token))

    def authorized(self):
        return self.headers.get("Authorization", "").replace("GoogleLogin auth=", "") in self.state.auth_tokens

    def cloudprint(self, query, body, operation):
        if not self.authorized():
            return self.reply(403, "<HTML><TITLE>Token invalid</TITLE></HTML>", "text/html")
        if operation == "search":
            return self.json({"success": True, "printers": self.state.printers})
        printer = query.get("printerid")
        if printer not in [p["id"] for p in self.state.printers]:
            return self.json({"success": False, "message": "Printer not found: %s" % printer})
        if operation == "jobs":
            return self.json({"success": True, "jobs": [j for j in self.state.print_jobs if j["printerid"] == printer]})
        if operation != "submit":
            return self.reply(404, "not found")
        content_type = self.headers.get("Content-Type", "")
        if content_type.startswith("multipart/form-data"):
            message = email.parser.BytesParser().parsebytes(b"Content-Type: " + content_type.encode() + b"\r\n\r\n" + body)
            fields = {part.get_param("name", header="content-disposition"): part.get_payload(decode=True) for part in message.get_payload()}
            content = fields["content"]
            kind = fields["contentType"].decode()
            if kind == "dataUrl":
                header, data = content.split(b",", 1)
                kind, content = header[5:].split(b";")[0].decode(), base64.b64decode(data)
            fields = {k: v.decode(errors="replace") for k, v in fields.items() if k != "content"}
            file_url = "file:%d-bytes" % len(content)
        else:
            fields = {k: v[0] for k, v in urllib.parse.parse_qs(body.decode()).items()}
            kind, file_url = fields["contentType"], fields["content"]
        now = str(int(time.time() * 1000))
        job = {"id": str(next(ids)), "printerid": printer, "title": fields.get("title", ""), "contentType": kind,
               "fileUrl": file_url, "ticketUrl": "", "createTime": now, "updateTime": now, "status": "QUEUED",
               "errorCode": "", "tags": []}
        self.state.print_jobs.append(job)
        self.json(dict(job, success=True, message="Print job added."))

    # ---- MailChimp 1.3 ----
    def mailchimp(self, query, body):
        if query.get("method") != "listSubscribe":
            return self.json({"error": "Invalid method", "code": -32601})
        params = json.loads(body.decode())
        if params.get("apikey") != self.state.mailchimp_key:
            return self.json({"error": "Invalid MailChimp API Key: %s" % params.get("apikey"), "code": 104})
        members = self.state.mailchimp_lists.get(params.get("id"))
        if members is None:
            return self.json({"error": "Invalid MailChimp List ID: %s" % params.get("id"), "code": 200})
        address = params.get("email_address", "")
        if not re.fullmatch(r"[^@\s]+@[^@\s]+\.[^@\s]+", address):
            return self.json({"error": "Invalid Email Address: %s" % address, "code": 502})
        if address.lower() in members:
            return self.json({"error": "%s is already subscribed to list %s" % (address, params["id"]), "code": 214})
        members.add(address.lower())
        self.json(True)

    # ---- payment gateway ----
    def gateway(self, query, body):
        form = urllib.parse.parse_qs(body.decode(), keep_blank_values=True)
        field = lambda name: next((v for v in form.get(name, []) if v), "")
        answer = {"response": "3", "responsetext": "", "authcode": "", "transactionid": "0", "avsresponse": "",
                  "cvvresponse": "", "orderid": "", "type": field("type"), "response_code": "300"}
        vault_id = field("customer_vault_id")
        if (field("username"), field("password")) != self.state.gateway:
            answer["responsetext"] = "Authentication Failed"
        elif field("customer_vault") in ("add_customer", "update_customer"):
            record_fields = {k: v[0] for k, v in form.items() if k not in ("username", "password", "customer_vault", "customer_vault_id") and v[0]}
            adding = field("customer_vault") == "add_customer"
            if adding and not field("ccnumber"):
                answer["responsetext"] = "Invalid Credit Card Number REFID:%d" % next(ids)
            elif adding and vault_id in self.state.vault:
                answer["responsetext"] = "Duplicate Customer Vault Id REFID:%d" % next(ids)
            elif not adding and vault_id not in self.state.vault:
                answer["responsetext"] = "Invalid Customer Vault Id REFID:%d" % next(ids)
            else:
                vault_id = vault_id or str(next(ids))
                self.state.vault.setdefault(vault_id, {}).update(record_fields)
                answer.update(response="1", response_code="100", customer_vault_id=vault_id,
                              responsetext="Customer Added" if adding else "Customer Update Successful")
        elif field("type") in ("auth", "sale", "credit"):
            if not re.fullmatch(r"\d+(\.\d+)?", field("amount")):
                answer["responsetext"] = "Invalid amount REFID:%d" % next(ids)
            elif not field("ccnumber") and vault_id not in self.state.vault:
                answer["responsetext"] = "Invalid Credit Card Number REFID:%d" % next(ids)
            elif self.state.approve:
                answer.update(response="1", responsetext="SUCCESS", authcode="%06d" % next(ids), transactionid=str(next(ids)),
                              avsresponse="Y", cvvresponse="M", response_code="100")
            else:
                answer.update(response="2", responsetext="DECLINE", transactionid=str(next(ids)), avsresponse="N",
                              cvvresponse="N", response_code="200")
        else:
            answer["responsetext"] = "Invalid Transaction Type REFID:%d" % next(ids)
        self.reply(200, "&".join("%s=%s" % kv for kv in answer.items()))

    def gateway_approve(self, query, body):
        self.state.approve = body.decode().strip().lower() == "true"
        self.reply(200, str(self.state.approve))

    # ---- SignalHq ----
    def signalhq(self, query, body, list_id=None, operation=None):
        if self.headers.get("api_token") != self.state.signalhq_token:
            return self.reply(401, "HTTP Token: Access denied.")
        if list_id is None:
            return self.json([{"id": i, "name": l["name"], "created_at": "2024-01-01T00:00:00Z", "status": "active",
                               "sms_subscribers": len(l["subscriptions"]), "email_subscribers": 0}
                              for i, l in self.state.signalhq_lists.items()])
        campaign = self.state.signalhq_lists.get(int(list_id))
        if campaign is None:
            return self.reply(404, "<error>Subscription campaign not found</error>", "application/xml")
        if operation == "subscriptions" and self.command == "GET":
            return self.reply(200, "<subscriptions>%s</subscriptions>" % "".join(campaign["subscriptions"]), "application/xml")
        text = re.sub(r"^<\?xml[^>]*\?>", "", body.decode()).strip()
        root = ET.fromstring(text)
        if operation == "subscriptions":
            phone = root.findtext("user/mobile-phone")
            if root.tag != "subscription" or not phone:
                return self.reply(422, "<errors><error>Mobile phone can't be blank</error></errors>", "application/xml")
            campaign["subscriptions"].append(text)
            return self.reply(200, text, "application/xml")
        subscribed = {ET.fromstring(s).findtext("user/mobile-phone") for s in campaign["subscriptions"]}
        numbers = [n.text for n in root.findall("users/mobile_phone")]
        unknown = [n for n in numbers if n not in subscribed]
        if root.tag != "message" or not root.findtext("text") or unknown:
            return self.reply(422, "<errors><error>Not subscribed: %s</error></errors>" % ",".join(unknown), "application/xml")
        self.reply(200, "<message><sent>%d</sent></message>" % len(numbers), "application/xml")

    # ---- SMS gateway device ----
    def sendmsg(self, query, body):
        if (query.get("user"), query.get("passwd")) != self.state.sms:
            return self.reply(200, "Err: 1")
        if not query.get("to") or len(query.get("text", "")) > 160:
            return self.reply(200, "Err: 3")
        self.reply(200, "ID: %d" % next(ids))

    # ---- vTiger ----
    def vtiger(self, query, body):
        params = dict(query, **{k: v[0] for k, v in urllib.parse.parse_qs(body.decode(), keep_blank_values=True).items()})
        operation = params.get("operation")
        fail = lambda code, message: self.json({"success": False, "error": {"code": code, "message": message}})
        if operation == "getchallenge":
            token = hashlib.md5(os.urandom(16)).hexdigest()[:13]
            self.state.vtiger_tokens[token] = params.get("username")
            now = int(time.time())
            return self.json({"success": True, "result": {"token": token, "serverTime": now, "expireTime": now + 300}})
        if operation == "login":
            key = self.state.vtiger_keys.get(params.get("username"))
            match = [t for t, user in self.state.vtiger_tokens.items()
                     if key and user == params.get("username") and hashlib.md5((t + key).encode()).hexdigest() == params.get("accessKey")]
            if not match:
                return fail("INVALID_USER_CREDENTIALS", "Invalid username or password")
            del self.state.vtiger_tokens[match[0]]
            session = hashlib.md5(os.urandom(16)).hexdigest()
            self.state.vtiger_sessions[session] = "19x%d" % (list(self.state.vtiger_keys).index(params["username"]) + 1)
            return self.json({"success": True, "result": {"sessionName": session, "userId": self.state.vtiger_sessions[session],
                                                          "version": "0.22", "vtigerVersion": "5.4.0"}})
        if params.get("sessionName") not in self.state.vtiger_sessions:
            return fail("INVALID_SESSIONID", "Session Identifier provided is Invalid")
        records = self.state.vtiger_records
        if operation == "logout":
            del self.state.vtiger_sessions[params["sessionName"]]
            return self.json({"success": True, "result": {"message": "successfull"}})
        if operation == "describe":
            module = params.get("elementType", "")
            names = sorted({f for r in records.values() if r["_module"] == module for f in r if f != "_module"} | {"id"})
            return self.json({"success": True, "result": {"label": module, "name": module, "createable": True,
                                                          "fields": [{"name": n, "label": n} for n in names]}})
        if operation == "query":
            m = re.fullmatch(r"\s*select \* from (\w+)(?: where (\w+)\s*=\s*'([^']*)')?\s*;?\s*", params.get("query", ""), re.I)
            if not m:
                return fail("QUERY_SYNTAX_ERROR", "Syntax Error on line 1")
            module, field, value = m.groups()
            return self.json({"success": True, "result": [public(r) for r in records.values()
                                                          if r["_module"] == module and (field is None or r.get(field) == value)]})
        if operation == "create":
            module = params.get("elementType", "")
            element = {k: v for k, v in json.loads(params["element"]).items() if v is not None}
            record = dict(element, _module=module, id="%dx%d" % (MODULE_IDS.get(module, 99), next(ids)))
            if module == "Accounts":
                record["account_no"] = "ACC%d" % next(ids)
            records[record["id"]] = record
            return self.json({"success": True, "result": public(record)})
        record = records.get(params.get("id") or json.loads(params.get("element", "{}")).get("id"))
        if record is None:
            return fail("ACCESS_DENIED", "Permission to perform the operation is denied for id")
        if operation == "retrieve":
            return self.json({"success": True, "result": public(record)})
        if operation == "update":
            record.update({k: v for k, v in json.loads(params["element"]).items() if v is not None})
            return self.json({"success": True, "result": public(record)})
        fail("UNKNOWN_OPERATION", "Unknown operation requested")


MODULE_IDS = {"Leads": 10, "Accounts": 11, "Contacts": 12, "Invoice": 16}


def public(record):
    return {k: v for k, v in record.items() if k != "_module"}


ROUTES = [
    (r"/recaptcha/api/siteverify", Handler.siteverify),
    (r"/accounts/ClientLogin", Handler.client_login),
    (r"/cloudprint/(\w+)", Handler.cloudprint),
    (r"/1\.3/", Handler.mailchimp),
    (r"/api/transact\.php", Handler.gateway),
    (r"/stub/gateway/approve", Handler.gateway_approve),
    (r"/api/lists\.json", Handler.signalhq),
    (r"/api/subscription_campaigns/(\d+)/(subscriptions|send_message_to_subscribers)\.xml", Handler.signalhq),
    (r"/sendmsg", Handler.sendmsg),
    (r"/webservice\.php", Handler.vtiger),
]


def main():
    parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    parser.add_argument("--port", type=int, default=8780)
    parser.add_argument("--recaptcha", default="captcha-secret:captcha-token", metavar="SECRET:TOKEN")
    parser.add_argument("--google-user", action="append", default=[], metavar="EMAIL:PASSWORD")
    parser.add_argument("--printer", action="append", default=[], metavar="ID:NAME")
    parser.add_argument("--mailchimp-key", default="mailchimp-key")
    parser.add_argument("--mailchimp-list", action="append", default=[], metavar="LIST_ID")
    parser.add_argument("--gateway", default="gateway-user:gateway-password", metavar="USER:PASSWORD")
    parser.add_argument("--signalhq-token", default="signalhq-token")
    parser.add_argument("--signalhq-list", action="append", default=[], metavar="ID:NAME")
    parser.add_argument("--sms", default="sms-user:sms-password", metavar="USER:PASSWORD")
    parser.add_argument("--vtiger-user", action="append", default=[], metavar="USER:ACCESS_KEY")
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.state = State(args)
    print("Web service stand-ins on http://127.0.0.1:%d" % args.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
