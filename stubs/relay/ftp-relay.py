#!/usr/bin/env python3
"""Stand-in for a SITE-style and an OPEN-style FTP proxy, for the tests only.

No Debian package offers these two kinds of FTP proxy, so this small relay takes their place.
On each listening port it greets with a 220 banner and reads command lines. On
"SITE host[:port]" (SITE port) or "OPEN host[:port]" (OPEN port) it connects to the target
(port 21 when none is given) and from then on copies bytes both ways; the target's banner is
the reply to SITE/OPEN. Data connections are not relayed: the client opens them to the address
the target gives in its PASV reply. QUIT before the target is chosen ends the session; any
other command gets a 530.

usage: python3 ftp-relay.py [--bind 127.0.0.1] [--site PORT] [--open PORT]
It runs in the foreground until it is killed, and prints one "listening" line per port.
"""
import argparse
import socket
import sys
import threading


def pipe(src, dst):
    try:
        while True:
            data = src.recv(65536)
            if not data:
                break
            dst.sendall(data)
    except OSError:
        pass
    for s in (src, dst):
        try:
            s.shutdown(socket.SHUT_RDWR)
        except OSError:
            pass


def session(client, verb):
    buf = b""
    try:
        client.sendall(("220 FTP relay ready, send %s host[:port]\r\n" % verb).encode())
        while True:
            while b"\n" not in buf:
                data = client.recv(4096)
                if not data:
                    return
                buf += data
            line, _, buf = buf.partition(b"\n")
            words = line.decode("latin-1").strip().split(None, 1)
            cmd = words[0].upper() if words else ""
            if cmd == "QUIT":
                client.sendall(b"221 Goodbye.\r\n")
                return
            if cmd != verb or len(words) < 2:
                client.sendall(("530 Send %s host[:port] first.\r\n" % verb).encode())
                continue
            host, _, port = words[1].strip().rpartition(":")
            if not host:
                host, port = port, "21"
            try:
                target = socket.create_connection((host, int(port)), 30)
                target.settimeout(None)
            except (OSError, ValueError) as e:
                client.sendall(("421 Cannot connect to %s: %s\r\n" % (words[1].strip(), e)).encode())
                return
            back = threading.Thread(target=pipe, args=(target, client), daemon=True)
            back.start()
            try:
                if buf:
                    target.sendall(buf)  # what the client sent after the SITE/OPEN line
                pipe(client, target)
                back.join()
            finally:
                target.close()
            return
    except OSError:
        pass
    finally:
        client.close()


def serve(bind, port, verb):
    listener = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    listener.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    listener.bind((bind, port))
    listener.listen(16)
    print("ftp-relay: %s proxy listening on %s:%d" % (verb, bind, port), flush=True)
    while True:
        client, _ = listener.accept()
        threading.Thread(target=session, args=(client, verb), daemon=True).start()


def main():
    p = argparse.ArgumentParser(description="SITE/OPEN FTP proxy stand-in for the tests")
    p.add_argument("--bind", default="127.0.0.1")
    p.add_argument("--site", type=int, help="port of the SITE host[:port] proxy")
    p.add_argument("--open", type=int, help="port of the OPEN host[:port] proxy")
    a = p.parse_args()
    servers = [(port, verb) for port, verb in ((a.site, "SITE"), (a.open, "OPEN")) if port]
    if not servers:
        p.error("give --site PORT and/or --open PORT")
    threads = [threading.Thread(target=serve, args=(a.bind, port, verb), daemon=True) for port, verb in servers]
    for t in threads:
        t.start()
    try:
        for t in threads:
            t.join()
    except KeyboardInterrupt:
        pass
    return 0


if __name__ == "__main__":
    sys.exit(main())
