#!/usr/bin/env python3
"""Stand-in for the free shared VPN server that VPN Facile asks for a place (ServeurPartage.Demander),
and for the "what is my IP" service that AdresseVisible.Trouver asks: not part of the program.
It listens on 127.0.0.1 only, and hands out places, not a tunnel.

  POST /cle  {"cle": "<public key>"}  -> a place: {"adresses", "cleServeur", "pointAcces", "dns"};
             400 for a body that is not such a key, 503 when every place is taken,
             429 past --limite requests from one address in the last hour.
  GET  /     -> the caller's IP address, as plain text.

Point the program at it with VPNFACILE_SERVEUR_PARTAGE=http://127.0.0.1:PORT and
VPNFACILE_ADRESSE_VISIBLE=http://127.0.0.1:PORT/. With --port 0 a free port is taken; the first
line printed gives the address."""
import argparse, base64, binascii, json, os, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

options = argparse.ArgumentParser(description=__doc__.split("\n")[0])
options.add_argument("--port", type=int, default=8080)
options.add_argument("--cle", default=base64.b64encode(os.urandom(32)).decode(), help="the server's public key")
options.add_argument("--point-acces", default="127.0.0.1:51820", help="the server's Endpoint, address:port")
options.add_argument("--places", type=int, default=250)
options.add_argument("--limite", type=int, default=10, help="requests per address and hour")
reglages = options.parse_args()

verrou = threading.Lock()
places = {}        # public key -> place number, from 1
demandes = {}      # caller's address -> times of its requests in the last hour


def cle_valide(texte):
    try:
        return isinstance(texte, str) and len(base64.b64decode(texte, validate=True)) == 32
    except (binascii.Error, ValueError):
        return False


class Serveur(BaseHTTPRequestHandler):
    def repondre(self, code, corps, type_="application/json"):
        donnees = corps.encode()
        self.send_response(code)
        self.send_header("Content-Type", type_)
        self.send_header("Content-Length", str(len(donnees)))
        self.end_headers()
        self.wfile.write(donnees)

    def do_GET(self):
        if self.path != "/":
            return self.repondre(404, '{"erreur": "inconnu"}')
        self.repondre(200, self.client_address[0], "text/plain")

    def do_POST(self):
        if self.path != "/cle":
            return self.repondre(404, '{"erreur": "inconnu"}')
        corps = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        maintenant, qui = time.time(), self.client_address[0]
        with verrou:
            recentes = [t for t in demandes.get(qui, []) if maintenant - t < 3600] + [maintenant]
            demandes[qui] = recentes
            if len(recentes) > reglages.limite:
                return self.repondre(429, '{"erreur": "trop de demandes"}')
            try:
                cle = json.loads(corps).get("cle")
            except (ValueError, AttributeError):
                cle = None
            if not cle_valide(cle):
                return self.repondre(400, '{"erreur": "cle invalide"}')
            if cle not in places:
                libres = sorted(set(range(1, reglages.places + 1)) - set(places.values()))
                if not libres:
                    return self.repondre(503, '{"erreur": "complet"}')
                places[cle] = libres[0]
            n = places[cle]
        self.repondre(200, json.dumps({
            "adresses": ["10.66.128.%d/32" % n, "fd42:42:42::80%02x/128" % n],
            "cleServeur": reglages.cle,
            "pointAcces": reglages.point_acces,
            "dns": ["9.9.9.9", "149.112.112.112"],
        }))

    def log_message(self, format, *args):
        pass


serveur = ThreadingHTTPServer(("127.0.0.1", reglages.port), Serveur)
print("http://127.0.0.1:%d" % serveur.server_address[1], flush=True)
serveur.serve_forever()
