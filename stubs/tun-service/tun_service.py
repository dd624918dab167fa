#!/usr/bin/env python3
"""Stand-in for the EvsaTix tun service (the tunnel driver's service) and the Gateways behind it.

Start it (Python 3, standard library only):

    python3 stubs/tun-service/tun_service.py [--pipe evsatixtun] [--control PATH] [--jwt-secret S]

It owns the pipe: under Mono on Linux the client's NamedPipeClientStream(".", "evsatixtun") is the
Unix stream socket $TMPDIR/CoreFxPipe_evsatixtun (TMPDIR defaults to /tmp); a stale socket file is
removed at start. One client at a time; the next is accepted when it closes. Each message is one
UTF-8 JSON-RPC 2.0 line in both directions (TunDriver.cs, TunDriverRpcService.cs).

Client -> service: set_log_level {level}, enable_fips, deploy {id, sites, ca, p12, dns-servers, ...},
undeploy, gateway_disconnected {gateways: [{id, site-id, gw-id}]} (all answered true; an unknown
method gets -32601, bad params -32602) and the notification send_to {id, site-id, message}.
Service -> client: on_hello when a client connects (this service starts afresh for each one),
on_status {id, sites: {<site name>: {status, gateway, protocol-version, error-code, error, host,
ip}}, tun-ip4, tun-ip6}, on_send_to {id, site_id, message}, on_send_to_error {id, site_id}, on_error.

A deploy reports every site "connected" on its highest-weight gateway (tunnel ready, nobody logged
in). Each send_to message goes to that site's Gateway, which answers the control-channel requests
login / update-tokens {claimsToken, untrustedClaimsToken, entitlementToken, version} with true or a
JSON-RPC error (codes of ControlChannelClient.ControlChannelErrorCodes); a good login turns the
site "up". Error codes: claims token missing/unreadable/badly signed 3, expired 5, revoked 8;
entitlement token missing/unreadable/badly signed/for another site 4, expired 6, revoked 7; untrusted
claims token unreadable 9; update-tokens before a login 0; bad params 2; other methods -32601.
Signatures are checked only with --jwt-secret (HS256). Undeploy, or the pipe closing, forgets everything.

Control interface: a Unix socket (--control, default $TMPDIR/<pipe>-stub.control), one command per
line, one answer line each ("ok ..." or "error ..."). Send one with
    python3 stubs/tun-service/tun_service.py --command "renew site1 <token-id> 60"
  renew <site> <token-id> <seconds>          gateway notice on_token_renewal_notification {id, timeLeft}
  revoke <site> <token-id> <seconds> [reason] on_token_revocation {id, reason, timeLeft}; the gateway
                                             then refuses that token (code 7 or 8)
  otp <site> [provider=GUID] [suffix=S] <message...>
                                             remedy on_otp_authentication {message, claimSuffix,
                                             providerId, actionIdentifier}
  remove-session <site> <reason...>          on_session_removed {reason}; the gateway forgets the
                                             login (update-tokens then gets code 0), site -> connected
  drop-channel <site>                        on_send_to_error for the site; login forgotten, site ->
                                             connected
  down <site>                                the tunnel to the site's gateway is lost: login forgotten, site ->
                                             disconnected until the next deploy
  push <site> <method> <json-params>         any other gateway notice (on_display_message, on_reason, ...)
  error <code> <message...>                  on_error {code, message} on the pipe (1-6: TunDriverError)
  drop-pipe                                  closes the client's connection (its reconnect path)
  status                                     prints the deployed sites and sessions
"""
import argparse, base64, hashlib, hmac, ipaddress, json, os, signal, socket, sys, threading, time, uuid
from urllib.parse import urlsplit

# ControlChannelClient.ControlChannelErrorCodes (ControlChannelClient.cs): what the client maps.
NO_SESSION, SERVER_ERROR, INVALID_MESSAGE = 0, 1, 2
CLAIMS_INVALID, ENTITLEMENT_INVALID, CLAIMS_EXPIRED = 3, 4, 5
ENTITLEMENT_EXPIRED, ENTITLEMENT_REVOKED, CLAIMS_REVOKED, UNTRUSTED_INVALID = 6, 7, 8, 9
METHOD_NOT_FOUND, INVALID_PARAMS, INVALID_REQUEST, PARSE_ERROR = -32601, -32602, -32600, -32700
PROTOCOL_VERSION = 1  # SiteStatus.ProtocolVersion; the client does not use it (GatewayLogicFactory)


