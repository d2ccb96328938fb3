#!/usr/bin/env python3
"""Account-server stand-in (not the real account service): answers DraroLio's sign-in calls on
127.0.0.1 so the program and its tests can sign in on this machine.

  python3 server.py PORT [--users users.json] [--tokens FILE] [--ttl SECONDS]

api.php?action=app_login  form fields username, password, checked against the users file.
api.php?action=auto_login JSON employee_id, login_token: accepted only for a token this
                          stand-in issued that has not expired.
Answers {"success", "message", "data": {employee_id, username, employee_name, department,
district, login_token, token_expire}}. Issued tokens are kept in FILE (default: the system's
temporary folder), so they outlive a restart of the stand-in.
"""
import argparse
import json
import os
import secrets
import tempfile
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

HERE = os.path.dirname(os.path.abspath(__file__))
parser = argparse.ArgumentParser()
parser.add_argument("port", type=int)
parser.add_argument("--users", default=os.path.join(HERE, "users.json"))
parser.add_argument("--tokens", default=os.path.join(tempfile.gettempdir(), "drarolio-account-tokens.json"))
parser.add_argument("--ttl", type=int, default=8 * 3600)
args = parser.parse_args()
lock = threading.Lock()


def load_users():
    with open(args.users, encoding="utf-8") as f:
        return json.load(f)


def load_tokens():
    try:
        with open(args.tokens, encoding="utf-8") as f:
            return json.load(f)
    except (OSError, ValueError):
        return {}


def session_data(user, token, expire):
    return {"employee_id": user["employee_id"], "username": user["username"],
            "employee_name": user["employee_name"], "department": user["department"],
            "district": user["district"], "login_token": token, "token_expire": str(int(expire))}


def app_login(fields):
    username = fields.get("username", [""])[0].strip()
    password = fields.get("password", [""])[0]
    user = next((u for u in load_users() if u["username"] == username), None)
    if user is None or user["password"] != password:
        return {"success": False, "message": "账号或密码错误"}
    token, expire = secrets.token_hex(24), time.time() + args.ttl
    with lock:
        tokens = load_tokens()
        tokens[token] = {"employee_id": user["employee_id"], "expire": expire}
        with open(args.tokens, "w", encoding="utf-8") as f:
            json.dump(tokens, f)
    return {"success": True, "message": "登录成功", "data": session_data(user, token, expire)}


def auto_login(body):
    try:
        employee_id, token = int(body.get("employee_id", 0)), str(body.get("login_token", ""))
    except (TypeError, ValueError):
        return {"success": False, "message": "请求格式错误"}
    with lock:
        issued = load_tokens().get(token)
    if issued is None or issued["employee_id"] != employee_id or issued["expire"] <= time.time():
        return {"success": False, "message": "登录已失效，请重新登录"}
    user = next((u for u in load_users() if u["employee_id"] == employee_id), None)
    if user is None:
        return {"success": False, "message": "账号不存在"}
    return {"success": True, "message": "自动登录成功", "data": session_data(user, token, issued["expire"])}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        action = parse_qs(urlparse(self.path).query).get("action", [""])[0]
        raw = self.rfile.read(int(self.headers.get("Content-Length", 0) or 0)).decode("utf-8")
        if action == "app_login":
            answer = app_login(parse_qs(raw, keep_blank_values=True))
        elif action == "auto_login":
            try:
                answer = auto_login(json.loads(raw or "{}"))
            except ValueError:
                answer = {"success": False, "message": "请求格式错误"}
        else:
            answer = {"success": False, "message": "未知接口"}
        payload = json.dumps(answer, ensure_ascii=False).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(payload)))
        self.end_headers()
        self.wfile.write(payload)

    def log_message(self, fmt, *a):
        pass


ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
