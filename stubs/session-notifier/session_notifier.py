#!/usr/bin/env python3
"""Stand-in for Windows' session notifications (the service control manager's SessionLogon and
SessionLogoff events): tells the running PLAP service that a user's desktop session opened or
closed.

    python3 stubs/session-notifier/session_notifier.py logon 'CORP\\user1'
    python3 stubs/session-notifier/session_notifier.py logoff 'CORP\\user1'

Off Windows, WindowsService reads such notices from the pipe "evsatix.sessions", under Mono the
Unix socket $TMPDIR/CoreFxPipe_evsatix.sessions (TMPDIR defaults to /tmp): one line each,
"logon DOMAIN\\name" or "logoff DOMAIN\\name". The service answers nothing; what it does is in
its log.
"""
import argparse, os, socket

parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
parser.add_argument("event", choices=["logon", "logoff"])
parser.add_argument("user", help="DOMAIN\\name")
parser.add_argument("--pipe", default="evsatix.sessions")
args = parser.parse_args()

with socket.socket(socket.AF_UNIX, socket.SOCK_STREAM) as sock:
    sock.connect(os.path.join(os.environ.get("TMPDIR", "/tmp"), "CoreFxPipe_" + args.pipe))
    sock.sendall(("%s %s\n" % (args.event, args.user)).encode())
print("sent: %s %s" % (args.event, args.user))