def log(text):
    print(time.strftime("%H:%M:%S ") + "tun-stub: " + text, file=sys.stderr, flush=True)


def arg(params, name, index, default=None):
    """A named (object) or positional (array) parameter; '-' and '_' in names are interchangeable."""
    if isinstance(params, dict):
        for key in (name, name.replace("_", "-"), name.replace("-", "_")):
            if key in params:
                return params[key]
        return default
    if isinstance(params, list) and index < len(params):
        return params[index]
    return default


class RpcError(Exception):
    def __init__(self, code, message):
        super().__init__(message)
        self.code, self.message = code, message


def b64url(part):
    return base64.urlsafe_b64decode(part + "=" * (-len(part) % 4))


def read_jwt(token, code, what, secret):
    """The payload of a JWT; RpcError(code) when it is not one, or (with a secret) not HS256-signed by it."""
    if not isinstance(token, str) or token.count(".") != 2:
        raise RpcError(code, f"{what} is missing or not a JWT")
    head, body, sig = token.split(".")
    try:
        header, payload = json.loads(b64url(head)), json.loads(b64url(body))
    except ValueError as e:
        raise RpcError(code, f"{what} cannot be read: {e}")
    if not isinstance(payload, dict):
        raise RpcError(code, f"{what} payload is not an object")
    if secret is not None:
        good = hmac.new(secret, f"{head}.{body}".encode(), hashlib.sha256).digest()
        try:
            ok = header.get("alg") == "HS256" and hmac.compare_digest(b64url(sig), good)
        except ValueError:
            ok = False
        if not ok:
            raise RpcError(code, f"{what} signature is not valid")
    return payload


def expired(payload):
    """exp is seconds since 1970; a token without exp does not expire by time (as the client reads it)."""
    exp = payload.get("exp")
    return isinstance(exp, (int, float)) and exp <= time.time()


