#!/usr/bin/env python3
"""Stand-in for the PLAP credential provider, the DLL that the Windows logon screen (LogonUI) loads
and that signs the user in to the SDP before the desktop starts, by calling the PLAP service
(`EvsaTix.exe plap`) on the pipe "evsatix.plap.service".

    python3 stubs/credential-provider/credential_provider.py --user user1 --domain CORP --password secret
        [--pin 123456] [--image onboarding.bmp] [--keep] [--pipe evsatix.plap.service] [--timeout 60]

Under Mono the pipe is the Unix socket $TMPDIR/CoreFxPipe_<pipe> (TMPDIR defaults to /tmp); each
message is one JSON-RPC 2.0 line. It keeps one connection open throughout, as the service keeps
the domain of request_login per connection, and calls, printing each answer:
  check_config; request_initialize, then check_initialize until Initialized (AlreadyLoggedIn ends
  the sign-in part); request_login; get_login_status until Success or an error. On
  OnboardingRequired it prints the secret and message, writes the image (BMP) to --image and
  sends request_onboarding with --pin, or with a PIN read from standard input. Then
  check_ldap_connection until true (false after --timeout), get_status, and request_logout
  unless --keep (a logon that goes on to the desktop keeps the connection signed in).
Exit code 0 when the sign-in reached Success, 1 otherwise.
"""
import argparse, base64, json, os, socket, sys, time

FINAL = ("Success", "Error", "ErrorOnboarding", "Stopped")


class Service:
    def __init__(self, pipe):
        path = os.path.join(os.environ.get("TMPDIR", "/tmp"), "CoreFxPipe_" + pipe)
        self.sock = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
        self.sock.connect(path)
        self.lines = self.sock.makefile("r", encoding="utf-8")
        self.next_id = 0

    def call(self, method, quiet=False, **params):
        self.next_id += 1
        request = {"jsonrpc": "2.0", "method": method, "params": params, "id": self.next_id}
        self.sock.sendall((json.dumps(request) + "\n").encode())
        while True:
            line = self.lines.readline()
            if not line:
                raise SystemExit("the service closed the connection")
            message = json.loads(line)
            if message.get("id") == self.next_id:
                break
        if "error" in message:
            print("%s -> error %s" % (method, json.dumps(message["error"])), flush=True)
            return None
        result = message.get("result")
        if not quiet:
            print("%s %s -> %s" % (method, json.dumps({k: v for k, v in params.items() if k != "password"}),
                                   shown(result)), flush=True)
        return result


def shown(answer):
    """The answer as JSON, with the on-boarding image's length in place of its text."""
    if isinstance(answer, dict) and answer.get("onboardingImage"):
        answer = dict(answer, onboardingImage="<%d base64 characters>" % len(answer["onboardingImage"]))
    return json.dumps(answer)


def poll(timeout, fetch, done):
    """Calls fetch until done(answer) or the timeout; prints only answers that differ."""
    end, last = time.time() + timeout, None
    while True:
        answer = fetch()
        if answer != last:
            print("  ... %s" % shown(answer), flush=True)
            last = answer
        if done(answer) or time.time() > end:
            return answer
        time.sleep(0.5)


def main():
    parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    parser.add_argument("--user", required=True)
    parser.add_argument("--domain", required=True)
    parser.add_argument("--password", required=True)
    parser.add_argument("--pin", help="on-boarding PIN; read from standard input when not given")
    parser.add_argument("--image", default="onboarding.bmp", help="where the on-boarding image is written")
    parser.add_argument("--keep", action="store_true", help="do not call request_logout at the end")
    parser.add_argument("--pipe", default="evsatix.plap.service")
    parser.add_argument("--timeout", type=float, default=60, help="seconds each polling step may take")
    args = parser.parse_args()

    service = Service(args.pipe)
    service.call("check_config")
    status = service.call("request_initialize", username=args.user, domain=args.domain)
    status = status and status["status"]
    if status == "Initializing":
        status = poll(args.timeout, lambda: service.call("check_initialize", True, username=args.user,
                                                         domain=args.domain)["status"],
                      lambda s: s == "Initialized")
    state = "Success" if status == "AlreadyLoggedIn" else None
    if status == "Initialized":
        service.call("request_login", username=args.user, domain=args.domain, password=args.password)
        onboarded = False
        while True:
            login = poll(args.timeout, lambda: service.call("get_login_status", True),
                         lambda l: l["status"] in FINAL or l["status"] == "OnboardingRequired" and not onboarded)
            state = login["status"]
            if state != "OnboardingRequired" or onboarded:
                break
            print("on-boarding secret: %s" % login.get("onboardingSecret"), flush=True)
            print("on-boarding message: %s" % login.get("onboardingMessage"), flush=True)
            if login.get("onboardingImage"):
                with open(args.image, "wb") as image:
                    image.write(base64.b64decode(login["onboardingImage"]))
                print("on-boarding image written to %s" % args.image, flush=True)
            pin = args.pin
            if pin is None:
                print("PIN: ", end="", flush=True)
                pin = sys.stdin.readline().strip()
            service.call("request_onboarding", pin=pin)
            onboarded = True
        print("sign-in: %s" % state, flush=True)
    if state == "Success":
        poll(args.timeout, lambda: service.call("check_ldap_connection", True, forceKill=False),
             lambda c: c is not None and c["success"])
    service.call("get_status")
    if not args.keep:
        service.call("request_logout")
    return 0 if state == "Success" else 1


if __name__ == "__main__":
    sys.exit(main())
