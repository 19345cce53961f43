#!/usr/bin/env bash
# The README's test command: starts the local SMTP server the mail tests send to (if none listens), then builds and runs all tests.
set -euo pipefail
cd "$(dirname "$0")/.."
# aiosmtpd's Maildir handler makes tmp/, new/ and cur/ only when it creates the folder itself.
mkdir -p /tmp/zalvetra-mail/tmp /tmp/zalvetra-mail/new /tmp/zalvetra-mail/cur
if ! (exec 3<>/dev/tcp/127.0.0.1/25) 2>/dev/null; then
  nohup /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:25 -c aiosmtpd.handlers.Mailbox /tmp/zalvetra-mail >/tmp/zalvetra-smtp.log 2>&1 &
  for i in $(seq 1 30); do (exec 3<>/dev/tcp/127.0.0.1/25) 2>/dev/null && break; sleep 1; done
fi
dotnet test Zalvetra.sln