class Gateway:
    """The control-channel end of one gateway of one site: keeps the session that login opens."""

    def __init__(self, site, gateway_id, service):
        self.site, self.id, self.service = site, gateway_id, service
        self.session = None  # {"claims": raw, "untrusted": raw, "entitlement": raw, "version": n}

    def handle(self, message):
        """Answers one JSON-RPC message from the client; returns the reply, or None for none."""
        if not isinstance(message, dict) or "method" not in message:
            log(f"[{self.site}/{self.id}] not a request, ignored: {json.dumps(message)[:200]}")
            return None
        rid, method, params = message.get("id"), message.get("method"), message.get("params")
        try:
            if method == "login":
                result = self.login(params)
            elif method == "update-tokens":
                result = self.update_tokens(params)
            else:
                raise RpcError(METHOD_NOT_FOUND, f"Method '{method}' not found")
        except RpcError as e:
            log(f"[{self.site}/{self.id}] {method} refused: code {e.code}, {e.message}")
            return None if rid is None else {"jsonrpc": "2.0", "id": rid, "error": {"code": e.code, "message": e.message}}
        return None if rid is None else {"jsonrpc": "2.0", "id": rid, "result": result}

    def tokens(self, params):
        if not isinstance(params, (dict, list)):
            raise RpcError(INVALID_MESSAGE, "params must hold the tokens")
        version = arg(params, "version", 3)
        if version is not None and (not isinstance(version, int) or isinstance(version, bool)):
            raise RpcError(INVALID_MESSAGE, "version is not a number")
        return (arg(params, "claimsToken", 0), arg(params, "untrustedClaimsToken", 1),
                arg(params, "entitlementToken", 2), version)

    def login(self, params):
        claims, untrusted, entitlement, version = self.tokens(params)
        self.session = self.check(claims, untrusted, entitlement, version)
        log(f"[{self.site}/{self.id}] login accepted: {self.describe()}")
        self.service.set_site_state(self.site, "up", self, report=False)  # reported after the answer
        return True

    def update_tokens(self, params):
        if self.session is None:
            raise RpcError(NO_SESSION, "No session: log in first")
        claims, untrusted, entitlement, version = self.tokens(params)
        s = self.session
        self.session = self.check(claims or s["claims"], untrusted or s["untrusted"],
                                  entitlement or s["entitlement"], version if version is not None else s["version"])
        log(f"[{self.site}/{self.id}] update-tokens accepted: {self.describe()}")
        return True

    def check(self, claims, untrusted, entitlement, version):
        secret, revoked = self.service.secret, self.service.revoked
        c = read_jwt(claims, CLAIMS_INVALID, "claims token", secret)
        if c.get("jti") in revoked:
            raise RpcError(CLAIMS_REVOKED, f"claims token {c.get('jti')} is revoked")
        if expired(c):
            raise RpcError(CLAIMS_EXPIRED, f"claims token {c.get('jti')} has expired")
        if untrusted is not None:
            read_jwt(untrusted, UNTRUSTED_INVALID, "untrusted claims token", None)  # alg "none", unsigned
        e = read_jwt(entitlement, ENTITLEMENT_INVALID, "entitlement token", secret)
        site = e.get("site") if isinstance(e.get("site"), dict) else {}
        if self.site not in (site.get("name"), site.get("id")):
            raise RpcError(ENTITLEMENT_INVALID, f"entitlement token {e.get('jti')} is for site "
                                                f"'{site.get('name') or site.get('id')}', not '{self.site}'")
        if e.get("jti") in revoked:
            raise RpcError(ENTITLEMENT_REVOKED, f"entitlement token {e.get('jti')} is revoked")
        if expired(e):
            raise RpcError(ENTITLEMENT_EXPIRED, f"entitlement token {e.get('jti')} has expired")
        return {"claims": claims, "untrusted": untrusted, "entitlement": entitlement, "version": version,
                "claims_id": c.get("jti"), "entitlement_id": e.get("jti"), "user": c.get("username")}

    def describe(self):
        s = self.session
        return "no session" if s is None else \
            f"user {s['user']}, claims {s['claims_id']}, entitlement {s['entitlement_id']}, version {s['version']}"


