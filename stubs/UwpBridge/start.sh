#!/usr/bin/env bash
# A stand-in for the UWP bridge: starts its SSH server (Debian's sshd, on the bridge's loopback
# address at the tunnel port, user modbusbridge, local forwarding allowed, the key `start` received)
# and its HTTPS web API (bridge.py, port 443, a self-signed certificate made here). Settings:
# bridge.json. Needs root, openssh-server, openssl and python3. The gateway port of RTU mode is
# served by the meter stand-in (units 248 and 249).
set -e
here=$(cd "$(dirname "$0")" && pwd)
run=/run/uwpbridge
user=modbusbridge
setting() { python3 -c "import json,sys; print(json.load(open('$here/bridge.json'))['$1'])"; }
address=$(setting address); port=$(setting sshPort)
mkdir -p "$run" /run/sshd
id "$user" >/dev/null 2>&1 || { useradd -M -s /usr/sbin/nologin "$user" && usermod -p '*' "$user"; }
[ -f "$run/host_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$run/host_key"
[ -f "$run/cert.pem" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=uwpbridge \
  -keyout "$run/key.pem" -out "$run/cert.pem" 2>/dev/null
touch "$run/authorized_keys"; chmod 755 "$run"; chmod 644 "$run/authorized_keys"
cat > "$run/sshd_config" <<CONF
ListenAddress $address:$port
HostKey $run/host_key
PidFile $run/sshd.pid
AuthorizedKeysFile $run/authorized_keys
AllowUsers $user
PasswordAuthentication no
KbdInteractiveAuthentication no
PubkeyAuthentication yes
AllowTcpForwarding yes
UsePAM no
StrictModes no
CONF
[ -f "$run/sshd.pid" ] && kill "$(cat "$run/sshd.pid")" 2>/dev/null || true
pkill -f "$here/bridge.py" 2>/dev/null || true
sleep 0.2
/usr/sbin/sshd -f "$run/sshd_config"
setsid python3 "$here/bridge.py" "$here/bridge.json" "$run/cert.pem" "$run/key.pem" "$run/authorized_keys" \
  >"$run/bridge.log" 2>&1 </dev/null &
for i in $(seq 50); do
  python3 -c "import socket; socket.create_connection(('$address', 443), 0.2)" 2>/dev/null && exit 0
  sleep 0.1
done
echo "the bridge stand-in did not start" >&2; cat "$run/bridge.log" >&2; exit 1
