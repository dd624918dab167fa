#!/usr/bin/env python3
"""Stand-in for the EvsaTix Controller, the server that commands the other machines of the
perimeter: it signs users in, grants entitlement tokens for its sites and signs certificates.

It serves the REST API that ControllerCoreApi calls (the table at the top of
004_Shared/src/Client/Logic/Components/Controller/ControllerCoreApi.cs) over HTTPS on 127.0.0.1,
with its own CA:

    python3 stubs/controller/controller.py --state /tmp/controller [--config config.json] [--port 8443]

The state folder holds the CA (ca.pem is what `WindowsServiceConfigurator set -e` takes), the
server certificate, a client certificate per certificate user (<username>.p12, 3DES/SHA-1, for
certificate sign-in), the token secret (jwt-secret) and state.json (licences taken, OTP seeds,
on-boarding cookies, addresses); they are made on the first start and loaded on later ones.
Port 0 picks a free port. On start it prints "port=", "url=", "ca=", "jwt_secret_file=" and
"p12=" lines, then "ready". The client is pointed at it by
`WindowsServiceConfigurator set -o https://127.0.0.1:PORT`.

The configuration (JSON; every key optional, see DEFAULTS): users (username, password,
firstName, lastName, passwordExpires), identityProviders (name, displayName, type Credentials |
Certificate | Saml, default), sites (name, routes, ipv4Pool, optional users and deviceClaims that
an entitlement requires, gateways: name, controlChannelUrl, vpndUrl, vpnProtocol, weight),
licenseLimit and licenseBy "user" | "device" (authorization answers 402 once that many distinct
users or devices hold a licence), otpEnrollment (sign-in answers 412 until the device is
on-boarded with a TOTP code), token lifetimes, nextCa, apiVersions, certificateUsers,
p12Password, jwtSecret, and the optional DNS, FIPS, inactivity, message-of-the-day, ring-fence,
on-demand claim and device-script settings.

Claims and entitlement tokens are JWTs signed HS256 with the token secret (the tun service
stand-in checks them with --jwt-secret-file). OTP codes are TOTP (RFC 6238: SHA-1, 6 digits,
30 s) of the seed issued here. Errors carry a JSON body {"message"}; a 412 carries
{"otpRequired", "otpMessage", "message"}; a SAML sign-in without a response gets 303 to
/saml/login, whose form returns the SAML response to present.
"""

import argparse
import base64
import datetime
import hashlib
import hmac
import html
import ipaddress
import json
import os
import re
import secrets
import ssl
import struct
import sys
import threading
import time
import urllib.parse
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

from cryptography import x509
from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import padding, rsa
from cryptography.hazmat.primitives.serialization import pkcs12
from cryptography.x509.oid import ExtendedKeyUsageOID, NameOID

import qr

DEFAULTS = {
    "users": [{"username": "user1", "password": "secret", "firstName": "Ada", "lastName": "User"}],
    "identityProviders": [
        {"name": "local", "displayName": "Local users", "type": "Credentials", "default": True},
        {"name": "certificate", "displayName": "Certificate", "type": "Certificate"},
        {"name": "saml", "displayName": "Single sign-on", "type": "Saml"},
    ],
    "sites": [{
        "name": "site1", "routes": ["10.10.0.0/16"], "ipv4Pool": "100.64.0.0/24",
        "gateways": [{"name": "gateway1", "controlChannelUrl": "https://127.0.0.1:9443",
                      "vpndUrl": "127.0.0.1:9444", "vpnProtocol": "tls", "weight": 100}],
    }],
    "licenseLimit": 5,
    "licenseBy": "user",
    "otpEnrollment": False,
    "claimsTokenLifetime": 3600,
    "entitlementTokenLifetime": 3600,
    "vpnCertificateDays": 30,
    "refresh": True,
    "nextCa": False,
    "apiVersions": [4],
    "certificateUsers": ["user1"],
    "p12Password": "evsatix",
    "inactivityTimeoutMinutes": 0,
    "fipsEnabled": False,
    "dnsServers": None,
    "dnsSearchDomains": None,
    "blockLocalDnsRequests": False,
    "messageOfTheDay": None,
    "clientUpdateUrl": None,
    "tamperProofing": False,
    "ringfenceRules": [],
    "onDemandClaims": [],
    "deviceScripts": {},
}

