#!/usr/bin/env bash
# VPN Facile : installe un serveur WireGuard sur ce serveur Linux (Ubuntu ou Debian), avec un
# appareil "pc", et écrit son fichier dans /etc/wireguard/clients/pc.conf.
# Relancé, il garde les clés et l'appareil déjà faits : le PC déjà installé reste branché.
set -euo pipefail

PORT=51820
APPAREIL=pc
DOSSIER=/etc/wireguard

if [ "${1:-}" != "installer" ]; then
    echo "Utilisation : sudo bash vpn-facile.sh installer" >&2
    exit 2
fi
if [ "$(id -u)" -ne 0 ]; then
    echo "Ce script doit être lancé en root (sudo bash vpn-facile.sh installer)." >&2
    exit 1
fi
trap 'echo "Échec à la ligne $LINENO : installation interrompue." >&2' ERR

if ! command -v wg >/dev/null; then
    echo "Installation de WireGuard..."
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q --no-install-recommends wireguard-tools iptables
fi

# L'interface qui mène à Internet : celle de la route par défaut.
sortie=$(ip -4 route show default | awk '{ for (i = 1; i < NF; i++) if ($i == "dev") { print $(i + 1); exit } }')
if [ -z "$sortie" ]; then
    echo "Aucune route par défaut : ce serveur n'a pas d'accès à Internet." >&2
    exit 1
fi

umask 077
mkdir -p "$DOSSIER/clients"
[ -s "$DOSSIER/serveur.key" ] || wg genkey > "$DOSSIER/serveur.key"
[ -s "$DOSSIER/clients/$APPAREIL.key" ] || wg genkey > "$DOSSIER/clients/$APPAREIL.key"

if [ ! -f "$DOSSIER/wg0.conf" ]; then
    cat > "$DOSSIER/wg0.conf" <<EOF
[Interface]
Address = 10.66.66.1/24
ListenPort = $PORT
PrivateKey = $(cat "$DOSSIER/serveur.key")
PostUp = iptables -t nat -A POSTROUTING -s 10.66.66.0/24 -o $sortie -j MASQUERADE; iptables -I FORWARD -i %i -j ACCEPT; iptables -I FORWARD -o %i -j ACCEPT
PostDown = iptables -t nat -D POSTROUTING -s 10.66.66.0/24 -o $sortie -j MASQUERADE; iptables -D FORWARD -i %i -j ACCEPT; iptables -D FORWARD -o %i -j ACCEPT

# $APPAREIL
[Peer]
PublicKey = $(wg pubkey < "$DOSSIER/clients/$APPAREIL.key")
AllowedIPs = 10.66.66.2/32
EOF
fi

echo "net.ipv4.ip_forward = 1" > /etc/sysctl.d/99-vpn-facile.conf
sysctl -q -p /etc/sysctl.d/99-vpn-facile.conf

# Le pare-feu du serveur (celui des images Oracle par exemple) doit laisser entrer WireGuard.
if ! iptables -C INPUT -p udp --dport "$PORT" -j ACCEPT 2>/dev/null; then
    iptables -I INPUT -p udp --dport "$PORT" -j ACCEPT
    if command -v netfilter-persistent >/dev/null; then
        netfilter-persistent save
    fi
fi

systemctl enable --now wg-quick@wg0

adresse=$(curl -4 -fsS --max-time 10 https://api.ipify.org)
if [ -z "$adresse" ]; then
    echo "Impossible de trouver l'adresse publique de ce serveur." >&2
    exit 1
fi

cat > "$DOSSIER/clients/$APPAREIL.conf" <<EOF
[Interface]
PrivateKey = $(cat "$DOSSIER/clients/$APPAREIL.key")
Address = 10.66.66.2/32
DNS = 9.9.9.9

[Peer]
PublicKey = $(wg pubkey < "$DOSSIER/serveur.key")
AllowedIPs = 0.0.0.0/0, ::/0
Endpoint = $adresse:$PORT
PersistentKeepalive = 25
EOF
chmod 600 "$DOSSIER/clients/$APPAREIL.conf"

echo "Serveur VPN prêt. VPN Facile récupère maintenant le fichier de ce PC."
