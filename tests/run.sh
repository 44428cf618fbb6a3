#!/usr/bin/env bash
# Builds and tests the tool: installs GTK 3, Xvfb and OpenSSH, starts a display and a real
# sshd of its own on 127.0.0.1 with a throwaway login, runs `dotnet test`, then stops both.
set -euo pipefail
cd "$(dirname "$0")/.."

missing=""
for pkg in libgtk-3-0 xvfb openssh-server; do
    dpkg -s "$pkg" >/dev/null 2>&1 || missing="$missing $pkg"
done
if [ -n "$missing" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi

work=$(mktemp -d)
chmod 755 "$work"  # sshd reads authorized_keys as the login
cleanup() {
    [ -f "$work/sshd.pid" ] && kill "$(cat "$work/sshd.pid")" 2>/dev/null || true
    [ -n "${xvfb_pid:-}" ] && kill "$xvfb_pid" 2>/dev/null || true
    rm -rf "$work"
}
trap cleanup EXIT

Xvfb -displayfd 3 -screen 0 1024x768x24 -nolisten tcp 3>"$work/display" >/dev/null 2>&1 &
xvfb_pid=$!
for _ in $(seq 50); do [ -s "$work/display" ] && break; sleep 0.1; done
export DISPLAY=":$(cat "$work/display")"

user=cgnattest
pass="pw-$RANDOM$RANDOM"
id "$user" >/dev/null 2>&1 || useradd -m -s /bin/sh "$user"
echo "$user:$pass" | chpasswd
ssh-keygen -q -t ed25519 -N "" -f "$work/host_key"
ssh-keygen -q -t ed25519 -N "" -f "$work/user_key"
cp "$work/user_key.pub" "$work/authorized_keys"
port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
cat > "$work/sshd_config" <<CONF
ListenAddress 127.0.0.1
Port $port
HostKey $work/host_key
PidFile $work/sshd.pid
AuthorizedKeysFile $work/authorized_keys
StrictModes no
PasswordAuthentication yes
PubkeyAuthentication yes
AllowTcpForwarding yes
UsePAM no
CONF
mkdir -p /run/sshd
/usr/sbin/sshd -f "$work/sshd_config" -E "$work/sshd.log"
for _ in $(seq 50); do [ -s "$work/sshd.pid" ] && break; sleep 0.1; done

export SSH_TEST_HOST=127.0.0.1 SSH_TEST_PORT=$port SSH_TEST_USER=$user SSH_TEST_PASS=$pass SSH_TEST_KEY=$work/user_key
dotnet test tests/CgnatBypassTool.Tests "$@"
