#!/bin/sh
# Starts pcscd and a virtual card (vsmartcard: the vpcd reader "Virtual PCD 00 00" and the vicc card
# emulator on 127.0.0.1:35963) unless they already run, then waits until vicc is connected to vpcd,
# i.e. the reader holds the card. Run as root, without systemd.
# Debian packages: pcscd vsmartcard-vpcd vsmartcard-vpicc python3-pycryptodome
exec 9>/tmp/pcsc-up.lock
flock 9
card() { ss -Htn state established '( dport = :35963 )' | grep -q .; }
if ! pgrep -x pcscd >/dev/null; then
	pcscd --foreground >/tmp/pcscd.log 2>&1 9>&- &
	sleep 1
fi
if ! card; then
	# Debian's python3-virtualsmartcard lies outside python's path, and it imports Crypto,
	# which Debian ships as Cryptodome
	mkdir -p /tmp/vicc-shim
	ln -sfn /usr/lib/python3/dist-packages/Cryptodome /tmp/vicc-shim/Crypto
	PYTHONPATH=/tmp/vicc-shim:/usr/lib/python3/site-packages/virtualsmartcard \
		nohup vicc -t iso7816 -H 127.0.0.1 -P 35963 >/tmp/vicc.log 2>&1 9>&- &
fi
for i in $(seq 1 30); do
	card && exit 0
	sleep 1
done
echo "pcsc-up: the virtual card did not come up (see /tmp/pcscd.log and /tmp/vicc.log)" >&2
exit 1
