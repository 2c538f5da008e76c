#!/usr/bin/env python3
# Stand-in for the GSM modem that SMSGateway's SMSService talks to over a serial port.
# Usage: python3 stubs/modem/modem.py LINK INBOX
# LINK becomes a symlink to the modem's pseudo-terminal (use it as SMSService.PortName).
# INBOX holds incoming messages, one a line: sender<TAB>text. Sent messages are printed as
# "sent <number> <text>" on standard output. A file INBOX.error holding a command makes the modem
# answer that command once with ERROR, as a modem that is busy does.
import os
import pty
import signal
import sys
import time
import tty


def main():
    link, inbox = sys.argv[1], sys.argv[2]
    master, slave = pty.openpty()
    tty.setraw(slave)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    store = []
    next_index = 1
    buffer = b""
    number = None
    try:
        while True:
            buffer += os.read(master, 4096)
            while True:
                if number is not None:
                    end = buffer.find(b"\x1a")
                    if end < 0:
                        break
                    text = buffer[:end].decode("utf-8", "replace")
                    buffer = buffer[end + 1:]
                    print("sent %s %s" % (number, text), flush=True)
                    number = None
                    os.write(master, b"\r\n+CMGS: %d\r\n\r\nOK\r\n" % next_index)
                    next_index += 1
                    continue
                end = buffer.find(b"\r")
                if end < 0:
                    break
                command = buffer[:end].decode("utf-8", "replace").strip()
                buffer = buffer[end + 1:]
                if not command:
                    continue
                upper = command.upper()
                if fails(inbox, upper):
                    os.write(master, b"\r\nERROR\r\n")
                elif upper.startswith("AT+CMGL="):
                    for sender, text in read_inbox(inbox):
                        store.append((next_index, sender, text))
                        next_index += 1
                    listing = "".join('+CMGL: %d,"REC UNREAD","%s",,"%s"\r\n%s\r\n'
                                      % (index, sender, time.strftime("%y/%m/%d,%H:%M:%S+00"), text)
                                      for index, sender, text in store)
                    os.write(master, ("\r\n" + listing + "\r\nOK\r\n").encode("utf-8"))
                elif upper.startswith("AT+CMGD="):
                    index = int(command[8:].split(",")[0])
                    store = [message for message in store if message[0] != index]
                    os.write(master, b"\r\nOK\r\n")
                elif upper.startswith("AT+CMGS="):
                    number = command[8:].strip('"')
                    os.write(master, b"\r\n> ")
                else:
                    os.write(master, b"\r\nOK\r\n")
    finally:
        os.remove(link)


def fails(inbox, command):
    error = inbox + ".error"
    if not os.path.exists(error):
        return False
    with open(error, encoding="utf-8") as file:
        if file.read().strip().upper() != command:
            return False
    os.remove(error)
    return True


def read_inbox(inbox):
    if not os.path.exists(inbox):
        return []
    with open(inbox, "r+", encoding="utf-8") as file:
        lines = file.read().splitlines()
        file.seek(0)
        file.truncate()
    return [line.split("\t", 1) for line in lines if "\t" in line]


if __name__ == "__main__":
    main()
