#!/usr/bin/env bash
# Installs what is missing, starts a RabbitMQ broker with a TLS listener on loopback and a
# self-signed certificate made now, runs the given command with BROKER_PORT and BROKER_CERT
# set, and stops the broker when the command ends.
set -eu

if ! dpkg -s mono-devel rabbitmq-server openssl >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel rabbitmq-server openssl
fi

export BROKER_PORT="${BROKER_PORT:-5671}"
dir=$(mktemp -d)
chmod 755 "$dir"
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=localhost \
    -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
chmod 644 "$dir/key.pem" "$dir/cert.pem"
export BROKER_CERT="$dir/cert.pem"

cat > "$dir/rabbitmq.conf" <<CONF
listeners.tcp = none
listeners.ssl.local = 127.0.0.1:$BROKER_PORT
ssl_options.certfile = $dir/cert.pem
ssl_options.keyfile = $dir/key.pem
ssl_options.verify = verify_none
ssl_options.fail_if_no_peer_cert = false
CONF

export RABBITMQ_CONFIG_FILE="$dir/rabbitmq.conf" RABBITMQ_NODENAME=rabbit@localhost
rabbitmq-server >"$dir/broker.log" 2>&1 &
trap 'rabbitmqctl stop >/dev/null 2>&1 || true; rm -rf "$dir"' EXIT
for _ in $(seq 120); do
    rabbitmqctl -q await_startup >/dev/null 2>&1 && break
    sleep 1
done
rabbitmqctl -q await_startup >/dev/null

"$@"
