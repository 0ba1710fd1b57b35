#!/usr/bin/env bash
# Part of stubs/: installs Debian's rabbitmq-server and redis-server when missing, starts each
# when it is not running, and waits until both answer on localhost.
set -euo pipefail

missing=()
command -v redis-server >/dev/null || missing+=(redis-server)
command -v rabbitmq-server >/dev/null || missing+=(rabbitmq-server)
if [ ${#missing[@]} -gt 0 ]; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -q
  apt-get install -y -q "${missing[@]}"
fi

redis-cli ping >/dev/null 2>&1 || redis-server --daemonize yes --save '' --dir /tmp >/dev/null
rabbitmqctl -q status >/dev/null 2>&1 || /etc/init.d/rabbitmq-server start

for _ in $(seq 90); do
  if redis-cli ping >/dev/null 2>&1 && rabbitmq-diagnostics -q check_port_connectivity >/dev/null 2>&1; then
    echo "RabbitMQ and Redis are up."
    exit 0
  fi
  sleep 2
done
echo "RabbitMQ or Redis did not answer." >&2
exit 1
