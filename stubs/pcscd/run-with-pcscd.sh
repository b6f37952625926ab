#!/usr/bin/env bash
# Runs the given command with pcscd started on reader.conf.d/ beside this script (the vpcd virtual
# reader), unless a pcscd is already running; the pcscd it started is stopped when the command ends.
# --max-thread 1000: the app keeps the PC/SC contexts it establishes, and a test run opens more than
# pcscd's default of 200.
dir=$(cd "$(dirname "$0")" && pwd)
pid=
if ! pgrep -x pcscd >/dev/null; then
    pcscd -f --max-thread 1000 -c "$dir/reader.conf.d" >/tmp/pcscd.log 2>&1 &
    pid=$!
    sleep 1
fi
"$@"
status=$?
[ -n "$pid" ] && kill "$pid" && wait "$pid"
exit $status
