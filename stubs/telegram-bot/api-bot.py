#!/usr/bin/env python3
"""Remplaçant local de l'API Bot de Telegram, pour essayer les avis du relais sans Telegram.

Répond à POST /bot<jeton>/sendMessage comme l'API (ok, message_id) et écrit chaque message reçu,
une ligne JSON par message, sur la sortie standard (et dans --journal s'il est donné). Le relais
s'y adresse avec ELNEREL_TELEGRAM_URL=http://127.0.0.1:<port>.

    python3 stubs/telegram-bot/api-bot.py --port 47080 [--journal messages.jsonl] [--refuser]
"""
import argparse
import json
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
parser.add_argument("--port", type=int, default=47080)
parser.add_argument("--journal")
parser.add_argument("--refuser", action="store_true", help="répondre « chat not found » à chaque envoi")
options = parser.parse_args()
numero = 0


class ApiBot(BaseHTTPRequestHandler):
    def do_POST(self):
        global numero
        corps = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if not self.path.startswith("/bot") or not self.path.endswith("/sendMessage"):
            return self.repondre(404, {"ok": False, "error_code": 404, "description": "Not Found"})
        message = json.loads(corps or b"{}")
        ligne = json.dumps({"jeton": self.path[4:-len("/sendMessage")], **message}, ensure_ascii=False)
        print(ligne, flush=True)
        if options.journal:
            with open(options.journal, "a", encoding="utf-8") as journal:
                journal.write(ligne + "\n")
        if options.refuser:
            return self.repondre(400, {"ok": False, "error_code": 400, "description": "Bad Request: chat not found"})
        numero += 1
        self.repondre(200, {"ok": True, "result": {"message_id": numero, "chat": {"id": message.get("chat_id")}, "text": message.get("text")}})

    def repondre(self, statut, contenu):
        octets = json.dumps(contenu).encode()
        self.send_response(statut)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(octets)))
        self.end_headers()
        self.wfile.write(octets)

    def log_message(self, *_):
        pass


ThreadingHTTPServer(("127.0.0.1", options.port), ApiBot).serve_forever()