class TunService:
    def __init__(self, secret):
        self.secret, self.revoked = secret, set()
        self.lock, self.send_lock = threading.RLock(), threading.Lock()
        self.conn = None
        self.reset()

    def reset(self):
        with self.lock:
            self.deploy_id, self.config, self.sites = None, None, {}

    # ---- pipe ----
    def send(self, method, params):
        with self.lock:
            conn = self.conn
        if conn is None:
            return False
        return self.write(conn, {"jsonrpc": "2.0", "method": method, "params": params})

    def write(self, conn, obj):
        try:
            with self.send_lock:
                conn.sendall((json.dumps(obj) + "\n").encode("utf-8"))
            return True
        except OSError as e:
            log(f"sending failed: {e}")
            return False

    def serve(self, server):
        while True:
            conn, _ = server.accept()
            with self.lock:
                self.conn = conn
            log("client connected")
            self.send("on_hello", {})
            buffer = b""
            try:
                while True:
                    data = conn.recv(65536)
                    if not data:
                        break
                    buffer += data
                    while b"\n" in buffer:
                        line, buffer = buffer.split(b"\n", 1)
                        if line.strip():
                            self.handle_line(conn, line.decode("utf-8").rstrip("\r"))
            except OSError as e:
                log(f"connection error: {e}")
            with self.lock:
                self.conn = None
                self.reset()
            conn.close()
            log("client disconnected; configuration withdrawn")

    def handle_line(self, conn, line):
        try:
            msg = json.loads(line)
        except ValueError as e:
            return self.write(conn, {"jsonrpc": "2.0", "id": None, "error": {"code": PARSE_ERROR, "message": str(e)}})
        if not isinstance(msg, dict) or not isinstance(msg.get("method"), str):
            if isinstance(msg, dict) and ("result" in msg or "error" in msg):
                return log(f"answer from client ignored: {line[:200]}")
            return self.write(conn, {"jsonrpc": "2.0", "id": None, "error": {"code": INVALID_REQUEST, "message": "not a request"}})
        rid, method, params = msg.get("id"), msg["method"], msg.get("params")
        handler = getattr(self, "rpc_" + method.replace("-", "_").replace(".", "_"), None)
        after = None
        try:
            if handler is None:
                raise RpcError(METHOD_NOT_FOUND, f"Method '{method}' not found")
            result, after = handler(params)
            reply = {"jsonrpc": "2.0", "id": rid, "result": result}
        except RpcError as e:
            log(f"{method} refused: {e.message}")
            reply = {"jsonrpc": "2.0", "id": rid, "error": {"code": e.code, "message": e.message}}
        if rid is not None:
            self.write(conn, reply)
        if after:
            after()

    # ---- client -> service calls: each returns (result, what to do after the answer is sent) ----
    def rpc_set_log_level(self, params):
        level = arg(params, "level", 0)
        if not isinstance(level, (str, int)):
            raise RpcError(INVALID_PARAMS, "level is missing")
        log(f"log level set to {level}")
        return True, None

    def rpc_enable_fips(self, params):
        log("FIPS mode enabled")
        return True, None

    def rpc_deploy(self, params):
        deploy_id, sites = arg(params, "id", 0), arg(params, "sites", 1)
        if not isinstance(params, dict) or not isinstance(sites, list) or \
                not all(isinstance(s, dict) and isinstance(s.get("name"), str) for s in sites):
            raise RpcError(INVALID_PARAMS, "deploy needs {id, sites: [{name, gateways, ...}], ...}")
        with self.lock:
            old, self.sites = self.sites, {}
            self.deploy_id, self.config = deploy_id, params
            for s in sites:
                gateways = [g for g in s.get("gateways") or [] if isinstance(g, dict) and g.get("id")]
                entry = {"config": s, "gateways": gateways, "excluded": set(), "status": "connected",
                         "gateway": None, "error": None}
                prev = old.get(s["name"])
                if prev and prev["gateway"] and any(g["id"] == prev["gateway"].id for g in gateways):
                    entry.update(status=prev["status"], gateway=prev["gateway"], excluded=prev["excluded"])
                else:
                    self.choose_gateway(s["name"], entry)
                self.sites[s["name"]] = entry
        log(f"deploy {deploy_id}: sites {[s['name'] for s in sites]}, dns {params.get('dns-servers')}, "
            f"ca {'yes' if params.get('ca') else 'no'}, p12 {'yes' if params.get('p12') else 'no'}")
        return True, self.report

    def rpc_undeploy(self, params):
        self.reset()
        log("undeployed")
        return True, self.report

    def rpc_gateway_disconnected(self, params):
        gateways = arg(params, "gateways", 0)
        if not isinstance(gateways, list):
            raise RpcError(INVALID_PARAMS, "gateways must be a list")
        with self.lock:
            for g in gateways:
                site = self.sites.get(arg(g, "site-id", 1))
                if site and site["gateway"] and site["gateway"].id == arg(g, "gw-id", 2):
                    site["excluded"].add(site["gateway"].id)
                    log(f"gateway {site['gateway'].id} of {site['gateway'].site} disconnected; failing over")
                    self.choose_gateway(site["gateway"].site, site)
        return True, self.report

    def rpc_send_to(self, params):
        rid, site_name, message = arg(params, "id", 0), arg(params, "site-id", 1), arg(params, "message", 2)
        if isinstance(message, str):
            try:
                message = json.loads(message)
            except ValueError:
                pass
        with self.lock:
            site = self.sites.get(site_name)
            gateway = site["gateway"] if site and site["status"] in ("connected", "up") else None
        if gateway is None:
            log(f"send_to for site '{site_name}' that has no gateway connection")
            return True, lambda: self.send("on_send_to_error", {"id": rid, "site_id": site_name})
        before = site["status"]
        reply = gateway.handle(message)

        def after():
            if reply is not None:
                self.send("on_send_to", {"id": rid, "site_id": site_name, "message": reply})
            if site["status"] != before:
                self.report()
        return True, after

    # ---- state ----
    def choose_gateway(self, name, entry):
        """The highest-weight gateway not yet given up on; the site is disconnected when none is left."""
        left = [g for g in entry["gateways"] if g["id"] not in entry["excluded"]]
        if not left:
            entry.update(status="disconnected", gateway=None, error="no gateway available")
            return
        best = max(left, key=lambda g: g.get("weight") or 0)
        entry.update(status="connected", gateway=Gateway(name, best["id"], self), error=None)

    def set_site_state(self, name, status, gateway=None, report=True):
        with self.lock:
            site = self.sites.get(name)
            if site is None or (gateway is not None and site["gateway"] is not gateway):
                return
            site["status"] = status
        if report:
            self.report()

    def report(self):
        with self.lock:
            statuses, ip4, ip6 = {}, None, None
            for name, s in self.sites.items():
                gw_id = s["gateway"].id if s["gateway"] else None
                address = next((g.get("address") or "" for g in s["gateways"] if g["id"] == gw_id), "")
                host = urlsplit(address if "//" in address else "//" + address).hostname if address else None
                try:
                    ip = str(ipaddress.ip_address(host)) if host else None
                except ValueError:
                    ip = None
                statuses[name] = {"status": s["status"], "gateway": gw_id,
                                  "protocol-version": PROTOCOL_VERSION, "error-code": 0, "error": s["error"],
                                  "host": host, "ip": ip}
                ip4 = ip4 or s["config"].get("ip4")
                ip6 = ip6 or s["config"].get("ip6")
            params = {"id": self.deploy_id, "sites": statuses, "tun-ip4": ip4, "tun-ip6": ip6}
        log("on_status " + json.dumps(params))
        self.send("on_status", params)

    # ---- control interface ----
    def command(self, line):
        words = line.split()
        if not words:
            return "error empty command"
        cmd, rest = words[0], words[1:]
        if cmd == "drop-pipe":
            with self.lock:
                conn = self.conn
            if conn is None:
                return "error no client connected"
            conn.shutdown(socket.SHUT_RDWR)
            return "ok pipe connection closed"
        if cmd == "error" and len(rest) >= 1 and rest[0].lstrip("-").isdigit():
            sent = self.send("on_error", {"code": int(rest[0]), "message": " ".join(rest[1:])})
            return "ok on_error sent" if sent else "error no client connected"
        if cmd == "status":
            with self.lock:
                return "ok deploy " + str(self.deploy_id) + "; " + "; ".join(
                    f"{n}: {s['status']} via {s['gateway'].id if s['gateway'] else '-'} ({s['gateway'].describe() if s['gateway'] else ''})"
                    for n, s in self.sites.items())
        if not rest:
            return "error unknown command or missing site: " + line
        with self.lock:
            site = self.sites.get(rest[0])
            gateway = site["gateway"] if site else None
        if gateway is None:
            return f"error site '{rest[0]}' is not deployed or has no gateway"
        name, args = rest[0], rest[1:]
        if cmd == "renew" and len(args) == 2 and args[1].lstrip("-").isdigit():
            notice = ("on_token_renewal_notification", {"id": args[0], "timeLeft": int(args[1])})
        elif cmd == "revoke" and len(args) >= 2 and args[1].lstrip("-").isdigit():
            self.revoked.add(args[0])
            notice = ("on_token_revocation", {"id": args[0], "reason": " ".join(args[2:]) or "revoked", "timeLeft": int(args[1])})
        elif cmd == "otp" and args:
            opts = dict(a.split("=", 1) for a in args if a.startswith(("provider=", "suffix=")))
            text = " ".join(a for a in args if not a.startswith(("provider=", "suffix=")))
            notice = ("on_otp_authentication", {"message": text, "claimSuffix": opts.get("suffix", "otp"),
                                                "providerId": opts.get("provider", str(uuid.uuid5(uuid.NAMESPACE_URL, name))),
                                                "actionIdentifier": str(uuid.uuid4())})
        elif cmd == "remove-session":
            gateway.session = None
            self.set_site_state(name, "connected", gateway, report=False)
            notice = ("on_session_removed", {"reason": " ".join(args) or "removed"})
        elif cmd == "drop-channel":
            gateway.session = None
            self.set_site_state(name, "connected", gateway, report=False)
            sent = self.send("on_send_to_error", {"id": None, "site_id": name})
            self.report()
            return "ok on_send_to_error sent" if sent else "error no client connected"
        elif cmd == "down":
            gateway.session = None
            with self.lock:
                site.update(status="disconnected", gateway=None, error="tunnel lost")
            self.report()
            return "ok site disconnected"
        elif cmd == "push" and len(args) >= 1:
            try:
                notice = (args[0], json.loads(" ".join(args[1:]) or "{}"))
            except ValueError as e:
                return f"error params are not JSON: {e}"
        else:
            return "error unknown command or wrong arguments: " + line
        message = {"jsonrpc": "2.0", "method": notice[0], "params": notice[1]}
        log(f"[{name}/{gateway.id}] pushing {json.dumps(message)}")
        sent = self.send("on_send_to", {"id": None, "site_id": name, "message": message})
        if cmd == "remove-session":
            self.report()
        return f"ok {notice[0]} sent" if sent else "error no client connected"

    def serve_control(self, server):
        while True:
            conn, _ = server.accept()
            threading.Thread(target=self.control_connection, args=(conn,), daemon=True).start()

    def control_connection(self, conn):
        with conn, conn.makefile("rw", encoding="utf-8") as f:
            for line in f:
                log("control: " + line.strip())
                try:
                    answer = self.command(line.strip())
                except Exception as e:  # a bad command must not stop the service
                    answer = f"error {type(e).__name__}: {e}"
                f.write(answer + "\n")
                f.flush()


