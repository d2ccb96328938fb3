"""Test helper: a STUN responder for the made-up LAN's router. It answers every Binding request
with the sender's own address (MAPPED-ADDRESS), as a full-cone NAT's STUN servers all would.
Usage: stun_responder.py PORT SECONDS (it stops by itself after SECONDS)."""
import socket
import struct
import sys
import time

sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
sock.bind(("0.0.0.0", int(sys.argv[1])))
deadline = time.time() + float(sys.argv[2])
while time.time() < deadline:
    sock.settimeout(max(0.1, deadline - time.time()))
    try:
        data, (ip, port) = sock.recvfrom(2048)
    except socket.timeout:
        break
    if len(data) < 20:
        continue
    attr = struct.pack("!HHBBH4s", 0x0001, 8, 0, 1, port, socket.inet_aton(ip))
    sock.sendto(struct.pack("!HH", 0x0101, len(attr)) + data[4:20] + attr, (ip, port))
