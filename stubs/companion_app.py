#!/usr/bin/env python3
# Stand-in for a companion UWP app offering the app service com.microsoft.datastreamerconnect.
# Started by the Windows stand-in (stubs/Windows) from stubs/apps/companion.json; speaks one JSON
# object per line on stdin/stdout: {"type":"request"|"response","id":N,"message":{...}}.
# Logs what it receives to stderr. Env COMPANION_SEND_COMMAND: a command JSON sent 1 s after Connect.
import itertools
import json
import math
import os
import sys
import threading
import time

MANIFEST = {
    "id": "companion-sample-1",
    "version": "1.0",
    "name": "Companion Sample",
    "dataInterval": 100,
    "channels": [{"name": "Light"}, {"name": "Sound"}, {"name": "Motion"}],
    "commands": [{"name": "Blink", "description": "Blink the light"}],
}

write_lock = threading.Lock()
ids = itertools.count(1)
command_ids = set()
streaming = False


def log(text):
    print("companion: " + text, file=sys.stderr, flush=True)


def send(kind, msg_id, message):
    try:
        with write_lock:
            sys.stdout.write(json.dumps({"type": kind, "id": msg_id, "message": message}) + "\n")
            sys.stdout.flush()
    except (BrokenPipeError, ValueError):
        os._exit(0)


def stream_data():
    n = 0
    while True:
        line = "%.2f,%.2f,%.2f" % (50 + 50 * math.sin(n / 10), 40 + 30 * math.cos(n / 6), n % 10)
        send("request", next(ids), {"Data": line})
        n += 1
        time.sleep(0.1)


def send_command(command):
    time.sleep(1)
    msg_id = next(ids)
    command_ids.add(msg_id)
    send("request", msg_id, {"Command": command})


def run(data):
    try:
        name = json.loads(data).get("command")
    except (ValueError, AttributeError):
        return {"command": None, "success": False, "message": "malformed command"}
    if name == "Blink":
        return {"command": name, "success": True, "message": "blinked"}
    return {"command": name, "success": False, "message": "unknown command: %s" % name}


def start_streaming():
    global streaming
    if not streaming:
        streaming = True
        threading.Thread(target=stream_data, daemon=True).start()
        if os.environ.get("COMPANION_SEND_COMMAND"):
            threading.Thread(target=send_command, args=(os.environ["COMPANION_SEND_COMMAND"],), daemon=True).start()


def handle(message):
    command = message.get("Command")
    if command == "Connect":
        return {"Result": json.dumps(MANIFEST)}
    if command == "Run":
        return {"Result": json.dumps(run(message.get("Data", "")))}
    if command in ("Write", "Event", "Close"):
        return {"Result": "OK"}
    return {"Result": "unknown request"}


def main():
    while True:
        line = sys.stdin.readline()
        if not line:
            break
        try:
            packet = json.loads(line)
        except ValueError:
            log("not JSON: " + line.strip())
            continue
        if packet.get("type") == "response":
            if packet.get("id") in command_ids:
                log("host answered command: " + json.dumps(packet.get("message")))
            continue  # the answers to Data requests are ignored
        message = packet.get("message") or {}
        log("request " + json.dumps(message))
        send("response", packet.get("id"), handle(message))
        if message.get("Command") == "Connect":
            start_streaming()
        elif message.get("Command") == "Close":
            break
    log("exit")


main()
