#!/usr/bin/env python3
# Stand-in for a serial device (e.g. an Arduino Uno on COM7) and for its WMI entry: a pty linked
# as ./COMn, registered in $DATASTREAMER_DEVICES (default ./devices) for the System.Management stand-in.
# Usage: python3 stubs/serial_device.py COM7 [description]
# Streams a CSV line every 100 ms, forwards lines typed on stdin (#MANIFEST {...}, #COMMAND {...}),
# prints what it receives. Ends on SIGINT/SIGTERM.
import json
import math
import os
import select
import signal
import sys
import termios
import threading
import time
import tty

port = sys.argv[1] if len(sys.argv) > 1 else "COM7"
description = sys.argv[2] if len(sys.argv) > 2 else "Arduino Uno"
master, slave = os.openpty()
tty.setraw(slave)
slave_path = os.ttyname(slave)
os.close(slave)  # the app opens the slave through the link
os.set_blocking(master, False)
write_lock = threading.Lock()

link = os.path.join(os.getcwd(), port)
folder = os.environ.get("DATASTREAMER_DEVICES") or os.path.join(os.getcwd(), "devices")
registration = os.path.join(folder, port + ".json")


def poll(timeout_ms):
    poller = select.poll()
    poller.register(master, select.POLLIN)
    return [events for _, events in poller.poll(timeout_ms)]


def listening():
    # POLLHUP on the master: nobody has the port open, so output is lost as on a real line.
    return not any(events & select.POLLHUP for events in poll(0))


def write_port(data):
    if not listening():
        return False
    with write_lock:
        try:
            os.write(master, data.encode())
            return True
        except OSError:
            return False


def say(text):
    # One write a line, so lines printed by two threads do not run into each other.
    sys.stdout.write(text + "\n")
    sys.stdout.flush()


def read_port():
    pending = b""
    while True:
        events = poll(100)
        if not any(e & select.POLLIN for e in events):
            if events:
                time.sleep(0.1)
            continue
        try:
            pending += os.read(master, 4096)
        except OSError:
            time.sleep(0.1)
            continue
        while b"\n" in pending:
            line, pending = pending.split(b"\n", 1)
            say("received: " + line.decode(errors="replace").rstrip("\r"))


BAUDS = {getattr(termios, name): name[1:] for name in dir(termios) if name[0] == "B" and name[1:].isdigit()}


def baud():
    # The master shows the line settings the program set on the port, such as its baud rate.
    return BAUDS.get(termios.tcgetattr(master)[4], "?")


def read_stdin():
    if sys.stdin is None:
        return
    for line in sys.stdin:
        if not write_port(line):
            print("(port not open: line dropped)", file=sys.stderr, flush=True)


def stop(signum, frame):
    raise SystemExit(0)


def main():
    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    try:
        if os.path.islink(link):
            os.remove(link)
        os.symlink(slave_path, link)
        os.makedirs(folder, exist_ok=True)
        with open(registration + ".tmp", "w") as f:
            json.dump({
                "Name": "%s (%s)" % (description, port),
                "Description": description,
                "Manufacturer": "Stand-in",
                "DeviceID": "STANDIN\\SERIAL\\" + port,
                "ClassGuid": "{4d36e978-e325-11ce-bfc1-08002be10318}",
                "Class": "Win32_PnPEntity",
            }, f)
        os.replace(registration + ".tmp", registration)
        print("serial device %s on %s -> %s" % (description, port, slave_path), file=sys.stderr, flush=True)
        threading.Thread(target=read_port, daemon=True).start()
        threading.Thread(target=read_stdin, daemon=True).start()
        n = 0
        shown = baud()
        while True:
            if listening() and baud() != shown:
                shown = baud()
                say("baud: " + shown)
            write_port("%d,%.2f,%.2f\n" % (n, 50 + 50 * math.sin(n / 10), 50 + 25 * math.cos(n / 7)))
            n += 1
            time.sleep(0.1)
    finally:
        for path in (link, registration):
            try:
                os.remove(path)
            except OSError:
                pass
        os.close(master)


main()