CLOCK_SKEW = 300
NAMESPACE = uuid.UUID("1f0c1d7e-3a52-4e55-9a4c-6b1b5e0c2a10")


class HttpError(Exception):
    def __init__(self, status, message, body=None, headers=None):
        super().__init__(message)
        self.status = status
        self.body = body if body is not None else {"message": message}
        self.headers = headers or {}


def b64url(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()


def b64url_decode(text):
    return base64.urlsafe_b64decode(text + "=" * (-len(text) % 4))


def now():
    return int(time.time())


def totp(secret, at, step=30, digits=6):
    key = base64.b32decode(secret + "=" * (-len(secret) % 8))
    digest = hmac.new(key, struct.pack(">Q", int(at) // step), hashlib.sha1).digest()
    offset = digest[-1] & 0x0F
    code = (struct.unpack(">I", digest[offset:offset + 4])[0] & 0x7FFFFFFF) % 10 ** digits
    return str(code).zfill(digits)


def totp_matches(secret, code):
    """The code of the current 30 s step or of the step before or after it."""
    code = (code or "").strip()
    return any(hmac.compare_digest(totp(secret, now() + drift), code) for drift in (-30, 0, 30))


class Pki:
    """The CA, the server certificate and the certificates issued from them, in the state folder."""

    def __init__(self, folder, name):
        self.folder = folder
        self.ca_key, self.ca_cert = self._load_or_create_ca(name)

    def path(self, name):
        return os.path.join(self.folder, name)

    def _load_or_create_ca(self, name):
        key_path, cert_path = self.path(name + ".key"), self.path(name + ".pem")
        if os.path.exists(key_path) and os.path.exists(cert_path):
            with open(key_path, "rb") as f:
                key = serialization.load_pem_private_key(f.read(), None)
            with open(cert_path, "rb") as f:
                return key, x509.load_pem_x509_certificate(f.read())
        key = rsa.generate_private_key(public_exponent=65537, key_size=2048)
        subject = x509.Name([x509.NameAttribute(NameOID.COMMON_NAME, "EvsaTix Controller stand-in " + name.upper()),
                             x509.NameAttribute(NameOID.ORGANIZATION_NAME, "EvsaTix")])
        cert = (self._builder(subject, subject, key.public_key(), 3650)
                .add_extension(x509.BasicConstraints(ca=True, path_length=0), critical=True)
                .add_extension(x509.KeyUsage(False, False, False, False, False, True, True, False, False), critical=True)
                .add_extension(x509.SubjectKeyIdentifier.from_public_key(key.public_key()), critical=False)
                .sign(key, hashes.SHA256()))
        self._write(key_path, key.private_bytes(serialization.Encoding.PEM, serialization.PrivateFormat.PKCS8,
                                                serialization.NoEncryption()))
        self._write(cert_path, cert.public_bytes(serialization.Encoding.PEM))
        return key, cert

    @staticmethod
    def _write(path, data):
        with open(path, "wb") as f:
            f.write(data)

    @staticmethod
    def _builder(subject, issuer, public_key, days):
        start = datetime.datetime.now(datetime.timezone.utc) - datetime.timedelta(minutes=5)
        return (x509.CertificateBuilder().subject_name(subject).issuer_name(issuer).public_key(public_key)
                .serial_number(x509.random_serial_number()).not_valid_before(start)
                .not_valid_after(start + datetime.timedelta(days=days)))

    def issue(self, subject, public_key, days, usage, san=None):
        builder = (self._builder(subject, self.ca_cert.subject, public_key, days)
                   .add_extension(x509.BasicConstraints(ca=False, path_length=None), critical=True)
                   .add_extension(x509.ExtendedKeyUsage([usage]), critical=False)
                   .add_extension(x509.AuthorityKeyIdentifier.from_issuer_public_key(self.ca_key.public_key()),
                                  critical=False))
        if san:
            builder = builder.add_extension(x509.SubjectAlternativeName(san), critical=False)
        return builder.sign(self.ca_key, hashes.SHA256())

    def server_files(self):
        """The server's key and certificate (127.0.0.1 and localhost), made once."""
        key_path, cert_path = self.path("server.key"), self.path("server.pem")
        if not (os.path.exists(key_path) and os.path.exists(cert_path)):
            key = rsa.generate_private_key(public_exponent=65537, key_size=2048)
            san = [x509.IPAddress(ipaddress.ip_address("127.0.0.1")), x509.DNSName("localhost")]
            cert = self.issue(x509.Name([x509.NameAttribute(NameOID.COMMON_NAME, "127.0.0.1")]), key.public_key(),
                              825, ExtendedKeyUsageOID.SERVER_AUTH, san)
            self._write(key_path, key.private_bytes(serialization.Encoding.PEM, serialization.PrivateFormat.PKCS8,
                                                    serialization.NoEncryption()))
            self._write(cert_path, cert.public_bytes(serialization.Encoding.PEM))
        return cert_path, key_path

    def client_p12(self, username, password):
        """<username>.p12: a sign-in certificate for the user (CN=username), 3DES and SHA-1 so Mono reads it."""
        path = self.path(username + ".p12")
        if not os.path.exists(path):
            key = rsa.generate_private_key(public_exponent=65537, key_size=2048)
            # The client only offers certificates that carry a UPN (CertificateManager.FindAuthenticationCertificates).
            upn = x509.OtherName(x509.ObjectIdentifier("1.3.6.1.4.1.311.20.2.3"), b"\x0c" + bytes([len(username.encode())]) + username.encode())
            cert = self.issue(x509.Name([x509.NameAttribute(NameOID.COMMON_NAME, username),
                                         x509.NameAttribute(NameOID.ORGANIZATION_NAME, "EvsaTix")]),
                              key.public_key(), 365, ExtendedKeyUsageOID.CLIENT_AUTH, [upn])
            encryption = (serialization.PrivateFormat.PKCS12.encryption_builder().kdf_rounds(2048)
                          .key_cert_algorithm(pkcs12.PBES.PBESv1SHA1And3KeyTripleDESCBC)
                          .hmac_hash(hashes.SHA1()).build(password.encode()))
            self._write(path, pkcs12.serialize_key_and_certificates(username.encode(), key, cert, [self.ca_cert],
                                                                    encryption))
        return path

    def ca_base64_der(self):
        return base64.b64encode(self.ca_cert.public_bytes(serialization.Encoding.DER)).decode()

    def verify_signed_data(self, signed):
        """The certificate of a SignedData proof: issued here, valid now, signing a fresh time."""
        try:
            cert = x509.load_der_x509_certificate(base64.b64decode(signed["certificate"]))
            cert.verify_directly_issued_by(self.ca_cert)
            data = signed["data"]
            cert.public_key().verify(base64.b64decode(signed["signature"]), data.encode("utf-8"),
                                     padding.PKCS1v15(), hashes.SHA512())
            signed_at = datetime.datetime.fromisoformat(re.sub(r"(\.\d{6})\d+", r"\1", data.replace("Z", "+00:00")))
        except Exception as e:
            raise HttpError(401, "The certificate proof is not valid: %s" % (e or type(e).__name__))
        moment = datetime.datetime.now(datetime.timezone.utc)
        if not cert.not_valid_before_utc <= moment <= cert.not_valid_after_utc:
            raise HttpError(401, "The certificate is not valid now.")
        if signed_at.tzinfo is None or abs((moment - signed_at).total_seconds()) > CLOCK_SKEW:
            raise HttpError(401, "The certificate proof is not recent.")
        return cert


class Controller:
    """The Controller's decisions, from the configuration and the persisted state."""

    def __init__(self, config, folder):
        self.config = config
        self.folder = folder
        self.lock = threading.RLock()
        self.pki = Pki(folder, "ca")
        self.next_pki = Pki(folder, "next-ca") if config["nextCa"] else None
        self.state_path = os.path.join(folder, "state.json")
        self.state = {"licences": [], "seeds": {}, "cookies": {}, "addresses": {}}
        if os.path.exists(self.state_path):
            with open(self.state_path) as f:
                self.state.update(json.load(f))
        self.secret_path = os.path.join(folder, "jwt-secret")
        if config.get("jwtSecret"):
            self.pki._write(self.secret_path, config["jwtSecret"].encode())
        elif not os.path.exists(self.secret_path):
            self.pki._write(self.secret_path, secrets.token_urlsafe(32).encode())
        with open(self.secret_path, "rb") as f:
            self.secret = f.read().strip()
        self.saml_key = hmac.new(self.secret, b"saml", hashlib.sha256).digest()
        self.base_url = None

    def save(self):
        with self.lock:
            temporary = self.state_path + ".tmp"
            with open(temporary, "w") as f:
                json.dump(self.state, f, indent=1)
            os.replace(temporary, self.state_path)

    # --- identity providers and users

    def providers(self):
        return [dict(p, id=p.get("id") or str(uuid.uuid5(NAMESPACE, p["name"]))) for p in self.config["identityProviders"]]

    @staticmethod
    def provider_contract(p):
        return {"id": p["id"], "name": p["name"], "displayName": p.get("displayName") or p["name"],
                "type": p["type"], "default": bool(p.get("default"))}

    def provider(self, name=None, provider_id=None):
        for p in self.providers():
            if (name is not None and name in (p["name"], p.get("displayName"))) or \
                    (provider_id is not None and p["id"].lower() == str(provider_id).lower()):
                return p
        return None

    def user(self, username):
        return next((u for u in self.config["users"] if u["username"] == username), None)

    def check_password(self, username, password):
        user = self.user(username or "")
        if user is None or not hmac.compare_digest(str(user["password"]).encode(), (password or "").encode()):
            raise HttpError(401, "Wrong user name or password.")
        return user

    def identify(self, provider, request):
        """Who the request proves to be with the provider: (username, distinguishedName)."""
        kind = provider["type"].lower()
        if kind == "credentials":
            user = self.check_password(request.get("username"), request.get("password"))
            return user["username"], "CN=%s,OU=%s" % (user["username"], provider["name"])
        if kind == "certificate":
            if not request.get("signedData"):
                raise HttpError(401, "A certificate proof is required.")
            cert = self.pki.verify_signed_data(request["signedData"])
            names = cert.subject.get_attributes_for_oid(NameOID.COMMON_NAME)
            return (names[0].value if names else cert.subject.rfc4514_string()), cert.subject.rfc4514_string()
        if kind == "saml":
            response = request.get("samlResponse") or request.get("samlToken")
            if not response:
                location = "%s/saml/login?provider=%s" % (self.base_url, urllib.parse.quote(provider["name"]))
                raise HttpError(303, "Sign in at the identity provider.", headers={"Location": location})
            username = self.verify_saml_response(response, provider["name"])
            return username, "CN=%s,OU=%s" % (username, provider["name"])
        raise HttpError(401, "The identity provider '%s' is not supported." % provider["name"])

    def saml_response(self, username, provider_name):
        body = b64url(json.dumps({"username": username, "provider": provider_name, "exp": now() + 300}).encode())
        return body + "." + b64url(hmac.new(self.saml_key, body.encode(), hashlib.sha256).digest())

    def verify_saml_response(self, response, provider_name):
        try:
            body, mac = response.split(".")
            valid = hmac.compare_digest(b64url_decode(mac), hmac.new(self.saml_key, body.encode(), hashlib.sha256).digest())
            claims = json.loads(b64url_decode(body))
        except Exception:
            valid, claims = False, {}
        if not valid or claims.get("provider") != provider_name or claims.get("exp", 0) < now():
            raise HttpError(401, "The SAML response is not valid.")
        return claims["username"]

    # --- tokens

    def sign_jwt(self, payload):
        signing_input = b64url(json.dumps({"alg": "HS256", "typ": "JWT"}).encode()) + "." + \
            b64url(json.dumps(payload).encode())
        return signing_input + "." + b64url(hmac.new(self.secret, signing_input.encode(), hashlib.sha256).digest())

    def verify_jwt(self, token):
        """The payload of a token signed here and not expired; 401 otherwise."""
        try:
            header, payload, signature = token.split(".")
            good = hmac.new(self.secret, (header + "." + payload).encode(), hashlib.sha256).digest()
            valid = json.loads(b64url_decode(header)).get("alg") == "HS256" and \
                hmac.compare_digest(b64url_decode(signature), good)
            claims = json.loads(b64url_decode(payload))
        except Exception:
            valid = False
        if not valid:
            raise HttpError(401, "The token is not valid.")
        if claims.get("exp", 0) < now():
            raise HttpError(401, "The token has expired.")
        return claims

    def claims_token(self, username, distinguished_name, provider, device_id, extra=None):
        user = self.user(username) or {}
        issued = now()
        payload = {"jti": str(uuid.uuid4()), "iat": issued, "exp": issued + int(self.config["claimsTokenLifetime"]),
                   "distinguishedName": distinguished_name, "username": username,
                   "firstName": user.get("firstName"), "lastName": user.get("lastName"),
                   "provider": provider["name"], "deviceId": device_id}
        payload.update(extra or {})
        return self.sign_jwt(payload)

    def bearer(self, headers):
        value = headers.get("Authorization") or ""
        if not value.startswith("Bearer "):
            raise HttpError(401, "A claims token is required.")
        return self.verify_jwt(value[len("Bearer "):])

    def renewed(self, claims, extra=None):
        """A new claims token with the claims of an old one, plus extra claims."""
        keep = {k: v for k, v in claims.items() if k not in ("jti", "iat", "exp")}
        keep.update(extra or {})
        issued = now()
        keep.update({"jti": str(uuid.uuid4()), "iat": issued, "exp": issued + int(self.config["claimsTokenLifetime"])})
        return self.sign_jwt(keep)

    # --- sign-in (R4, R7, R8)

    def sign_in(self, request, on_boarding):
        provider = self.provider(name=request.get("providerName"))
        if provider is None:
            raise HttpError(401, "Unknown identity provider '%s'." % request.get("providerName"))
        username, distinguished_name = self.identify(provider, request)
        device_id = request.get("deviceId")
        if not device_id:
            raise HttpError(412, "No device id was sent.",
                            {"otpRequired": False, "otpMessage": None, "message": "No device id was sent."})
        cookie = None
        if on_boarding is not None:
            if not totp_matches(self.user_seed(username)["secret"], on_boarding):
                raise HttpError(401, "Wrong one-time password.")
            with self.lock:
                self.state["seeds"][username]["enrolled"] = True
                cookie = secrets.token_urlsafe(32)
                self.state["cookies"][cookie] = {"provider": provider["name"], "username": username, "deviceId": device_id}
                self.save()
        elif self.config["otpEnrollment"] and not self.cookie_valid(request.get("onBoardingCookie"), provider,
                                                                       username, device_id):
            message = "This device must be on-boarded with a one-time password."
            raise HttpError(412, message, {"otpRequired": True, "message": message,
                                           "otpMessage": "Enter the code of your authenticator app."})
        return self.authentication_response(username, distinguished_name, provider, device_id, cookie)

    def cookie_valid(self, cookie, provider, username, device_id):
        entry = self.state["cookies"].get(cookie or "")
        return entry == {"provider": provider["name"], "username": username, "deviceId": device_id}

    def authentication_response(self, username, distinguished_name, provider, device_id, cookie):
        config = self.config
        user = self.user(username) or {}
        scripts = [{"name": name, "checksum": hashlib.sha256(content.encode()).hexdigest()}
                   for name, content in sorted(config["deviceScripts"].items())]
        warning = None
        if user.get("passwordExpires"):
            warning = {"message": "Your password expires on %s." % user["passwordExpires"],
                       "expires": user["passwordExpires"]}
        return {"claimsToken": self.claims_token(username, distinguished_name, provider, device_id),
                "onDemandClaims": config["onDemandClaims"], "deviceScripts": scripts,
                "dnsServers": config["dnsServers"], "dnsSearchDomains": config["dnsSearchDomains"],
                "blockLocalDnsRequests": config["blockLocalDnsRequests"], "fipsEnabled": config["fipsEnabled"],
                "inactivityTimeoutMinutes": config["inactivityTimeoutMinutes"], "onBoardingCookie": cookie,
                "passwordWarning": warning}

    def user_seed(self, username):
        """The user's TOTP seed, created (not yet enrolled) on first use."""
        with self.lock:
            seed = self.state["seeds"].get(username)
            if seed is None:
                seed = {"secret": base64.b32encode(secrets.token_bytes(20)).decode().rstrip("="), "enrolled": False}
                self.state["seeds"][username] = seed
                self.save()
            return seed

    def seed_contract(self, username):
        seed = self.user_seed(username)
        if seed["enrolled"]:
            return {"type": "AlreadySeeded"}
        url = "otpauth://totp/EvsaTix:%s?secret=%s&issuer=EvsaTix" % (urllib.parse.quote(username), seed["secret"])
        return {"type": "Secret", "secret": seed["secret"], "barcode": base64.b64encode(qr.png(url)).decode(), "otpAuthUrl": url}

    def initialize_on_boarding(self, request):
        provider = self.provider(name=request.get("providerName"))
        if provider is None:
            raise HttpError(401, "Unknown identity provider '%s'." % request.get("providerName"))
        username, _ = self.identify(provider, request)
        return self.seed_contract(username)

    # --- authorization (R5) and certificates (R6)

    def authorize(self, claims, request):
        untrusted = {}
        if request.get("untrustedClaimsToken"):
            try:
                untrusted = json.loads(b64url_decode(request["untrustedClaimsToken"].split(".")[1]))
            except Exception:
                raise HttpError(400, "The device claims token cannot be read.")
        holder = claims.get("deviceId") if self.config["licenseBy"] == "device" else claims.get("username")
        with self.lock:
            if holder not in self.state["licences"]:
                if len(self.state["licences"]) >= int(self.config["licenseLimit"]):
                    raise HttpError(402, "The licence limit of %s %ss has been reached."
                                    % (self.config["licenseLimit"], self.config["licenseBy"]))
                self.state["licences"].append(holder)
                self.save()
        tokens, ui_infos = [], []
        for site in self.config["sites"]:
            if "users" in site and claims.get("username") not in site["users"]:
                continue
            if any(untrusted.get(name) != value for name, value in site.get("deviceClaims", {}).items()):
                continue
            tokens.append(self.entitlement_token(site, claims))
            ui_infos.append({"siteName": site["name"], "connectedGateway": None, "entitlements": [
                {"displayName": route, "conditions": [],
                 "actions": [{"action": "allow", "subtype": "ip", "hosts": [route], "ports": ["1-65535"], "types": []}]}
                for route in site.get("routes", [])]})
        return {"entitlementTokens": tokens, "ringfenceRules": self.config["ringfenceRules"], "uiInfos": ui_infos,
                "messageOfTheDay": self.config["messageOfTheDay"], "clientUpdateUrl": self.config["clientUpdateUrl"],
                "tamperProofing": self.config["tamperProofing"]}

    def entitlement_token(self, site, claims):
        site_id = site.get("id") or str(uuid.uuid5(NAMESPACE, "site:" + site["name"]))
        issued = now()
        return self.sign_jwt({
            "jti": str(uuid.uuid4()), "iat": issued, "exp": issued + int(self.config["entitlementTokenLifetime"]),
            "sub": claims.get("distinguishedName"), "claimsTokenId": claims.get("jti"),
            "site": {"id": site_id, "name": site["name"], "apiVersion": site.get("apiVersion", 4),
                     "routes": site.get("routes", []), "excludedRoutes": site.get("excludedRoutes", []),
                     "entitlementBasedRouting": site.get("entitlementBasedRouting", False),
                     "spaKey": site.get("spaKey"), "gateways": site.get("gateways", [])},
            "entitlement": {"allocatedIpv4": self.address(site, claims.get("username")), "allocatedIpv6": None}})

    def address(self, site, username):
        """The user's tunnel address on the site, kept once handed out."""
        if not site.get("ipv4Pool"):
            return None
        with self.lock:
            taken = self.state["addresses"].setdefault(site["name"], {})
            if username not in taken:
                pool = list(ipaddress.ip_network(site["ipv4Pool"]).hosts())[1:]
                free = [str(a) for a in pool if str(a) not in taken.values()]
                if not free:
                    raise HttpError(500, "The address pool of site '%s' is exhausted." % site["name"])
                taken[username] = free[0]
                self.save()
            return taken[username]

    def sign_vpn_certificate(self, claims, request):
        text = (request.get("publicKey") or "").encode()
        try:
            if b"CERTIFICATE REQUEST" in text:
                csr = x509.load_pem_x509_csr(text)
                if not csr.is_signature_valid:
                    raise ValueError("the request's signature is wrong")
                public_key = csr.public_key()
            else:
                public_key = serialization.load_pem_public_key(text)
            subject = x509.Name.from_rfc4514_string(claims["distinguishedName"])
        except Exception as e:
            raise HttpError(400, "The public key cannot be read: %s" % e)
        cert = self.pki.issue(subject, public_key, int(self.config["vpnCertificateDays"]),
                              ExtendedKeyUsageOID.CLIENT_AUTH)
        return {"certificate": cert.public_bytes(serialization.Encoding.PEM).decode()}

    # --- remedies (R11, R12, R14)

    def initialize_otp(self, claims, request):
        provider = self.provider(provider_id=request.get("providerId"))
        if provider is None:
            raise HttpError(404, "Unknown identity provider.")
        if request.get("userPassword") is not None and provider["type"].lower() == "credentials":
            self.check_password(claims["username"], request["userPassword"])
        return self.seed_contract(claims["username"])

    def otp_claims(self, claims, request):
        if request.get("push") or request.get("fido2"):
            raise HttpError(401, "Only TOTP codes are accepted here.")
        seed = self.state["seeds"].get(claims["username"])
        if seed is None or not totp_matches(seed["secret"], request.get("otp")):
            raise HttpError(401, "Wrong one-time password.")
        with self.lock:
            seed["enrolled"] = True
            self.save()
        return {"claimsToken": self.renewed(claims, {request.get("claimSuffix") or "otp": now()})}

    def password_claims(self, claims, request):
        provider = self.provider(provider_id=request.get("providerId"))
        if provider is None:
            raise HttpError(404, "Unknown identity provider.")
        proof = {"username": claims["username"], "password": request.get("password"),
                 "signedData": request.get("signedData"), "samlToken": request.get("samlToken")}
        username, _ = self.identify(provider, proof)
        if username != claims["username"]:
            raise HttpError(401, "The proof is for another user.")
        return {"claimsToken": self.renewed(claims, {request.get("claimSuffix") or "password": now()})}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "EvsaTixControllerStandIn/1"

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (self.log_date_time_string(), fmt % args))

    def do_GET(self):
        self.dispatch("GET")

    def do_POST(self):
        self.dispatch("POST")

    def do_DELETE(self):
        self.dispatch("DELETE")

    def dispatch(self, method):
        controller = self.server.controller
        self.extra_headers = []
        try:
            length = int(self.headers.get("Content-Length") or 0)
            raw = self.rfile.read(length) if length else b""
            url = urllib.parse.urlsplit(self.path)
            query = urllib.parse.parse_qs(url.query)
            if url.path == "/saml/login":
                return self.saml_login(method, raw, query)
            try:
                body = json.loads(raw) if raw.strip() else {}
            except ValueError:
                raise HttpError(400, "The body is not JSON.")
            status, reply = 200, self.route(controller, method, url.path, query, body or {})
        except HttpError as e:
            status, reply = e.status, e.body
            self.extra_headers.extend(e.headers.items())
        except Exception as e:
            status, reply = 500, {"message": "Internal error: %s" % e}
        self.send(status, json.dumps(reply).encode(), "application/json; charset=utf-8")

    def send(self, status, data, content_type):
        self.send_response(status)
        for name, value in self.extra_headers:
            self.send_header(name, value)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def route(self, c, method, path, query, body):
        if (method, path) == ("GET", "/api/certificate/ca"):
            return {"certificate": c.pki.ca_base64_der()}
        if (method, path) == ("GET", "/api/status"):
            return self.status(c)
        if method == "GET" and path == "/api/identity-providers":
            if "name" in query:
                p = c.provider(name=query["name"][0])
                if p is None:
                    raise HttpError(404, "No identity provider '%s'." % query["name"][0])
                return c.provider_contract(p)
            return [c.provider_contract(p) for p in c.providers()]
        if method == "GET" and path.startswith("/api/identity-providers/"):
            p = c.provider(provider_id=path.rsplit("/", 1)[1])
            if p is None:
                raise HttpError(404, "No such identity provider.")
            return c.provider_contract(p)
        if (method, path) == ("POST", "/api/authentication"):
            return c.sign_in(body, None)
        if (method, path) == ("POST", "/api/authentication/onboarding/otp/initialize"):
            return c.initialize_on_boarding(body)
        if (method, path) == ("POST", "/api/authentication/onboarding/otp"):
            return c.sign_in(body, body.get("otp") or "")
        handlers = {
            ("POST", "/api/authorization"): c.authorize,
            ("POST", "/api/certificate/sign"): c.sign_vpn_certificate,
            ("POST", "/api/authentication/refresh"): self.refresh,
            ("GET", "/api/certificate/ca/next"): self.next_ca,
            ("POST", "/api/authentication/otp/initialize"): c.initialize_otp,
            ("POST", "/api/authentication/otp"): c.otp_claims,
            ("POST", "/api/device-scripts"): self.device_scripts,
            ("POST", "/api/authentication/password"): c.password_claims,
        }
        handler = handlers.get((method, path))
        if handler is None:
            raise HttpError(404, "No %s %s here." % (method, path))
        return handler(c.bearer(self.headers), body)

    def status(self, c):
        versions = [int(v) for accept in self.headers.get_all("Accept") or []
                    for v in re.findall(r"application/vnd\.evsatix\.client-v(\d+)\+json", accept)]
        for version in versions:
            if version not in c.config["apiVersions"]:
                raise HttpError(406, "API version %d is not supported; this controller speaks %s."
                                % (version, c.config["apiVersions"]))
        return {"apiVersion": versions[0] if versions else max(c.config["apiVersions"])}

    def refresh(self, claims, body):
        if not self.server.controller.config["refresh"]:
            raise HttpError(404, "Claims tokens are not refreshed here.")
        return {"claimsToken": self.server.controller.renewed(claims)}

    def next_ca(self, claims, body):
        next_pki = self.server.controller.next_pki
        if next_pki is None:
            raise HttpError(404, "There is no next CA.")
        return {"certificate": next_pki.ca_base64_der()}

    def device_scripts(self, claims, body):
        scripts = self.server.controller.config["deviceScripts"]
        return [{"name": name, "content": base64.b64encode(scripts[name].encode()).decode()}
                for name in body.get("names") or [] if name in scripts]

    def saml_login(self, method, raw, query):
        """The external identity provider's page: a form, then the SAML response to present."""
        c = self.server.controller
        if method == "POST":
            form = urllib.parse.parse_qs(raw.decode())
            query = {k: v for k, v in list(query.items()) + list(form.items())}
        provider = (query.get("provider") or [""])[0]
        if method == "POST":
            try:
                c.check_password(query.get("username", [""])[0], query.get("password", [""])[0])
            except HttpError as e:
                return self.send(401, html.escape(str(e)).encode(), "text/plain; charset=utf-8")
            return self.send(200, c.saml_response(query["username"][0], provider).encode(), "text/plain; charset=utf-8")
        page = ("<html><body><form method='post'><input type='hidden' name='provider' value='%s'>"
                "<input name='username'><input name='password' type='password'><button>Sign in</button>"
                "</form></body></html>" % html.escape(provider, quote=True))
        self.send(200, page.encode(), "text/html; charset=utf-8")


def load_config(path):
    config = json.loads(json.dumps(DEFAULTS))
    if path:
        with open(path) as f:
            config.update(json.load(f))
    return config


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the EvsaTix Controller.")
    parser.add_argument("--state", required=True, help="folder for the CA, certificates and state (created)")
    parser.add_argument("--config", help="JSON configuration (see the top of this file)")
    parser.add_argument("--port", type=int, help="port on 127.0.0.1 (default: config 'port' or 8443; 0: any)")
    args = parser.parse_args()

    config = load_config(args.config)
    os.makedirs(args.state, exist_ok=True)
    controller = Controller(config, args.state)
    cert_path, key_path = controller.pki.server_files()
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert_path, key_path)

    port = args.port if args.port is not None else int(config.get("port", 8443))
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    server.daemon_threads = True
    # The handshake runs in the request's thread, so a silent client cannot hold up the others.
    server.socket = context.wrap_socket(server.socket, server_side=True, do_handshake_on_connect=False)
    server.controller = controller
    port = server.server_address[1]
    controller.base_url = "https://127.0.0.1:%d" % port

    print("port=%d" % port)
    print("url=%s" % controller.base_url)
    print("ca=%s" % controller.pki.path("ca.pem"))
    print("jwt_secret_file=%s" % controller.secret_path)
    for username in config["certificateUsers"]:
        print("p12=%s password=%s" % (controller.pki.client_p12(username, config["p12Password"]), config["p12Password"]))
    print("ready", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
