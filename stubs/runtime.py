#!/usr/bin/env python3
"""Stand-in for the runtime (M2EE), which can't be had here. It serves the admin API on
127.0.0.1:$M2EE_ADMIN_PORT, keeps what the update actions send, fails "start" while no
DatabasePassword is configured, and prints each request as a line of JSON."""
import base64, json, os
from http.server import BaseHTTPRequestHandler, HTTPServer

AUTH = base64.b64encode(os.environ["M2EE_ADMIN_PASS"].encode()).decode()
configuration = {}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.headers["X-M2EE-Authentication"] != AUTH:
            return self.send_error(401)
        request = json.loads(self.rfile.read(int(self.headers["Content-Length"])))
        print(json.dumps(request), flush=True)
        action = request["action"]
        reply = {"result": 0, "feedback": {}}
        if action.startswith("update_"):
            configuration.update(request["params"])
        elif action == "start" and not configuration.get("DatabasePassword"):
            reply = {"result": 3, "message": "Could not connect to the database",
                     "cause": "No DatabasePassword is configured"}
        self.send_response(200)
        self.end_headers()
        self.wfile.write(json.dumps(reply).encode())
        if action == "shutdown":
            os._exit(0)


server = HTTPServer(("127.0.0.1", int(os.environ["M2EE_ADMIN_PORT"])), Handler)
Handler.log_message = lambda *args: None
print("listening", flush=True)
server.serve_forever()
