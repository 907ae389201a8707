#!/usr/bin/env python3
"""Stand-in for the Evvalin Cloud upload service, for local runs and tests.

Serves on 127.0.0.1 the REST endpoints that CloudService and SyncService call, with the accounts
in accounts.json, and runs moto's S3 server beside it as the storage that its keys are for.
"""
import json
import os
import secrets
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

import boto3
from moto.server import ThreadedMotoServer

HOST = "127.0.0.1"
PORT = int(os.environ.get("EVVALIN_CLOUD_PORT", "8750"))
S3_PORT = int(os.environ.get("EVVALIN_S3_PORT", "8751"))
BUCKET = "evvalin-uploads"
LOCATION = "eu-central-1"
KEY_VALIDITY = 900

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "accounts.json")) as f:
    ACCOUNTS = {account["email"]: account["password"] for account in json.load(f)}

tokens = {}
synced = {}


def aws(service):
    return boto3.client(service, endpoint_url="http://%s:%d" % (HOST, S3_PORT), region_name=LOCATION,
                        aws_access_key_id="stand-in", aws_secret_access_key="stand-in")


def folder(email):
    return "accounts/%s/" % email


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body=None, headers=()):
        data = json.dumps(body).encode() if body is not None else b""
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, value)
        if body is not None:
            self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def form(self):
        length = int(self.headers.get("Content-Length") or 0)
        fields = parse_qs(self.rfile.read(length).decode(), keep_blank_values=True)
        return {name: values[0] for name, values in fields.items()}

    def account(self):
        email = tokens.get(self.headers.get("Authorization"))
        if email is None:
            self.answer(401, {"error": "unknown token"})
        return email

    def do_POST(self):
        path = urlparse(self.path).path
        form = self.form()
        if path == "/api/v1/login":
            email = form.get("email")
            if email not in ACCOUNTS or ACCOUNTS[email] != form.get("password"):
                return self.answer(401, {"error": "wrong email or password"})
            token = secrets.token_hex(16)
            tokens[token] = email
            return self.answer(201, {"token": token, "bucket": BUCKET, "location": LOCATION, "path": folder(email)})
        email = self.account()
        if email is None:
            return
        if path == "/api/v1/upload_keys":
            # moto's S3 takes any keys; fresh ones each time show that the client stores them.
            return self.answer(201, {"aws_access_key_id": "ASIA" + secrets.token_hex(8).upper(),
                                     "aws_secret_access_key": secrets.token_urlsafe(30),
                                     "aws_session_token": secrets.token_urlsafe(96)},
                               [("X-URL-Validity", str(KEY_VALIDITY))])
        if path == "/api/v1/status":
            return self.answer(201, {"bucket": BUCKET, "location": LOCATION,
                                     "path": folder(email) + uuid.uuid4().hex + "/",
                                     "domain": "%s:%d/%s" % (HOST, S3_PORT, BUCKET),
                                     "ssl": False, "customDomain": False,
                                     "headers": {"account": email}, "tagDict": {"account": email}})
        if path == "/api/v1/sync":
            uploads = synced.setdefault(email, {})
            upload = json.loads(form.get("upload", "{}"))
            if form.get("action") == "create":
                uploads[upload["uuid"]] = upload
            elif form.get("action") == "delete":
                uploads.pop(upload["uuid"], None)
            return self.answer(200, {"count": len(uploads)})
        self.answer(404, {"error": "no such endpoint"})

    def do_DELETE(self):
        url = urlparse(self.path)
        if url.path != "/api/v1/file":
            return self.answer(404, {"error": "no such endpoint"})
        email = self.account()
        if email is None:
            return
        key = parse_qs(url.query).get("file", [""])[0]
        s3 = aws("s3")
        try:
            if not key.startswith(folder(email)):
                raise KeyError(key)
            s3.head_object(Bucket=BUCKET, Key=key)
        except (KeyError, s3.exceptions.ClientError):
            return self.answer(404, {"error": "no such file"})
        s3.delete_object(Bucket=BUCKET, Key=key)
        self.answer(204)


def main():
    storage = ThreadedMotoServer(ip_address=HOST, port=S3_PORT)
    storage.start()
    s3 = aws("s3")
    s3.create_bucket(Bucket=BUCKET, CreateBucketConfiguration={"LocationConstraint": LOCATION})
    s3.put_bucket_policy(Bucket=BUCKET, Policy=json.dumps({"Version": "2012-10-17", "Statement": [
        {"Effect": "Allow", "Principal": "*", "Action": "s3:GetObject", "Resource": "arn:aws:s3:::%s/*" % BUCKET}]}))
    print("Evvalin Cloud stand-in on http://%s:%d/, S3 on http://%s:%d/" % (HOST, PORT, HOST, S3_PORT), flush=True)
    ThreadingHTTPServer((HOST, PORT), Handler).serve_forever()


if __name__ == "__main__":
    main()
