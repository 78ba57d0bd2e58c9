#!/bin/sh
# Starts the STAND-INS for the maker's servers (tests and local runs only), in the background:
#   - the control service stand-in (stubs/ControlService, built here with dotnet, HTTP on 127.0.0.1),
#   - the token server stand-in: Debian's sshd on 127.0.0.1 with a private config, its own ed25519
#     host key and authorized_keys, forced command stubs/tokenserver.py, login user "dorrolix",
#   - and puts the usbip.exe stand-in (stubs/bin) on PATH through the env file.
# Usage (as root): stubs/start.sh [EXE_FOLDER]
# EXE_FOLDER, when given, receives profile.json and known_hosts for the token server stand-in.
# Writes stubs/.run/env (source it), waits until everything answers; stubs/stop.sh stops it all.
# Installs nothing: dotnet, openssh-server and python3 must be present.
set -eu
STUBS=$(cd "$(dirname "$0")" && pwd)
RUN="$STUBS/.run"
EXE_DIR=${1:-}
"$STUBS/stop.sh" >/dev/null 2>&1 || true
mkdir -p "$RUN/feed" "$RUN/usbip"
PYTHON=/usr/bin/python3; [ -x "$PYTHON" ] || PYTHON=$(command -v python3)
free_port() { "$PYTHON" -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])'; }
HTTP_PORT=${DORROLIX_STUB_HTTP_PORT:-$(free_port)}
SSH_PORT=${DORROLIX_STUB_SSH_PORT:-$(free_port)}
SSH_USER=dorrolix
ALIAS=dorrolix-stub

# Token server: a private sshd whose files the login user can read.
SSHD=$(mktemp -d /tmp/dorrolix-sshd.XXXXXX)
chmod 755 "$SSHD"
echo "$SSHD" > "$RUN/sshd.dir"
id "$SSH_USER" >/dev/null 2>&1 || useradd --system --home-dir / --shell /bin/sh --password '*' "$SSH_USER"
ssh-keygen -q -t ed25519 -N '' -C "$ALIAS" -f "$SSHD/host_ed25519"
cp "$STUBS/tokenserver.py" "$SSHD/tokenserver.py"
: > "$SSHD/authorized_keys"
chmod 644 "$SSHD/tokenserver.py" "$SSHD/authorized_keys"
cat > "$SSHD/tokens.json" <<'EOF'
{"tokens": [{"slot": 1, "name": "Рутокен ЭЦП 2.0 (стенд)", "state": {"remote_use": true, "automatic_uses": 0, "manual_until": null, "error": null, "usb_busid": "1-1", "maintenance": false}}]}
EOF
chmod 644 "$SSHD/tokens.json"
FORCED="$PYTHON $SSHD/tokenserver.py $SSHD/tokens.json"
cat > "$SSHD/sshd_config" <<EOF
ListenAddress 127.0.0.1
Port $SSH_PORT
HostKey $SSHD/host_ed25519
PidFile $SSHD/sshd.pid
AuthorizedKeysFile $SSHD/authorized_keys
AllowUsers $SSH_USER
StrictModes no
UsePAM no
PubkeyAuthentication yes
PasswordAuthentication no
KbdInteractiveAuthentication no
PermitRootLogin no
PermitTTY no
AllowTcpForwarding no
X11Forwarding no
ForceCommand $FORCED
EOF
mkdir -p /run/sshd
/usr/sbin/sshd -t -f "$SSHD/sshd_config"
/usr/sbin/sshd -D -e -f "$SSHD/sshd_config" > "$RUN/sshd.log" 2>&1 &
echo $! > "$RUN/sshd.pid"

# Control service.
dotnet build "$STUBS/ControlService/ControlService.csproj" -nologo -v q -o "$RUN/control" > "$RUN/build.log" 2>&1 || { cat "$RUN/build.log"; exit 1; }
dotnet "$RUN/control/ControlService.dll" --port "$HTTP_PORT" --feed "$RUN/feed" --authorized-keys "$SSHD/authorized_keys" \
  --forced-command "$FORCED" --server-key "$SSHD/host_ed25519.pub" > "$RUN/control.log" 2>&1 &
echo $! > "$RUN/control.pid"

if [ -n "$EXE_DIR" ]; then
  printf '{"Host":"127.0.0.1","User":"%s","SshPort":%s,"HostKeyAlias":"%s"}\n' "$SSH_USER" "$SSH_PORT" "$ALIAS" > "$EXE_DIR/profile.json"
  echo "$ALIAS $(cut -d' ' -f1,2 "$SSHD/host_ed25519.pub")" > "$EXE_DIR/known_hosts"
fi

cat > "$RUN/env" <<EOF
export DORROLIX_CONTROL_API=http://127.0.0.1:$HTTP_PORT/
export DORROLIX_UPDATE_FEED=http://127.0.0.1:$HTTP_PORT/feed/
export PATH="$STUBS/bin:\$PATH"
export DORROLIX_USBIP_STATE=$RUN/usbip
export DORROLIX_STUB_FEED_DIR=$RUN/feed
export DORROLIX_STUB_TOKENS=$SSHD/tokens.json
export DORROLIX_STUB_SSH_PORT=$SSH_PORT
export DORROLIX_STUB_SSH_USER=$SSH_USER
export DORROLIX_STUB_HOST_KEY_ALIAS=$ALIAS
export DORROLIX_STUB_KNOWN_HOSTS="$ALIAS $(cut -d' ' -f1,2 "$SSHD/host_ed25519.pub")"
EOF

# Wait until both answer.
"$PYTHON" - "$HTTP_PORT" "$SSH_PORT" <<'EOF' || { echo "stand-ins did not start; see stubs/.run/*.log" >&2; cat "$RUN/control.log" "$RUN/sshd.log" 2>/dev/null; exit 1; }
import socket, sys, time, urllib.request
http, ssh = int(sys.argv[1]), int(sys.argv[2])
deadline = time.time() + 60
while time.time() < deadline:
    try:
        urllib.request.build_opener(urllib.request.ProxyHandler({})).open("http://127.0.0.1:%d/health" % http, timeout=2).read()
        with socket.create_connection(("127.0.0.1", ssh), timeout=2) as s:
            if s.recv(64).startswith(b"SSH-"):
                sys.exit(0)
    except OSError:
        time.sleep(0.3)
sys.exit(1)
EOF
echo "stand-ins up: control http://127.0.0.1:$HTTP_PORT/, token server ssh $SSH_USER@127.0.0.1:$SSH_PORT; source $RUN/env"
