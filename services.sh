#!/usr/bin/env bash
# Installs when missing and starts what BatchReporting needs: PostgreSQL 15 (standing in for the product's database
# server) and a mail server on localhost:25 that keeps each mail as a file in /tmp/BatchReporting/mail/new.
# Then recreates the database tuam from src/BatchReporting/Database/schema.sql and sample.sql.
set -e
cd "$(dirname "$0")/src/BatchReporting/Database"
maildir=/tmp/BatchReporting/mail
missing=""
[ -x /usr/lib/postgresql/15/bin/postgres ] || missing="$missing postgresql"
/usr/bin/python3 -c "import aiosmtpd" 2>/dev/null || missing="$missing python3-aiosmtpd"
if [ -n "$missing" ]; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing
fi
pg_ctlcluster 15 main status >/dev/null || pg_ctlcluster 15 main start
until pg_isready -q; do sleep 1; done
runuser -u postgres -- psql -q -c "alter user postgres password 'postgres'"
runuser -u postgres -- dropdb --if-exists --force tuam
runuser -u postgres -- createdb tuam
runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 -d tuam -f schema.sql -f sample.sql
mkdir -p $maildir/cur $maildir/new $maildir/tmp
if ! (exec 3<>/dev/tcp/localhost/25) 2>/dev/null; then
    nohup /usr/bin/python3 -m aiosmtpd -n -l localhost:25 -c aiosmtpd.handlers.Mailbox $maildir >/dev/null 2>&1 &
    until (exec 3<>/dev/tcp/localhost/25) 2>/dev/null; do sleep 1; done
fi