def listen(path, created):
    if os.path.exists(path):
        probe = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
        try:
            probe.connect(path)
            sys.exit(f"{path} is in use by a running server")
        except OSError:
            os.unlink(path)  # stale socket from an earlier run
        finally:
            probe.close()
    server = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
    server.bind(path)
    server.listen(4)
    created.append(path)
    return server


def main():
    tmp = os.environ.get("TMPDIR", "/tmp")
    p = argparse.ArgumentParser(description="Stand-in for the EvsaTix tun service and its gateways.")
    p.add_argument("--pipe", default="evsatixtun", help="pipe name; the socket is $TMPDIR/CoreFxPipe_NAME")
    p.add_argument("--control", help="control socket path (default $TMPDIR/<pipe>-stub.control)")
    p.add_argument("--jwt-secret", help="verify HS256 signatures of claims and entitlement tokens with this secret")
    p.add_argument("--jwt-secret-file", help="read that secret from a file")
    p.add_argument("--command", help="send one control command to a running stand-in, print its answer")
    a = p.parse_args()
    control = a.control or os.path.join(tmp, f"{a.pipe}-stub.control")
    if a.command:
        with socket.socket(socket.AF_UNIX, socket.SOCK_STREAM) as s:
            s.connect(control)
            s.sendall((a.command + "\n").encode())
            answer = s.makefile(encoding="utf-8").readline().strip()
        print(answer)
        sys.exit(0 if answer.startswith("ok") else 1)
    secret = a.jwt_secret.encode() if a.jwt_secret else None
    if a.jwt_secret_file:
        with open(a.jwt_secret_file, "rb") as f:
            secret = f.read().strip()
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))  # so the sockets are removed on kill
    service, pipe, created = TunService(secret), os.path.join(tmp, "CoreFxPipe_" + a.pipe), []
    try:
        pipe_server, control_server = listen(pipe, created), listen(control, created)
        log(f"tun service listening on {pipe}; control interface on {control}")
        threading.Thread(target=service.serve_control, args=(control_server,), daemon=True).start()
        service.serve(pipe_server)
    except KeyboardInterrupt:
        log("stopped")
    finally:
        for path in created:
            os.unlink(path)


if __name__ == "__main__":
    main()
